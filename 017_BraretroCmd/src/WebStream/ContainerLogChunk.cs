/*
 * One JSON body posted to the log endpoint: text collected from a process log plus its pid, window
 * title and executable path.
 */
using System.Runtime.Serialization;

namespace Braretro.Cmd.WebStream {
[DataContract]
internal class ContainerLogChunk {
    [DataMember(Name = "log")]
    public string Log;
    [DataMember(Name = "pid")]
    public uint Pid;
    [DataMember(Name = "title")]
    public string Title;
    [DataMember(Name = "module")]
    public string Module;
}
}
