/*
 * Raised when no transcript files were found to build a model.
 */
using System;

namespace Braretro.XStream.Client.Stream
{
    public class NoTranscriptsException : Exception
    {
        public NoTranscriptsException()
            : base(Messages.ModelBuildErrorNoTranscripts)
        {
        }
    }
}
