/*
 * Describes one locally stored repository by namespace and name, with its metadata, tags, EULA
 * acceptance and last online check, and looks up its tags by content hash prefix and release.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Braretro.Cmd.Images;
using Braretro.Cmd.Images.Resolver;
using Braretro.Common.Logging;
using PelvaZa;

#endregion

namespace Braretro.Cmd.Repository
{
    /// <summary>
    /// A repository on disk.  This class handles file IO and data serialization
    /// for local repositories.
    /// </summary>
    [DataContract]
    public class LocalRepository
    {

        [DataMember(Name = "namespace")]
        public string Namespace;

        [DataMember(Name = "name")]
        public string Name;

        [DataMember(Name = "meta")]
        public LocalRepositoryMeta Meta { get; set; }

        /// <summary>
        /// Stored and returned as UTC; a Local or Unspecified DateTime is converted as local time,
        /// and the value is DateTime.MinValue until set.
        /// </summary>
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

        /// <summary>
        /// Has no DataMember attribute, so it is not part of the serialized contract.
        /// </summary>
        public bool AllUsers { get; set; }

        [DataMember(Name = "acceptedEula")]
        public bool AcceptedEula { get; set; }

        [DataMember(Name = "tags")]
        public List<LocalRepositoryTag> Tags;

        public LocalRepository(string ns, string name, LocalRepositoryMeta meta)
        {
            Namespace = ns;
            Name = name;
            Tags = new List<LocalRepositoryTag>();
            Meta = meta;
        }

        public override string ToString()
        {
            return String.Format("{0}/{1}", Namespace, Name);
        }

        /// <summary>
        /// Each tag's Meta must be set, since its hash string is wrapped in a Hash and tested for
        /// having the given hash as a prefix.
        /// </summary>
        public IEnumerable<LocalRepositoryTag> FindTagsByPrefix(Hash hash)
        {
            return Tags.Where(tg => hash.IsPrefixOf(new Hash(tg.Meta.Hash)));
        }

        public IEnumerable<LocalRepositoryTag> FindExactTags(Release tag, Hash hash)
        {
            IEnumerable<LocalRepositoryTag> candidateTags = this.Tags;
            // An unspecified hash means no hash filter, so only the release has to match;
            // otherwise tags must match both the hash prefix and the release.
            if (hash.IsSpecified)
            {
                candidateTags = this.FindTagsByPrefix(hash);
            }

            return candidateTags.Where(rtag => rtag.Tag.Equals(tag)).OrderBy(rtag => rtag.Tag);
        }

    }
}
