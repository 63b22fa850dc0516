
/*
 * Serializable data contract carrying a process id and command text, written as JSON members "pid"
 * and "Command".
 */
namespace Braretro.Cmd.Output
{
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;

    [DataContract]
    public class AvailableLogResult 
    {
        
        [DataMember(Name = "pid")]
        public string PID { get; set; }
        [DataMember(Name="Command")]
        public string Command { get; set; }
    }
}
