using System;

namespace Braretro.Cmd.Images
{
    public static class StreamUtils
    {
        /// <summary>
        /// The build id written into an image's configuration; stream models and transcripts are
        /// keyed by it.
        /// </summary>
        public static Guid GetBuildId(string imagePath)
        {
            return ConfigurationLoader.Get(imagePath).BuildId;
        }
    }
}
