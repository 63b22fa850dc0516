/*
 * Data contract for a workspace with its nested apps, permissions, URL handlers and file
 * associations. Every member sets EmitDefaultValue to false, so null values and lists are left out
 * when written.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Braretro.Cmd.Workspaces
{
    [DataContract]
    public class WorkspaceJson
    {
        [DataMember(Name = "name", EmitDefaultValue = false)]
        public string Name;

        [DataMember(Name = "ownerId", EmitDefaultValue = false)]
        public string OwnerId;

        [DataMember(Name = "id", EmitDefaultValue = false)]
        public string Id;

        [DataMember(Name = "friendlyId", EmitDefaultValue = false)]
        public string FriendlyId;

        [DataMember(Name = "created", EmitDefaultValue = false)]
        public string Created;

        [DataMember(Name = "updated", EmitDefaultValue = false)]
        public string Updated;

        [DataMember(Name = "apps", EmitDefaultValue = false)]
        public List<WorkspaceAppJson> Apps;

        [DataMember(Name = "permissions", EmitDefaultValue = false)]
        public List<WorkspacePermissionJson> Permissions;

        /// <summary>
        /// A single string that sits alongside the Permissions list; nothing here links the two.
        /// </summary>
        [DataMember(Name = "permission", EmitDefaultValue = false)]
        public string Permission;

        [DataMember(Name = "urlHandlers", EmitDefaultValue = false)]
        public List<WorkspaceUrlHandlerJson> UrlHandlers;

        /// <summary>
        /// The field name is lower-case, but serialization uses the Name given here, so the JSON
        /// key is unaffected.
        /// </summary>
        [DataMember(Name = "fileAssociations", EmitDefaultValue = false)]
        public List<WorkspaceFileAssociationJson> fileAssociations;
    }
}
