/*
 * Represents an image resolved from a hub revision, taking its hash, streams, creation time and
 * dependency download sizes from that revision. It marks itself as resolved at construction.
 */
using Braretro.Cmd.Hub;

namespace Braretro.Cmd.Images.Resolver
{
    public class RemoteImage : ResolvedImage
    {
        public RemoteImage(Image source, TaggedRevision online, long size)
            : base(source, new Hash(online.ImageId), online.Streams, online.Created, size, FlattenDependencySizes(online))
        {
            SetResolveTime();
        }

        private static System.Collections.Generic.Dictionary<Hash, long> FlattenDependencySizes(TaggedRevision online)
        {
            var sizes = new System.Collections.Generic.Dictionary<Hash, long>();
            RecursiveAddDependencies(online, sizes);
            return sizes;
        }

        /// <summary>
        /// Walks the dependency tree depth first. A hash reached along several paths is stored
        /// once, with the last size seen. Example: if A needs B and C, and B needs C, the result
        /// holds B and C.
        /// </summary>
        private static void RecursiveAddDependencies(Revision online, System.Collections.Generic.Dictionary<Hash, long> sizes)
        {
            foreach (var d in online.Dependencies)
            {
                sizes[new Hash(d.ImageId)] = d.DownloadSize;
                RecursiveAddDependencies(d, sizes);
            }
        }
    }
}
