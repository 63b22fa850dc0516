using System.Collections.Generic;
using System.Linq;
using Braretro.Cmd.Images;

namespace Braretro.Cmd
{
    /// <summary>
    /// Lists an image's releases on one line, newest first: "2.0, 1.1 (local), 1.0 (local)".
    /// An empty list gives an empty string.
    /// </summary>
    public static class ReleasesFormatter
    {
        public const string LocalMark = " (local)";

        public static string FormatAllTags(IEnumerable<Release> local, IEnumerable<Release> remote)
        {
            var localSet = new HashSet<Release>(local ?? Enumerable.Empty<Release>());
            var all = localSet.Union(remote ?? Enumerable.Empty<Release>()).Where(r => !r.IsEmpty).OrderByDescending(r => r);
            return string.Join(", ", all.Select(r => localSet.Contains(r) ? r + LocalMark : r.ToString()));
        }

        public static string FormatLocalTags(IEnumerable<Release> local)
        {
            var all = new HashSet<Release>(local ?? Enumerable.Empty<Release>()).Where(r => !r.IsEmpty).OrderByDescending(r => r);
            return string.Join(", ", all.Select(r => r.ToString()));
        }
    }
}
