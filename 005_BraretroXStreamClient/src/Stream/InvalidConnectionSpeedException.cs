/*
 * Raised when the requested connection speed is below the streamer's minimum of 512 Kbps.
 */
using System;

namespace Braretro.XStream.Client.Stream
{
    public class InvalidConnectionSpeedException : Exception
    {
        public InvalidConnectionSpeedException ()
            : base(Messages.ModelBuildInvalidConnectionSpeed)
        {
        }
    }
}
