/*
 * Data contract for one URL-pattern handler of a workspace app, holding the pattern, its match
 * mode and its default launch mode.
 */
using System;
using System.Runtime.Serialization;

namespace Braretro.Cmd.Workspaces
{
    [DataContract]
    public class WorkspaceUrlHandlerJson
    {
        /// <summary>
        /// Members with EmitDefaultValue true are always written, so an id of 0 or an empty rowGuid
        /// still appears in the output. Members set to false are dropped when null or empty.
        /// </summary>
        [DataMember(Name="id", EmitDefaultValue = true)]
        public long Id;

        [DataMember(Name="rowGuid", EmitDefaultValue = true)]
        public Guid RowGuid;

        [DataMember(Name="created", EmitDefaultValue = true)]
        public string Created;

        [DataMember(Name="deleted", EmitDefaultValue = false)]
        public string Deleted;

        [DataMember(Name="updated", EmitDefaultValue = false)]
        public string Updated;

        [DataMember(Name="matchMode", EmitDefaultValue = true)]
        public int MatchMode;

        [DataMember(Name="pattern", EmitDefaultValue = true)]
        public string Pattern;

        [DataMember(Name="launchModeDefault", EmitDefaultValue = true)]
        public int LaunchModeDefault;

        [DataMember(Name="workspaceGuid", EmitDefaultValue = false)]
        public Guid WorkspaceGuid;

        [DataMember(Name="workspaceAppGuid", EmitDefaultValue = false)]
        public Guid WorkspaceAppGuid;
    }
}
