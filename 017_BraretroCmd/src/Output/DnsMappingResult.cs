/*
 * Data contract mapping a host name to an address. It is built either from a DnsEntry, using its
 * name and redirect, or from a "host=address" string.
 */
using System;
using PelvaZa.Config;

namespace Braretro.Cmd.Output
{
    using System.Runtime.Serialization;

    [DataContract]
    public class DnsMappingResult
    {
        
        [DataMember(Name = "host")]
        public string Host { get; set; }
        [DataMember(Name = "address")]
        public string Address { get; set; }

        public static DnsMappingResult FromDnsEntry(DnsEntry entry)
        {
            // A null entry passes through as null rather than becoming an empty mapping.
            if (entry == null)
            {
                return null;
            }
            return new DnsMappingResult()
            {
                Host = entry.Name,
                Address = entry.Redirect
            };
        }
        public static DnsMappingResult FromString(string s)
        {
            string[] parts = s.Split(new[] { '=' });
            if (parts.Length != 2)
            {
                return new DnsMappingResult
                {
                    Host = "INVALID",
                    Address = "INVALID"
                };
            }
            return new DnsMappingResult
            {
                Host = parts[0],
                Address = parts[1]
            };
        }
    }
}
