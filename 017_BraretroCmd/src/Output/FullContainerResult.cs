/*
 * Extended JSON view of a container that adds images, configuration, command, timestamps, ports,
 * object mappings, settings and state to the base result fields.
 */
using System;
using System.Collections.Generic;

using System.Runtime.Serialization;
using Braretro.Cmd.Containers;

namespace Braretro.Cmd.Output {
[DataContract]
public class FullContainerResult : ContainerResult {
    /// <summary>
    /// EmitDefaultValue=false leaves a member out of the output while it holds its default: null
    /// for the lists and strings, and DateTime.MinValue for the two timestamps.
    /// </summary>
    [DataMember(Name = "images", EmitDefaultValue=false)]
    public List<ImageResult> Images { get; set; }
    [DataMember(Name = "config", EmitDefaultValue=false)]
    public string Config { get; set; }
    [DataMember(Name = "command", EmitDefaultValue=false)]
    public string Command { get; set; }
    [DataMember(Name = "created", EmitDefaultValue=false)]
    public DateTime Created { get; set; }
    [DataMember(Name = "modified", EmitDefaultValue=false)]
    public DateTime Modified { get; set; }
    [DataMember(Name = "vmVersion", EmitDefaultValue=false)]
    public string VmVersion { get; set; }
    [DataMember(Name = "ports", EmitDefaultValue=false)]
    public List<PortMappingResult> Ports { get; set; }
    [DataMember(Name = "objectMappings", EmitDefaultValue=false)]
    public List<ObjectMappingResult> ObjectMappings { get; set; }
    [DataMember(Name = "settings", EmitDefaultValue=false)]
    public List<string> Settings { get; set; }
    [DataMember(Name = "runState", EmitDefaultValue=false)]
    public string RunState { get; set; }
    [DataMember(Name = "registered", EmitDefaultValue=false)]
    public string Registered { get; set; }

    /// <summary>
    /// Sets only the id and the name, with an empty name when meta is null; every other member
    /// keeps its default and is therefore left out of the serialized output.
    /// </summary>
    public static FullContainerResult FromMeta(string containerId, ContainerMeta meta) {
        return new FullContainerResult {
            Id = containerId,
            Name = meta == null ? "" : meta.Name,
        };
    }
}
}
