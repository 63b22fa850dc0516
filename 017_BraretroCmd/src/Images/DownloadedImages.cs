/*
 * Represents a downloaded image together with the tree of images it depends on, and turns that
 * tree into an ordered list. Flatten walks the tree depth-first, so each image comes after
 * everything it depends on, and it drops repeats by hash. Enumerating an instance gives the same
 * order as calling Flatten on it, ending with the instance itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Braretro.Cmd.Repository;
using Braretro.Common.Logging;

namespace Braretro.Cmd.Images
{
    public class DownloadedImages : DownloadedImage, IEnumerable<DownloadedImages>
    {
        readonly DownloadedImages[] _dependencies;
        readonly string _configUrl;

        public DownloadedImages(
            SvmPath path, 
            Hash hash, 
            Image source, 
            IEnumerable<DownloadedImages> dependencies,
            string configUrl,
            Uri model = null)
            : base(path, hash, source, model)
        {
            // The dependencies are copied into an array, so later changes to the caller's sequence
            // do not change this tree.
            _dependencies = dependencies.ToArray();
            _configUrl = configUrl;
        }

        public static DownloadedImages Create(DownloadedImage original, IEnumerable<DownloadedImages> dependencies)
        {
            // Keeps the original's path, hash, source and model, and leaves the config URL null.
            return new DownloadedImages(original.SvmPath, original.Hash, original.Source, dependencies, null, original.Model);
        }

        public IList<DownloadedImages> Dependencies { get { return _dependencies; } }
        public string ConfigUrl { get { return _configUrl; } }

        // It's a tree, after all
        public static IList<DownloadedImages> Flatten(IEnumerable<DownloadedImages> layers)
        {
            return Flatten(layers, new HashSet<Hash>()).ToList();
        }

        static IEnumerable<DownloadedImages> Flatten(IEnumerable<DownloadedImages> layers, HashSet<Hash> seen)
        {
            // The filter is lazy, so it checks each item against seen at the moment it is reached.
            // A hash added while an earlier sibling's subtree was walked therefore skips the later
            // duplicate.
            var nonDuplicatedLayers = layers.Where(d => !seen.Contains(d.Hash));

            foreach (var depedency in nonDuplicatedLayers)
            {
                // go depth first dependencies, so our base is first in the list
                foreach (var innerDepedency in Flatten(depedency.Dependencies, seen))
                    yield return innerDepedency;

                // return last dependency before return again
                yield return depedency;

                // A hash is recorded only after its subtree and the image itself have been
                // yielded. Example: with A depending on [B, C] and B depending on [C], the output
                // is C, B, A, and the second C is filtered out.
                seen.Add(depedency.Hash);
            }
        }

        public IEnumerable<DownloadedImages> Flatten()
        {
            // Appending this instance after its dependencies makes the image itself the last item.
            return Flatten(Dependencies.Concat(new[] {this}), new HashSet<Hash>());
        }

        public override string ToString()
        {
            // The placeholders are swapped, so the identifier is printed first and the hash
            // second.
            return string.Format(
                "Identifier: {1}, Hash: {0}, fully resolved",
                Hash, Source.PrintIdentifier(TagDisplay.Trimmed, true));
        }

        #region IEnumerable<DownloadedImages> Members

        System.Collections.Generic.IEnumerator<DownloadedImages> System.Collections.Generic.IEnumerable<DownloadedImages>.GetEnumerator()
        {
            return Flatten().GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return Flatten().GetEnumerator();
        }

        #endregion
    }
}
