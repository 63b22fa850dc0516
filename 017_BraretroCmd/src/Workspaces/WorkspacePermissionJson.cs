/*
 * Data contract for one user's permission on a workspace, stored as raw strings, with read-only
 * properties that parse those strings on each access.
 */
using System;
using System.Runtime.Serialization;

namespace Braretro.Cmd.Workspaces
{
    [DataContract]
    public class WorkspacePermissionJson
    {
        [DataMember(Name="permission", EmitDefaultValue = false)]
        public string Permission;

        [DataMember(Name="userId", EmitDefaultValue = false)]
        public string UserId;

        [DataMember(Name="userName", EmitDefaultValue = false)]
        public string UserName;

        [DataMember(Name="userType", EmitDefaultValue = false)]
        public string UserType;

        [DataMember(Name="workspaceId", EmitDefaultValue = false)]
        public string WorkspaceId;

        [DataMember(Name="id", EmitDefaultValue = false)]
        public string Id;

        [DataMember(Name="created", EmitDefaultValue = false)]
        public string Created;

        [DataMember(Name="deleted", EmitDefaultValue = false)]
        public string Deleted;

        /// <summary>
        /// Has no DataMember attribute, so it is computed only and never serialized.
        /// </summary>
        public WorkspacePermissionType PermissionEnum
        {
            get
            {
                // Case-insensitive parse on every read; a null Permission throws
                // ArgumentNullException, and a string matching no member throws ArgumentException.
                return (WorkspacePermissionType) Enum.Parse(typeof (WorkspacePermissionType), this.Permission, true);
            }
        }

        /// <summary>
        /// Guid.Parse throws on a null or malformed UserId; there is no fallback value.
        /// </summary>
        public Guid UserGuid{ get { return Guid.Parse(this.UserId); } }

        public WorkspacePermissionUserType UserTypeEnum
        {
            get
            {
                // Same parse rules as PermissionEnum, applied to UserType.
                return (WorkspacePermissionUserType) Enum.Parse(typeof (WorkspacePermissionUserType), this.UserType, true);
            }
        }
    }
}
