using System.Collections.Generic;
using System.IO;
using System.Linq;
using Braretro.Cmd.Images;
using Braretro.Cmd.Images.Resolver;
using Braretro.Cmd.Output;
using Braretro.Common.Utility;

namespace Braretro.Cmd.Mount
{
    /// <summary>
    /// Turns a container's mounts into the host folders the session maps in, for one launch of the
    /// container whose sandbox it is given.
    /// </summary>
    public class Mounter
    {
        private readonly ImageDownloader _resolver;
        private readonly LineOutput _lineOutput;
        private readonly IEnumerable<DownloadedImages> _images;
        private readonly string _sandboxPath;

        public Mounter(ImageDownloader resolver, LineOutput lineOutput, IEnumerable<DownloadedImages> images, string sandboxPath)
        {
            _resolver = resolver;
            _lineOutput = lineOutput;
            _images = images;
            _sandboxPath = sandboxPath;
        }

        /// <summary>
        /// The host folder behind a mount: the native path itself, or the folder inside the other
        /// container's sandbox.
        /// </summary>
        public string MountSourcePath(MountPoint mount)
        {
            return mount.SourcePath;
        }

        /// <summary>
        /// Keeps the mounts whose source folder exists and is not inside this container's own
        /// sandbox; each dropped mount is reported.
        /// </summary>
        public List<MountPoint> FilterInvalidMounts(MountConfig config, Release xvmVersion)
        {
            var valid = new List<MountPoint>();
            foreach (MountPoint mount in config.Mounts)
            {
                string source = MountSourcePath(mount);
                bool inOwnSandbox = source.StartsWith(_sandboxPath, System.StringComparison.OrdinalIgnoreCase);
                if (!inOwnSandbox && LongFile.DirectoryExists(source))
                {
                    valid.Add(mount);
                }
                else
                {
                    _lineOutput.OutputLine("Skipping mount {0}: the source folder {1} is not available", mount, source);
                }
            }
            return valid;
        }
    }
}
