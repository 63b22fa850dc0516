/*
 * Data contract for one file-extension association of a workspace app, identified by id and
 * rowGuid and linked to its app and workspace by GUID.
 */
using System;
using System.Runtime.Serialization;

namespace Braretro.Cmd.Workspaces
{
    [DataContract]
    public class WorkspaceFileAssociationJson
    {
        [DataMember(Name="id", EmitDefaultValue = false)]
        public long Id;

        [DataMember(Name="rowGuid", EmitDefaultValue = false)]
        public Guid RowGuid;

        [DataMember(Name="workspaceAppGuid", EmitDefaultValue = false)]
        public Guid WorkspaceAppGuid;

        [DataMember(Name = "extension", EmitDefaultValue = false)]
        public string Extension;

        [DataMember(Name = "created", EmitDefaultValue = false)]
        public string Created;

        [DataMember(Name = "updated", EmitDefaultValue = false)]
        public string Updated;

        [DataMember(Name = "deleted", EmitDefaultValue = false)]
        public string Deleted;

        /// <summary>
        /// WorkspaceGuid and Verb set no EmitDefaultValue, so the default of true applies and they
        /// are written even when empty or null.
        /// </summary>
        [DataMember(Name = "workspaceGuid")]
        public Guid WorkspaceGuid;

        [DataMember(Name = "verb")]
        public string Verb;
    }
}
