/*
 * Keeps a tag's content hash, stream names and creation time, with the time normalized to UTC on
 * every set and get.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

#endregion

namespace Braretro.Cmd.Repository
{
    /// <summary>
    /// Tag metdata for a local repository.
    /// </summary>
    [DataContract]
    public class LocalRepositoryTagMeta
    {

        [DataMember(Name = "hash")]
        public string Hash;

        [DataMember(Name = "streams")]
        public IEnumerable<string> Streams
        {
            get
            {
                return this._streams;
            }

            set
            {
                this._streams = value;
            }
        }
        /// <summary>
        /// Starts as an empty list, but the constructor or setter may replace it with null.
        /// </summary>
        private IEnumerable<string> _streams = new List<string>();

        private DateTime _created;
        [DataMember(Name = "created")]
        public DateTime Created
        {
            get
            {
                return _created.ToUniversalTime();
            }
            set
            {
                _created = value.ToUniversalTime();
            }
        }

        public LocalRepositoryTagMeta(string hash, IEnumerable<string> streams, DateTime created)
        {
            Hash = hash;
            Streams = streams;
            // Sets the field directly with the same UTC conversion the Created setter applies.
            _created = created.ToUniversalTime();
        }

    }
}
