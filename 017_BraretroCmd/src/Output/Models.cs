using System;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Linq;
using Braretro.Cmd.DRM;
using PelvaZa.Config;


namespace Braretro.Cmd.Output
{
    /// <summary>
    /// Serialized result of one CLI command. Optional members omit themselves when null, so a
    /// caller sees only the sections its command produced.
    /// </summary>
    [DataContract]
    public class Result
    {
        public Result() { }
        public Result(int exitCode) { this.ExitCode = exitCode; }
		// Success = 0, GenericError = -1, DrmError = -2
		public const int SuccessErrorCode = 0, GenericErrorCode = -1, DrmErrorCode = -2;

        /// <summary>
        /// Any non-negative exit code counts as success; only the negative codes below mark a
        /// failure.
        /// </summary>
        public bool IsSuccess { get { return ExitCode >= 0; } }
        public bool IsFailure { get { return !IsSuccess; } }
        #region Serialized Properties
		// Information about the existing session, if braretro remove wasn't called with -force
		[DataMember(Name = "existingSession", EmitDefaultValue = false)]
		public ExistingSession ExistingSession { get; set; }
		
        // CLI exit code
		[DataMember(Name = "exitCode")]
		public int ExitCode { get; set; }

		// If the application is launched, this is operating system exit code reported by app
		[DataMember(Name = "appExitCode", EmitDefaultValue = true)]
		public int? AppExitCode;

        // Container details (present when commands run that create or return details for a single container, exclusive with containers)
        [DataMember(Name = "container", EmitDefaultValue = false)]
        public ContainerResult Container { get; set; }

        // List of containers (present when commands run that list containers, exclusive with container)
        [DataMember(Name = "containers", EmitDefaultValue = false)]
        public List<ContainerResult> Containers { get; set; }

        // Image details (present when commands run that create or return details for a single image, exclusive with images)
        [DataMember(Name = "image", EmitDefaultValue = false)]
        public ImageResult Image { get; set; }

        // List of images (present when commands run that list images, exclusive with image)
        [DataMember(Name = "images", EmitDefaultValue = false)]
        public List<ImageResult> Images { get; set; }

        // Configuration (present when commands run that return configuration)
        [DataMember(Name = "configuration", EmitDefaultValue = false)]
        public ConfigurationResult Configuration { get; set; }

        // File details (present when commands run that create or return details for a single file)
        [DataMember(Name = "file", EmitDefaultValue = false)]
        public FileResult File { get; set; }

        // List of Vms (present when commands run that list Vms)
        [DataMember(Name = "vms", EmitDefaultValue = false)]
        public List<TagResult> Vms { get; set; }

        // List of Tags (present when commands have -all option and list images to convey remote listing as well)
        [DataMember(Name = "tags", EmitDefaultValue = false)]
        public List<TagResult> Tags { get; set; }

        // User details (present when commands run that create or return details for a logged in user)
        [DataMember(Name = "user", EmitDefaultValue = false)]
        public UserResult User { get; set; }

        // Diff (present when commands run that create or return details for a a diff between images or containers)
        [DataMember(Name = "diff", EmitDefaultValue = false)]
        public DiffResult Diff { get; set; }

        // Inspect (present when braretro inspect is called on an image tag, container id, or a file)
        [DataMember(Name = "inspect", EmitDefaultValue = false)]
        public InspectResult Inspect { get; set; }

        // Processes (present when braretro top is called on a container)
        [DataMember(Name = "processes", EmitDefaultValue = false)]
        public List<ProcessResult> Processes { get; set; }

        // States (present when braretro ps is called on a container)
        [DataMember(Name = "states", EmitDefaultValue = false)]
        public List<StateResult> States { get; set; }

        // Error description (present when an error occurs)
        [DataMember(Name = "errorMessage", EmitDefaultValue = false)]
        public string ErrorMessage { get; set; }

        // Braretro Version (present when an error occurs)
        [DataMember(Name = "version", EmitDefaultValue = false)]
        public string Version { get; set; }

        // Port mappings (present when braretro ports list is called on container)
        [DataMember(Name = "ports", EmitDefaultValue = false)]
        public List<PortMappingResult> Ports { get; set; }

        // Object mappings (present when object mappings are are returned)
        [DataMember(Name = "objectMappings", EmitDefaultValue = false)]
        public List<ObjectMappingResult> ObjectMappings { get; set; }

        // Dns mappings (present when dns entries are returned)
        [DataMember(Name = "dns", EmitDefaultValue = false)]
        public List<DnsMappingResult> Dns { get; set; }

        // Container links (present when container links are returned)
        [DataMember(Name = "containerLinks", EmitDefaultValue = false)]
        public List<ContainerLinkResult> ContainerLinks { get; set; }

        // All the real-time logs available for the container
        [DataMember(Name = "streamLogs", EmitDefaultValue = false)]
        public List<AvailableLogResult> StreamLogs { get; set; }

        // All the diagnostic logs available for the container
        [DataMember(Name = "diagnosticLogs", EmitDefaultValue = false)]
        public List<AvailableLogResult> DiagnosticLogs { get; set; }
        
