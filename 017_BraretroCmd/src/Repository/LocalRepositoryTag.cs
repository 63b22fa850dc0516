/*
 * Records one release tag of a local repository with its content metadata, pin flag and last
 * online check, keeping the release as a string for serialization and exposing it as a Release.
 */
#region Using Directives

using System;
using System.Runtime.Serialization;
using Braretro.Cmd.Images;
using Braretro.Cmd.Images.Resolver;

#endregion

namespace Braretro.Cmd.Repository
{
    [DataContract]
    public class LocalRepositoryTag : ReleaseMatchingRules.IWithRevision
    {
        /// <summary>
        /// Holds the release as text, defaulting to Release.Unspecified's string; Tag builds a new
        /// Release from it on every read, so changes go through the setter.
        /// </summary>
        [DataMember(Name = "tag", EmitDefaultValue = false)]
        private string _tag = Release.Unspecified.ToString();
        /// <summary>
        /// The tag.
        /// </summary>
        public Release Tag
        {
            get { return new Release(_tag); }
            set { _tag = value.ToString(); }
        }

        [DataMember(Name = "meta")]
        public LocalRepositoryTagMeta Meta;

        /// <summary>
        /// Retreive the hash from the meta
        /// </summary>
        public Hash Hash
        {
            // Hash and Created both read Meta, so Meta must be assigned before either is used.
            get { return new Hash(this.Meta.Hash); }
        }

        /// <summary>
        /// convenience
        /// </summary>
        public DateTime Created
        {
            get
            {
                return this.Meta.Created;
            }
        }

        private DateTime _lastOnlineCheck = DateTime.MinValue;
        [DataMember(Name = "lastOnlineCheck")]
        public DateTime LastOnlineCheck
        {
            get
            {
                return _lastOnlineCheck.ToUniversalTime();
            }
            set
            {
                _lastOnlineCheck = value.ToUniversalTime();
            }
        }

        private bool _pinned = false;
        /// <summary>
        /// With EmitDefaultValue false, an unpinned tag omits "pinned" when serialized.
        /// </summary>
        [DataMember(Name = "pinned", EmitDefaultValue = false)]
        public bool Pinned
        {
            get { return _pinned; }
            set { _pinned = value; }
        }

        public LocalRepositoryTag(Release tag)
        {
            // A null release is rejected; the check runs before the Tag setter would call ToString
            // on it.
            if (tag == null)
            {
                throw new Exception("Null tag");
            }

            Tag = tag;

            LastOnlineCheck = DateTime.UtcNow;
        }
    }


}
