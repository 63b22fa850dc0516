using System.Collections.Generic;
using ProtoBuf;

namespace Braretro.Cmd
{
    /// <summary>
    /// The processes running in one sandbox, in the protobuf form Warmup primes the serializer for.
    /// </summary>
    [ProtoContract]
    public class SandboxProcesses
    {
        [ProtoMember(1)]
        public List<int> ProcessIds { get; set; } = new List<int>();
    }
}