        // Log contents (present when user requests full logs not piped over rpc)
        [DataMember(Name = "log", EmitDefaultValue = false)]
        public string Log { get; set; }

        // All the subscriptions returned from a logon request (not piped over rpc)
        [DataMember(Name = "subscriptions", EmitDefaultValue = false)]
        public List<SubscriptionResult> Subscriptions { get; set; }

        // All the installs returned (not piped over rpc)
        [DataMember(Name = "installs", EmitDefaultValue = false)]
        public List<InstalledResult> Installs { get; set; }
		#endregion
		
        public static Result Success()
        {
            return new Result();
        }

        /// <summary>
        /// Formats the message first. If the format string and arguments do not match, the
        /// exception is written to the console and rethrown rather than returned as a failed
        /// result.
        /// </summary>
        public static Result Failed(string errorFormat, params object[] objs)
        {
            try
            {
                return Failed(String.Format(errorFormat, objs));
            }
            catch (Exception e)
            {
                Console.Write("Exception in Result.Failed: " + errorFormat + "\n" + e.Message + "\n" + e.StackTrace);
                // Rethrowing with "throw e" resets the stack trace; the trace printed above is the
                // only record of where the formatting failed.
                throw e;
            }
        }

        /// <summary>
        /// Failures built here always carry GenericErrorCode (-1) with the message.
        /// </summary>
        public static Result Failed(string error)
        {
            return new Result { ExitCode = GenericErrorCode, ErrorMessage = error };
        }

        /// <summary>
        /// DRM failures get their own code (-2) so callers can tell them apart from generic errors.
        /// </summary>
        public static Result FailedDrm(DRMResult error)
        {
            return new Result { ExitCode = DrmErrorCode, ErrorMessage = error.ErrorMessage };
        }
		
		/// <summary>
		/// Prefers the application's own exit code when one was reported. For example, AppExitCode
		/// 3 with ExitCode 0 returns 3; with AppExitCode null it returns ExitCode.
		/// </summary>
		public int ExitCodeOrAppExitCode()
		{
			if(AppExitCode != null)
				return AppExitCode.Value;
			return ExitCode;
		}
    }
	
	
	/// <summary>
	/// Details of a session that was already present. Every member is omitted from output when
	/// unset.
	/// </summary>
	[DataContract]
	public class ExistingSession
	{
		[DataMember(Name = "existingAppId", EmitDefaultValue = false)]
		public string ExistingAppId;
		[DataMember(Name = "existingConfigHash", EmitDefaultValue = false)]
		public string ExistingConfigHash;
		[DataMember(Name = "existingContainerSessionId", EmitDefaultValue = false)]
		public string ExistingContainerSessionId;
		[DataMember(Name = "existingWinSessionId", EmitDefaultValue = false)]
		public int? ExistingWinSessionId;
		[DataMember(Name = "newProcessId", EmitDefaultValue = false)]
		public int? NewProcessId;
	}
    
    /// <summary>
    /// Search results serialize the description even when it is null, unlike most optional members
    /// here.
    /// </summary>
    [DataContract] public class SearchImageResult : ImageResult { 
		[DataMember(Name="description", EmitDefaultValue=true)] public string Description { get; set; } 
	}
	
    
    [DataContract]
    public class StartupFileResult
    {
        [DataMember(Name = "commandLine")]
        public string CommandLine { get; set; }

        [DataMember(Name = "dir")]
        public string Dir { get; set; }

        [DataMember(Name = "fullPath")]
        public string FullPath { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "tag")]
        public string Tag { get; set; }

        [DataMember(Name = "default")]
        public bool Default { get; set; }

        public StartupFileResult() {}

        /// <summary>
        /// Copies each startup file field one to one into the serialized shape.
        /// </summary>
        public static StartupFileResult FromStartupFile(StartupFile startupFile)
        {
            return new StartupFileResult()
            {
                CommandLine = startupFile.CommandLine,
                Dir = startupFile.Dir,
                FullPath = startupFile.FullPath,
                Name = startupFile.Name,
                Tag = startupFile.Tag,
                Default = startupFile.Default,
            };
        }
    }

    [DataContract]
    public class StateResult
    {
        [DataMember(Name = "id")]
        public String Id { get; set; }

        [DataMember(Name = "containerId")]
        public String ContainerId { get; set; }

        [DataMember(Name = "created")]
        public DateTime Created { get; set; }

        [DataMember(Name = "visibility")]
        public String Visibility { get; set; }
    }

    [DataContract]
    public class TagResult
    {
        [DataMember(Name = "version")]
        public String Version { get; set; }
        
        [DataMember(Name = "isLocal")]
        public bool IsLocal { get; set; }
    }

    [DataContract]
    public class UserResult
    {
        [DataMember(Name = "domain")]
        public Uri Domain { get; set; }

        [DataMember(Name = "login")]
        public String Login { get; set; }

        [DataMember(Name = "loggedInDate")]
        public DateTime LoggedInDate { get; set; }
    }
}
