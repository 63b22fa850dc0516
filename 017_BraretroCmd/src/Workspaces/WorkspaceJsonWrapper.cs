/*
 * JSON envelope for the "workspaces" list; a null list is left out when serialized.
 */
namespace Braretro.Cmd.Workspaces;

using System.Collections.Generic;
using System.Runtime.Serialization;

[DataContract]
public class WorkspaceJsonWrapper
{
    [DataMember(Name = "workspaces", EmitDefaultValue = false)]
    public List<WorkspaceJson>? Workspaces;
}
