/*
 * Data contract holding a single hub URL, serialized under the JSON member "hubUrl".
 */
namespace Braretro.Cmd.Output
{
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;

    [DataContract]
    public class ConfigurationResult
    {
        
        [DataMember(Name = "hubUrl")]
        public string HubUrl { get; set; }
    }
}
