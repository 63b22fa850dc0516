/*
 * JSON shape of one workspace startup app; every member is an optional string, timestamps
 * included. Null members are left out when serialized, since EmitDefaultValue is false.
 */
namespace Braretro.Cmd.Workspaces;

using System.Runtime.Serialization;

[DataContract]
public class WorkspaceStartupAppJson
{
    [DataMember(Name = "workspaceId", EmitDefaultValue = false)]
    public string? WorkspaceId;

    [DataMember(Name = "workspaceAppId", EmitDefaultValue = false)]
    public string? WorkspaceAppId;

    [DataMember(Name = "id", EmitDefaultValue = false)]
    public string? Id;

    [DataMember(Name = "created", EmitDefaultValue = false)]
    public string? Created;

    [DataMember(Name = "updated", EmitDefaultValue = false)]
    public string? Updated;
}
