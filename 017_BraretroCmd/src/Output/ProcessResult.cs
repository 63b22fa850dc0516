/*
 * Data contract describing one process: pid, name, container id, user, user and kernel times, and
 * command, all held as strings.
 */
namespace Braretro.Cmd.Output
{
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;

    [DataContract]
    public class ProcessResult
    {
        [DataMember(Name = "pid")]
        public string PID { get; set; }
        [DataMember(Name = "name")]
        public string Name { get; set; }
        [DataMember(Name="containerId")]
        public string ContainerId { get; set; }
        [DataMember(Name="user")]
        public string User { get; set; }
        [DataMember(Name="userTime")]
        public string UserTime { get; set; }
        [DataMember(Name="kernelTime")]
        public string KernelTime { get; set; }
        /// <summary>
        /// Serialized as "Command" with a capital C, the same member name AvailableLogResult uses.
        /// </summary>
        [DataMember(Name="Command")]
        public string Command { get; set; }
    }
}
