using System;
using System.Net.Sockets;

namespace PelvaZa
{
    public sealed partial class RuntimePortMapping
    {
        public ProtocolType ProtocolEnum
        {
            get { return (ProtocolType)Protocol; }
            set { Protocol = (int)value; }
        }

        /// <summary>
        /// Reads "original:mapped" with an optional "/protocol" (tcp when none), e.g. "80:8080/udp".
        /// </summary>
        public static RuntimePortMapping FromString(string s)
        {
            var parts = s.Split('/');
            var ports = parts[0].Split(':');
            return new RuntimePortMapping
            {
                OriginalPort = uint.Parse(ports[0]),
                MappedPort = uint.Parse(ports[1]),
                ProtocolEnum = parts.Length > 1 ? (ProtocolType)Enum.Parse(typeof(ProtocolType), parts[1], true) : ProtocolType.Tcp,
            };
        }
    }
}
