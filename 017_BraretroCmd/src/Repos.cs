/*
 * Deserializable list of repositories under "repos", together with the boolean "hasMore" member.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Braretro.Cmd
{
    [DataContract]
    public class Repos
    {
        [DataMember(Name = "repos")]
        public List<Repo> Repositories;

        [DataMember(Name = "hasMore")]
        public bool HasMore;
    }
}
