/*
 * Holds the mount points, serialized under the "mounts" key, and maps them to paths for sync to
 * ignore.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Braretro.Cmd.WindowsApi;

namespace Braretro.Cmd.Mount
{
    [DataContract]
    public class MountConfig
    {
        [DataMember(Name = "mounts")]
        public List<MountPoint> Mounts = new List<MountPoint>();

        public MountConfig() { }

        public MountConfig(List<MountPoint> m)
        {
            Mounts = m;
        }

        /// <summary>
        /// Each path joins the sandbox's roaming mods folder with a mount's TargetPath; the Select
        /// is lazy, so Mounts is read only when the result is enumerated.
        /// </summary>
        public IEnumerable<string> ToSyncIgnore(string sandboxLocation)
        {
            return Mounts.Select(i => {
                  var cfgFolder = Paths.GetRoamingModsPathFromSandbox(sandboxLocation);
                  return Path.Combine(cfgFolder, i.TargetPath);
            });
        }
    }
}
