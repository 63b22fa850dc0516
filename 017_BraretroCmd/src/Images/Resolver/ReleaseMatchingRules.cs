/*
 * Picks one revision from a list by release tag and hash. If the hash is specified and some
 * revisions equal it exactly, only those are considered. Otherwise the revisions whose hash the
 * given hash is a prefix of are considered. Within that set, an empty tag selects the highest
 * tagged revision and falls back to an untagged one. A non-empty tag prefers an exact tag match,
 * then a tag that starts with it.
 */
namespace Braretro.Cmd.Images.Resolver
{
    using System;
    using System.Linq;
    using System.Collections.Generic;

    public static class ReleaseMatchingRules
    {
        public interface IWithRevision
        {
            Release Tag { get; }
            Hash Hash { get; }
        }

        public static T ReleaseForTagAndHash<T>(IEnumerable<T> revisions, Release release, Hash hash) where T : class, IWithRevision
        {
            IEnumerable<T> matchingHash = hash.IsSpecified
                ? revisions.Where(r => hash.Equals(r.Hash))
                : Enumerable.Empty<T>();
            if (matchingHash.Any()) // exact match by hash
            {
                // When no exact-hash revision carries the requested tag, the latest of them is
                // returned instead, so a non-empty exact-hash set always yields a result.
                T res = ReleaseForTag(matchingHash, release);
                if (res == null)
                {
                    return LatestAvailableRelease(matchingHash);
                }
                return res;
            }

            // Without an exact hash match, a non-empty tag that matches none of the
            // prefix-filtered revisions yields null.
            return ReleaseForTag(revisions.Where(r => hash.IsPrefixOf(r.Hash)), release);
        }

        // Resolve Revision corresponding to given tag
        // Do not check hash
        public static T ReleaseForTag<T>(IEnumerable<T> revisions, Release toFind) where T : class, IWithRevision
        {
            if (toFind.IsEmpty)
            {
                return LatestAvailableRelease(revisions);
            }

            return ReleaseForVersionedTag(revisions, toFind);
        }

        private static T LatestAvailableRelease<T>(IEnumerable<T> revisions) where T : class, IWithRevision
        {
            // Tagged revisions are sorted highest first, and untagged ones are used only when no
            // tagged one exists. An empty list gives null.
            IEnumerable<T> orderedByTag = revisions
                .Select(rev => new { rev, rev.Tag })
                .Where(a => !a.Tag.IsEmpty)
                .OrderByDescending(a => a.Tag)
                .Select(a => a.rev);
            IEnumerable<T> versionUnspecified = revisions.Where(rev => rev.Tag.IsEmpty);
            return orderedByTag.FirstOrDefault() ?? versionUnspecified.FirstOrDefault();
        }

        private static T ReleaseForVersionedTag<T>(IEnumerable<T> revisions, Release toFind) where T : class, IWithRevision
        {
            // Exact match rule
            IOrderedEnumerable<T> categorized = revisions.Where(rev => !rev.Tag.IsEmpty).OrderByDescending(rev => rev.Tag);
            IEnumerable<T> exactMatches = categorized.Where(rev => rev.Tag.Equals(toFind));
            // The final sort is by tag, highest first. Because LINQ sorting is stable, the
            // length-distance order only separates tags that compare equal.
            IOrderedEnumerable<T> orderedPreferences = categorized
                .Where(rev => rev.Tag.StartsWith(toFind))
                .OrderBy(rev => DistanceOfVersionTokens(rev.Tag, toFind))
                .OrderByDescending(rev => rev.Tag);

            return exactMatches.FirstOrDefault() ?? orderedPreferences.FirstOrDefault();
        }

        private static int DistanceOfVersionTokens(Release tag, Release toFind)
        {
            // pick first shortest extensions according to length.
            // e.g 3.5.7.1 is prefix of 3.5.7.1.3.0
            // then between 3.5.7.1 and 3.5.7.1.3
            // 3.5.7.1.3 == 3.5.7.1.3.0 will be picked.
            return Math.Abs(tag.ToString().Length - toFind.ToString().Length);
        }
    }
}
