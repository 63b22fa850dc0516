/*
 * Builds cache paths for stream repositories. Each hash maps to a <hash>.stream directory under a
 * root, with one subdirectory per revision holding the build config file.
 */
using Braretro.Cmd.Images;
using System.IO;
using System.Linq;
using Braretro.Common.Utility;
using Braretro.XStream.Model.Assets;
using Braretro.XStream.Model.Build;

namespace Braretro.Cmd.Repository
{
    public class StreamRepoPaths
    {
        private static readonly string StreamExt = "stream";
        private static readonly string ConfigFile = ModelCompiler.GetStreamFilename(AssetTypes.Build, 0);
        private string _rootDir;

        public StreamRepoPaths(string rootDir)
        {
            _rootDir = rootDir;
        }

        public static StreamRepoPaths Current
        {
            get
            {
                // Returns a new instance on each access, rooted at the current images directory.
                return new StreamRepoPaths(Paths.Current.ImagesDir);
            }
        }

        public string GetRootPath(Hash hash)
        {
            return Path.Combine(this._rootDir, hash + "." + StreamExt);
        }
        
        public string GetConfigPath(Hash hash, string revision = null)
        {
            string root = this.GetRootPath(hash);
            if (string.IsNullOrEmpty(revision))
            {
                // Without a revision, the first top-level subdirectory returned is used; null
                // comes back when there is none.
                revision = 
                    LongFile.GetDirectories(root, "*", SearchOption.TopDirectoryOnly)
                    .FirstOrDefault();
            }
            if (string.IsNullOrEmpty(revision))
            {
                return null;
            }
            return Path.Combine(root, revision, ConfigFile);
        }
    }
}
