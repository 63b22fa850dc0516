/*
 * Data contract gathering the results of an image inspection: dependency images, requirements,
 * services, startup files, DNS mappings, ports, object mappings, environment, and file and
 * registry changes. Every member is written, as null when unset.
 */
namespace Braretro.Cmd.Output
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;

    [DataContract]
    public class InspectResult
    {
        [DataMember(Name = "dependencies")]
        public List<ImageResult> Dependencies { get; set; }
        [DataMember(Name = "requirements")]
        public List<string> Requirements { get; set; }
        [DataMember(Name = "services")]
        public List<string> Services { get; set; }
        [DataMember(Name = "startup")]
        public List<StartupFileResult> Startup { get; set; }
        [DataMember(Name = "dns")]
        public List<DnsMappingResult> Dns { get; set; }
        [DataMember(Name = "ports")]
        public List<PortMappingResult> Ports { get; set; }
        [DataMember(Name = "objectMappings")]
        public List<ObjectMappingResult> ObjectMappings { get; set; }
        /// <summary>
        /// Maps each key to a list of name/value pairs. DataContractJsonSerializer writes a
        /// dictionary as an array of Key/Value objects.
        /// </summary>
        [DataMember(Name="env")]
        public Dictionary<string, List<Tuple<string, string>>> Env { get; set; }
        [DataMember(Name = "files")]
        public List<DiffChangeResult> Files { get; set; }
        [DataMember(Name = "registry")]
        public List<DiffChangeResult> Registry { get; set; }
    }
}
