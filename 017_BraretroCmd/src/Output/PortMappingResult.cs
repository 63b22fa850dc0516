/*
 * Data contract for one port mapping, built from a RuntimePortMapping: whether it is blocked, the
 * mapped and original ports, and the protocol.
 */
using PelvaZa;

namespace Braretro.Cmd.Output
{
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;

    [DataContract]
    public class PortMappingResult
    {
        [DataMember(Name = "blocked")]
        public bool Blocked { get; set; }
        [DataMember(Name = "mappedPort")]
        public uint MappedPort { get; set; }
        [DataMember(Name = "originalPort")]
        public uint OriginalPort { get; set; }
        [DataMember(Name = "protocolType")]
        public string ProtocolType { get; set; }

        public static PortMappingResult FromRuntimePortMapping(RuntimePortMapping runtimePortMapping)
        {
            // The protocol is written as the enum's name through ToString. A null argument throws
            // a NullReferenceException.
            return new PortMappingResult
            {
                Blocked = runtimePortMapping.Blocked,
                MappedPort = runtimePortMapping.MappedPort,
                OriginalPort = runtimePortMapping.OriginalPort,
                ProtocolType = runtimePortMapping.ProtocolEnum.ToString()
            };
        }
    }
}
