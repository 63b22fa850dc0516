/*
 * Holds the outcome of resolving an image: the source reference, its content hash, stream names,
 * creation time, size and per-dependency download sizes. It also keeps the time it was last
 * resolved, which SetResolveTime or a subclass can set.
 */
namespace Braretro.Cmd.Images.Resolver
{
    using System;
    using System.Collections.Generic;

    public class ResolvedImage
    {
        public readonly Image Source;
        public readonly Hash Hash;
        public readonly IEnumerable<String> Streams;
        public readonly DateTime Created;
        public readonly long Size;

        private readonly Dictionary<Hash, long> _dependencySizes;
        /// <summary>
        /// Stays null until SetResolveTime or a subclass sets it.
        /// </summary>
        protected DateTime? _resolveTime = null;

        public DateTime? ResolveTime { get { return _resolveTime; } }

        public void SetResolveTime()
        {
            _resolveTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Returns a copy so callers cannot change the stored sizes. The dictionary given to the
        /// constructor must not be null, because copying null throws.
        /// </summary>
        public Dictionary<Hash, long> DependencySizes { get { return new Dictionary<Hash, long>(_dependencySizes); } }

        public ResolvedImage(
            Image source,
            Hash hash,
            IEnumerable<string> streams,
            DateTime created,
            long size,
            Dictionary<Hash, long> dependencySizes
            )
        {
            Hash = hash;
            Source = source;
            Streams = streams;
            Created = created;
            Size = size;
            _dependencySizes = dependencySizes;
        }

        /// <summary>
        /// Equality uses only the hash and requires the same runtime type. A RemoteImage and a
        /// plain ResolvedImage with the same hash are therefore not equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            var ri = obj as ResolvedImage;
            return System.Object.Equals(Hash, ri.Hash);
        }

        public override int GetHashCode()
        {
            // Consistent with Equals: hashes only the Hash field, and a null hash gives 0.
            return null == Hash ? 0 : Hash.GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("{0}, Hash: {1}", Source, Hash);
        }

    }
}
