/*
 * Data contract describing one container for serialized output: identity, isolation, state,
 * images, timestamps, ports, object mappings, settings, run state and install state. Every member
 * is left out of the output while it holds its default value, so a command fills only the parts it
 * reports. FromMeta seeds the identity fields from container metadata, and the caller fills the
 * rest.
 */
using Braretro.Cmd.Containers;
using Braretro.Cmd.Isolation;

namespace Braretro.Cmd.Output
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;

    [DataContract]
    public class ContainerResult
    {
        [DataMember(Name = "id", EmitDefaultValue = false)]
        public string Id { get; set; }
        [DataMember(Name = "name", EmitDefaultValue = false)]
        public string Name { get; set; }
        [DataMember(Name = "isolate", EmitDefaultValue = false)]
        public string Isolate { get; set; }
        [DataMember(Name = "state", EmitDefaultValue = false)]
        public ContainerStateResult State { get; set; }
        [DataMember(Name = "images", EmitDefaultValue = false)]
        public List<ImageResult> Images { get; set; }
        /// <summary>
        /// These are value types, so they are omitted only while they equal default(DateTime); any
        /// time that has been set, even an odd one, is written.
        /// </summary>
        [DataMember(Name = "created", EmitDefaultValue = false)]
        public DateTime Created { get; set; }
        [DataMember(Name = "modified", EmitDefaultValue = false)]
        public DateTime Modified { get; set; }
        [DataMember(Name="vmVersion",EmitDefaultValue = false)]
        public string VmVersion { get; set; }
        [DataMember(Name = "ports", EmitDefaultValue = false)]
        public List<PortMappingResult> Ports { get; set; }
        [DataMember(Name = "objectMappings", EmitDefaultValue = false)]
        public List<ObjectMappingResult> ObjectMappings { get; set; }
        [DataMember(Name = "settings", EmitDefaultValue = false)]
        public List<string> Settings { get; set; }
        [DataMember(Name = "runState", EmitDefaultValue = false)]
        public string RunState { get; set; }
        [DataMember(Name = "installed", EmitDefaultValue = false)]
        public string Installed { get; set; }

        public static ContainerResult FromMeta(ContainerMeta meta)
        {
            ContainerResult result = new ContainerResult();
            // A null meta yields a result with nothing set, which serializes with every member
            // omitted. Otherwise only Id, Name and the display form of the isolation are copied.
            if (meta != null)
            {
                result.Id = meta.Id;
                result.Name = meta.Name;
                result.Isolate = meta.Isolation.ToDisplayString();
            }
            return result;
        }
    }
}
