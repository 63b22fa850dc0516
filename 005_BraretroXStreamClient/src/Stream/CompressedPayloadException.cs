/*
 * Raised when a package's payload is compressed, which profiling and model building reject.
 */
using System;

namespace Braretro.XStream.Client.Stream
{
    public class CompressedPayloadException : Exception
    {
        public CompressedPayloadException ()
            : base(Messages.ProfilingRequiresUncompressedMessage)
        {
        }
    }
}
