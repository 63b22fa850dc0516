/*
 * Carries one subscription's fields as strings for serialized output, filled by position from a
 * string array.
 */
using System;
using System.Runtime.Serialization;

namespace Braretro.Cmd.Output
{
#pragma warning disable 649
    [DataContract]
    public class SubscriptionResult
    {
        [DataMember(Name = "name")]
        public String Name;
        [DataMember(Name = "user")]
        public String User;
        [DataMember(Name = "created")]
        public String Created;
        [DataMember(Name = "updated")]
        public String Updated;
        [DataMember(Name = "enabled")]
        public String Enabled;
        [DataMember(Name = "repos")]
        public String Repos;

        /// <summary>
        /// Needs at least six elements in the order name, user, created, updated, enabled, repos; a
        /// shorter array throws IndexOutOfRangeException, and extra elements are ignored.
        /// </summary>
        public static SubscriptionResult FromStringArray(string[] arr)
        {
            return new SubscriptionResult
            {
                Name = arr[0],
                User = arr[1],
                Created = arr[2],
                Updated = arr[3],
                Enabled = arr[4],
                Repos = arr[5]
            };
        }
    }
}
