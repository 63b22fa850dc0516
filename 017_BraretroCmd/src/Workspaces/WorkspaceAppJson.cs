/*
 * Data contract for one app in a workspace as the JSON serializer reads and writes it, including
 * its config, file associations, URL handlers and icon.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Braretro.Cmd.Hub;

namespace Braretro.Cmd.Workspaces
{
    [DataContract]
    public class WorkspaceAppJson
    {
        [DataMember(Name = "workspaceId", EmitDefaultValue = false)]
        public string WorkspaceId;

        [DataMember(Name = "config", EmitDefaultValue = false)]
        public AppConfig Config;

        /// <summary>
        /// With EmitDefaultValue false, an empty Guid is left out when written.
        /// </summary>
        [DataMember(Name = "id", EmitDefaultValue = false)]
        public Guid Id;

        [DataMember(Name = "created", EmitDefaultValue = false)]
        public string Created;

        [DataMember(Name = "updated", EmitDefaultValue = false)]
        public string Updated;

        [DataMember(Name = "fileAssociations", EmitDefaultValue = false)]
        public List<WorkspaceFileAssociationJson> FileAssociations;

        [DataMember(Name = "urlHandlers", EmitDefaultValue = false)]
        public List<WorkspaceUrlHandlerJson> UrlHandlers;

        /// <summary>
        /// EmitDefaultValue is true here, so a null LaunchModes is written out as null rather than
        /// omitted, unlike most members.
        /// </summary>
        [DataMember(Name = "launchModes", EmitDefaultValue = true)]
        public long? LaunchModes;

        [DataMember(Name = "launchModeDefault", EmitDefaultValue = true)]
        public long? LaunchModeDefault;

        [DataMember(Name = "iconData", EmitDefaultValue = false)]
        public string IconData;

    }
}
