/*
 * Data contract pairing a container id with an alias, with a parser that builds one from an
 * "id:alias" string.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Braretro.Cmd.Containers;

namespace Braretro.Cmd.Output
{
    [DataContract]
    public class ContainerLinkResult
    {
        [DataMember(Name = "containerId")]
        public string ContainerId { get; set; }
        [DataMember(Name = "alias")]
        public string Alias { get; set; }

        public static ContainerLinkResult FromString(string s)
        {
            string[] parts = s.Split(new [] {':'});
            // Exactly one colon is required: "abc:web" gives id "abc" and alias "web", while "abc"
            // or "a:b:c" set both fields to INVALID instead of throwing.
            if (parts.Length != 2)
            {
                return new ContainerLinkResult
                {
                    ContainerId = "INVALID",
                    Alias = "INVALID"
                };
            }
            return new ContainerLinkResult
            {
                ContainerId = parts[0],
                Alias = parts[1]
            };
        }
    }
}
