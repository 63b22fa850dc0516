/*
 * Starts a container from a resolved image set, either by streaming a remote image or by running
 * local .svm images in a virtual app session. When that session or its sandbox is already in use,
 * it hands off to the running instance instead. Launch first checks image requirements, which may
 * mean restarting elevated. It then builds the environment overrides and the disabled VM settings
 * before choosing between the streaming and the local path. LaunchLocalImage owns the session
 * lifetime: it initializes the session, launches the startup command or service, waits for exit,
 * and stops the runtime monitor before the session is disposed. The _mounter field is assigned in
 * Launch and read in LaunchLocalImage, so Launch is expected to run first on an instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Braretro.Cmd.Containers;
using Braretro.Cmd.DRM;
using Braretro.Cmd.Hub;
using Braretro.Cmd.Images;
using Braretro.Cmd.Images.Resolver;
using Braretro.Cmd.Images.Streamer;
using Braretro.Cmd.Mount;
using Braretro.Cmd.Output;
using Braretro.Cmd.Properties;
using Braretro.Cmd.Repository;
using Braretro.Cmd.Rpc;
using Braretro.Cmd.BraretroScript;
using Braretro.Cmd.WebStream;
using Braretro.Cmd.WindowsApi;
using PelvaZa.Config;
using Braretro.Common.Logging;
using Braretro.Common.Shared;
using Braretro.Common.Utility;
using PelvaZa;
using Braretro.Common.Authentication;

namespace Braretro.Cmd
{
    public class Launcher
    {
        private readonly ApplicationFactory _factory;
        private readonly Credential _creds;
        private readonly ImageDownloader _resolver;
		private readonly LineOutput _lineOutput;
		private readonly LocalRepositories _localRepositories;
		private readonly Paths _paths;
		/// <summary>
		/// Replaced on every Launch call with a mounter scoped to the container's sandbox path;
		/// LaunchLocalImage passes it into session preparation.
		/// </summary>
		private Mounter _mounter;
		private ContainerSession _containerSession;
		
        public ImageDownloader Resolver { get { return _resolver; } }

        #region Set up and init
        public Launcher(ApplicationFactory factory, Credential creds, ImageDownloader resolver, LineOutput lineOutput, LocalRepositories localRepositories, Paths paths, ContainerSession containerSession)
        {
            _factory = factory;
            _creds = creds;
            _resolver = resolver;

            _lineOutput = lineOutput;
            _localRepositories = localRepositories;
			_paths = paths;
			_containerSession = containerSession;
		}
		#endregion

		public Result Launch(ContainerMeta meta, bool enableDiagnostics, RunnableImageSet images, IDictionary<string, string> runtimeEnvironmentOverrides, bool redirectOutput, ShowWindow showWindow, string args, List<string> mergeFiles = null, int stopAfterRemoteDisconnect = -1, ContainerStateNotifier notifier = null, ExistingSessionPolicy existingSessionPolicy = ExistingSessionPolicy.Default)
		{
			_mounter = new Mounter(_resolver, _lineOutput, images.ImagesFlattened, _paths.GetContainerSandboxPath(meta.Id));
			// Filtering happens only when mounts are configured. The filtered list is written back
			// onto meta, so the caller's object keeps the reduced set.
			if (meta.MountConfig.Mounts.Count > 0)
			{
				meta.MountConfig.Mounts = _mounter.FilterInvalidMounts(meta.MountConfig, images.Xvm.Source.Tag);
			}

			// The tuple holds the failing image, the requirement and its result. Only the first
			// failed requirement is acted on.
			var firstFailedRequirement = Requirement.GetFirstFailedRequirementOrNull(images);
			if (firstFailedRequirement != null)
			{
				var failedImage = firstFailedRequirement.Item1;
				var requirement = firstFailedRequirement.Item2;
				var result = firstFailedRequirement.Item3;

				// An elevation requirement does not fail the launch; the process restarts as
				// administrator and that restart's result is returned. Any other failed
				// requirement becomes a failure result.
				if (Requirement.ShouldRunAsAdmin(requirement))
				{
					LogManager.Current.Trace(LogManager.TraceLevel.Info, "Image {0} requires to be run with administrator privileges.", failedImage);
					return Util.RestartAsAdmin(null, Util.WaitAfter.WaitAfterExit);
				}
				return result.ToResult();
			}
			return _StartImageBasedContainer(meta, enableDiagnostics, images, runtimeEnvironmentOverrides, redirectOutput, showWindow, args, mergeFiles, stopAfterRemoteDisconnect, notifier, existingSessionPolicy);
		}

		private Result _StartImageBasedContainer(ContainerMeta meta, bool enableDiagnostics, RunnableImageSet images, IDictionary<string, string> runtimeEnvironmentOverrides, bool redirectOutput, ShowWindow showWindow, string args, List<string> mergeFiles, int stopAfterRemoteDisconnect, ContainerStateNotifier notifier, ExistingSessionPolicy existingSessionPolicy)
		{
			var envVars = _GetFinalRuntimeEnvironmentOverrides(meta, runtimeEnvironmentOverrides);
			// The sequence is lazy, so each image's configuration is read when the sequence is
			// enumerated further down, and again on every further enumeration.
			var disableVmSettings = _GetDisabledSettings(images);
			meta.SkinColor = images.SkinColor;
			// A streaming image takes the streaming path; otherwise the downloaded images are
			// packed into an .svm set and run locally.
			if (images.StreamingImage != null)
            {
				return _StreamImage(meta, enableDiagnostics, images, envVars, disableVmSettings, args, stopAfterRemoteDisconnect, notifier);
            }
			var svmSet = RunnableSvmSet.Create(images);
			return LaunchLocalImage(meta, svmSet, enableDiagnostics, envVars, disableVmSettings, args, redirectOutput, showWindow, mergeFiles, stopAfterRemoteDisconnect, notifier, existingSessionPolicy);
		}

		private IEnumerable<VmSettings> _GetDisabledSettings(RunnableImageSet images)
		{
			foreach (Images.DownloadedImages image in images.ImagesFlattened)
			{
				Configuration c = ConfigurationLoader.Get(image.Path);
				foreach (PelvaZa.Config.Config.DisabledVmSettings.DisabledVmSetting setting in c.DisabledVmSettings.List)
				{
					// Names are parsed case-insensitively. Unknown names are logged and skipped,
					// so an unrecognized disabled setting never stops a launch.
					if (Enum.TryParse(setting.Name, true, out VmSettings vmSetting))
					{
						yield return vmSetting;
					}
					else
					{
						LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Unknown vm setting in disabled list for {0}: {1}", image.NameAndNamespace, setting.Name);
					}
				}
			}
		}

		private Result _StreamImage(ContainerMeta meta, bool enableDiagnostics, RunnableImageSet images, IDictionary<string, string> envVariablesOverrides, IEnumerable<VmSettings> disableVmSettings, string args, int stopAfterRemoteDisconnect, ContainerStateNotifier notifier)
		{
			var imageToStream = images.StreamingImage;
			var flattenedImages = images.ImagesFlattened;
			var requestedRevision = images.StreamModel.ToString();
			// The streamer's set is built from the Xvm image path plus all flattened images.
			var svmSet = RunnableSvmSet.Create(images.Xvm.Path, null, flattenedImages.ToList(), null);
			var streamPaths = new StreamRepoPaths(Paths.Current.ImagesDir);
			// The cache is keyed by the streamed image's hash and by a revision derived from the
			// hub URI and the requested stream model.
			var cache = new StreamRepoCache(streamPaths, imageToStream.Hash, StreamPaths.FromModel(_factory.GetHubApi().Uri.AbsoluteUri, requestedRevision).Revision);
			var imageStreamer = new Streamer(svmSet, meta, requestedRevision, _creds, enableDiagnostics, _paths, cache, envVariablesOverrides, disableVmSettings, args, _lineOutput, stopAfterRemoteDisconnect, notifier, _containerSession);
			// Once the streamer reports a finished download, the file is imported into the local
			// repositories and the stream cache is cleared, so later launches can use the local
			// copy.
			imageStreamer.ImageDownloaded += delegate(string fileName)
			{
				StreamedImagesImport.ImportImage(_localRepositories, _factory.GetHubApi(), _creds, _lineOutput, fileName, imageToStream, imageToStream.Hash);
				cache.Clear();
			};
			return imageStreamer.Stream();
		}

		private Dictionary<string, string> _GetFinalRuntimeEnvironmentOverrides(ContainerMeta meta, IDictionary<string, string> runtimeEnvironmentOverrides)
		{
			// Copies the caller's overrides into a case-insensitive dictionary, so the caller's
			// dictionary is not changed; null gives an empty one. Keys that differ only in case
			// make this constructor throw.
			var envVars = runtimeEnvironmentOverrides != null ? new Dictionary<string, string>(runtimeEnvironmentOverrides, StringComparer.OrdinalIgnoreCase) : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			// Always overwrites any PROMPT override. In cmd prompt codes, $C and $F are
			// parentheses, $S a space, $P the current path and $G '>'. If PrintId yields "abc",
			// the prompt reads "(abc) C:\dir>".
			envVars["PROMPT"] = "$C" + $"{meta.PrintId(true)}" + "$F$S$P$G";
			return envVars;
		}

        public Result LaunchLocalImage(ContainerMeta meta, RunnableSvmSet svmSet, bool enableDiagnostics, IDictionary<string, string> runtimeEnvironmentOverrides, IEnumerable<VmSettings> disabledVmSettings, string args, bool redirectOutput = false, ShowWindow showWindow = ShowWindow.Default, List<string> mergeFiles = null, int stopAfterRemoteDisconnect = -1, ContainerStateNotifier notifier = null, ExistingSessionPolicy existingSessionPolicy = ExistingSessionPolicy.Default)
        {
			var scope = Tracer.Current.StartTrace("Launcher.LaunchLocalImage Init", "Initializing VM session arguments");
			var startup = AppSessionHelper.SelectStartupFile(meta, svmSet, args);
            // The session info takes the mounter set up by Launch, and the inverse of the DRM
            // logging setting.
            var sessionInfo = AppSessionHelper.PrepareSessionInfo(_paths, meta, svmSet, startup, _creds, _mounter, enableDiagnostics,false,!Settings.Current.EnableDrmLogging, disabledVmSettings);

            // Redirect flags are added only on request, so that _ConsumeOutput can drain the
            // process streams later. Without redirection, an empty line is written to the output
            // instead.
            if (redirectOutput)
            {
                sessionInfo.ProcessFlags = sessionInfo.ProcessFlags | ProcessFlags.RedirectStandardOutput | ProcessFlags.RedirectStandardError;
            }
            else
            {
                _lineOutput.OutputLine(string.Empty);
            }
			// Each phase ends its trace scope before the next one starts, so the init, session
			// creation, session start and launch timings are recorded separately.
			scope.End();
			try
            {
                scope = Tracer.Current.StartTrace("Launcher.LaunchLocalImage CreateSession", "Creating VM session");
                // In-use errors raised from here through the launch are caught at the end and
                // turned into a hand-off to the already running session.
                using (var manager = new VirtualAppManager(4096, meta.Id))
                using (var session = manager.CreateSession())
                {
					scope.End();
					scope = Tracer.Current.StartTrace("Launcher.LaunchLocalImage Session.Init", "Starting VM session");
					session.Init(sessionInfo, 0);
                    scope.End();

				    // Only the Max option installs the handler. It maximizes each started process
				    // except one named BOOTSTRAP, compared case-insensitively via ToUpper.
				    if (showWindow == ShowWindow.Max)
				    {
					    var swHelper = new ShowWindowHelper(ShowWindowHelper.SW_MAX);
					    session.ProcessStarted += (sender, uPid, uPseudoPid, sProcessName, sStartupFilePath) =>
							{
								if (sProcessName.ToUpper() != "BOOTSTRAP")
								{
									swHelper.TryShow(uPid);
								}
							};
				    }
					
					// The monitor config exists only when a start web service root is configured;
					// otherwise the monitor receives null.
					RuntimeMonitorConfig emit = null;
					if (_paths.Settings.ServiceTopology.StartWebServiceRoot != null)
					{
						emit = new RuntimeMonitorConfig(
							meta,
							_paths.Settings.ServiceTopology.Domain,
							_paths.Settings.ServiceTopology.StartWebServiceRoot,
							meta.Id);
					}

				    using (var monitor = new RuntimeMonitor(emit, session, _creds))
				    {
					    // The monitor runs only with DRM logging enabled, but it is stopped and
					    // checked for errors after exit either way.
					    if (Settings.Current.EnableDrmLogging)
						    monitor.Start();
						var workingDir = AppSessionHelper.SelectWorkingDir(meta);

					    LogManager.Current.Trace(LogManager.TraceLevel.Verbose, "Launching application");
					    scope = Tracer.Current.StartTrace("Launcher.LaunchLocalImage.Launch", "Launching application");

						// These objects are disposed in reverse order, so WebStreamManager and the
						// process go first and CmdServer last. CmdServer is keyed by the container
						// id that CmdClient uses in _GetExistingSession and BringSessionToFront.
						using (new CmdServer(meta.Id, session.Id, manager, _containerSession))
                        using (new StopAfterRemoteDisconnect(session.Id, manager, stopAfterRemoteDisconnect))
						using (var process = meta.StartupService != null ?
							session.Launch(meta.StartupService, runtimeEnvironmentOverrides) :
							session.Launch(
								startup.Command, startup.Verb, startup.Parameters, workingDir,
								meta.StartupTrigger, runtimeEnvironmentOverrides))
						using (new WebStreamManager(meta, _creds, _lineOutput))
						{
							LogManager.Current.Trace(LogManager.TraceLevel.Verbose, "Application launched");
							scope.End();

							// Traces are sent only when credentials exist. The container launch id
							// becomes the trace id only if it parses as a Guid.
							if (_creds != null)
							{
								if (Guid.TryParse(_containerSession.LaunchId, out Guid launchId))
								{
									Tracer.Current.HeadScope.Trace.TraceId = launchId;
								}
								Tracer.Current.SendTracesAsync(_paths.Settings.ServiceTopology.Domain, _creds.Username, _creds.Ticket);
							}
							else
							{
								LogManager.Current.Trace(LogManager.TraceLevel.Info, "Not sending traces to server due to missing credentials");
							}
							if (notifier != null)
							{
								notifier.NotifyRunning(); //notify that the application have launched.
							}
							// Both redirected streams are drained on background tasks before
							// waiting. A redirected pipe that nobody reads can fill up and block
							// the child process.
							if (redirectOutput)
							{
								_ConsumeOutput(process, process.StandardOutput);
								_ConsumeOutput(process, process.StandardError);
							}
							process.WaitForExit();
							LogManager.Current.Trace(LogManager.TraceLevel.Verbose, "Application exited: {0}", process.ExitCode);

                            // Allow for drmLogger to update before we unmount and kill session
                            monitor.Stop(30 * 1000); // Timeout after 30 seconds

						    // A DRM error from the monitor takes precedence over the application's
						    // exit code.
						    if (monitor.LastError != null)
						    {
							    return Result.FailedDrm(monitor.LastError);
						    }

                            var result = Result.Success();
                            // Reading ExitCode can throw. In that case the result stays a success
                            // with AppExitCode null.
                            try
                            {
                                result.AppExitCode = process.ExitCode;
                            }
                            catch (Exception ex)
                            {
                                LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Exception getting process ExitCode: {0}", ex.Message);
                                result.AppExitCode = null;
                            }
                            return result;
						}
					}
                }
            }
            catch (ManagerInUseException)
            {
                // Both in-use cases hand off to the running instance of this container instead of
                // failing.
                return _LaunchInSandboxIf(meta, startup, mergeFiles, notifier, _lineOutput, existingSessionPolicy, _containerSession);
            }
			catch (SandboxInUseException)
			{
				return _LaunchInSandboxIf(meta, startup, mergeFiles, notifier, _lineOutput, existingSessionPolicy, _containerSession);
			}
			catch (UnauthorizedAccessException)
            {
                return Result.Failed(Resources.Start_Command_FailedUnauthorizedException);
			}
        }
		
		/// <summary>
		/// Collects details of the instance already running for this container over its command
		/// server. On any failure, or when it is not running, the fields stay at their defaults.
		/// </summary>
		private static ExistingSession _GetExistingSession(ContainerMeta meta)
		{
			var exSession = new ExistingSession();
			try
			{
				var cmdClient = new CmdClient(meta.Id);
				// The Windows session id is set whenever the server is running, even if no
				// container session details come back.
				if (cmdClient.IsRunning())
				{
					var winSessionId = cmdClient.GetWinSessionId();
					exSession.ExistingWinSessionId = winSessionId;
					var containerSession = cmdClient.GetContainerSession();
					if (containerSession != null)
					{
						exSession.ExistingAppId = containerSession.AppId;
						exSession.ExistingConfigHash = containerSession.ConfigHash;
						exSession.ExistingContainerSessionId = containerSession.Id;
					}
				}
				else
				{
					LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Existing session with same sandbox is not running.");
				}
			}
			catch (Exception ex)
			{
				LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Exception querying existing session status {0}", ex.Message);
				//ignore exceptions if pipe to sandbox cmd client does not exist;
				//that means user in sandboxed session can not have performed actions.
				//return default, with null values.
			}
			return exSession;
		}
		
		/// <summary>
		/// Bring all windows of container to the front, over all other windows
		/// </summary>
		/// <param name="meta"></param>
		/// <returns></returns>
		public static bool BringSessionToFront(ContainerMeta meta)
		{
			try
			{
				var cmdClient = new CmdClient(meta.Id);
				if (cmdClient.IsRunning())
				{
					// Returns what the RPC send reports. If the server is not running or any
					// exception occurs, the method returns false.
					return cmdClient.SendSimpleCommand(RpcMessage.BringWindowsToFront);
				}
				else
				{
					LogManager.Current.Trace(LogManager.TraceLevel.Warning, "BringSessionToFront with same sandbox is not running.");
				}
			}
			catch (Exception ex)
			{
				LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Exception with BringSessionToFront {0}", ex.Message);
			}
			return false;
		}

		/// <summary>
		/// Handles a launch that found the container already running, according to the
		/// existing-session policy. Every path here reports an exit code of 0, and any exception
		/// becomes a single launch-in-sandbox failure.
		/// </summary>
		private static Result _LaunchInSandboxIf(ContainerMeta meta, Startup startup, List<string> mergeFiles, ContainerStateNotifier notifier, LineOutput lineOutput, ExistingSessionPolicy existingSessionPolicy, ContainerSession containerSession)
		{
			try
			{
				var exitCode = 0;
				uint? remoteProcessId = null;

				var sandboxPath = Paths.Current.GetContainerSandboxPath(meta.Id);
				var workingDir = AppSessionHelper.SelectWorkingDir(meta);
				var mergeFilesArray = mergeFiles == null ? null : mergeFiles.ToArray();
				var exSession = _GetExistingSession(meta);
				// The existing-session event is written before the policy is checked, so even
				// DoNothing reports it.
				lineOutput.OutputLine(new RpcOutput(Resources.Start_Command_LaunchedInSandbox) { Event = "existing-session" });

				LogManager.Current.Trace(LogManager.TraceLevel.Verbose, "Existing session with policy: {0}", existingSessionPolicy);
				if (existingSessionPolicy == ExistingSessionPolicy.DoNothing)
				{
					return new Result
					{
						ExistingSession = exSession,
						ExitCode = exitCode
					};
				}

				// Default resolves by comparing app id, config hash and container session id with
				// ordinal string equality. If all three match, the policy becomes BringToFront;
				// any difference gives LaunchInSession. When the existing session could not be
				// queried, its null fields differ from any non-null value here, which gives
				// LaunchInSession.
				if (existingSessionPolicy == ExistingSessionPolicy.Default) 
				{
					if (!string.Equals(exSession.ExistingAppId, containerSession.AppId)
						|| !string.Equals(exSession.ExistingConfigHash, containerSession.ConfigHash)
						|| !string.Equals(exSession.ExistingContainerSessionId, containerSession.Id))
					{
						LogManager.Current.Trace(LogManager.TraceLevel.Verbose, "Existing session with different args, switching to LaunchInSession");
						existingSessionPolicy = ExistingSessionPolicy.LaunchInSession;
					}
					else
					{
						LogManager.Current.Trace(LogManager.TraceLevel.Verbose, "Existing session with same args, switching to BringToFront");
						existingSessionPolicy = ExistingSessionPolicy.BringToFront;
					}
				}
				if (existingSessionPolicy == ExistingSessionPolicy.LaunchInSession)
				{
					// The command runs inside the existing sandbox, and the returned process id is
					// kept so that its exit can be awaited below.
					remoteProcessId = Utils.LaunchInSandbox(sandboxPath, startup.Verb, startup.Command, startup.Parameters, workingDir, mergeFilesArray);
					if (notifier != null)
					{
						notifier.NotifyRunning(); //notify that the application have launched.
					}
					exSession.NewProcessId = (int?)remoteProcessId;
				}
				else if (existingSessionPolicy == ExistingSessionPolicy.BringToFront)
				{
					BringSessionToFront(meta);
				}
				else
				{
					LogManager.Current.Trace(LogManager.TraceLevel.Error, "Unhandled ExistingSessionPolicy: {0}", existingSessionPolicy);
				}

				// Runs for every policy except DoNothing, including the unhandled case. Its result
				// (whether the Windows session was switched) is not used here.
				_ConnectToExistingTsSessionIf(exSession, lineOutput);
				
				// The method waits only when a new process was started. If the process cannot be
				// found, for example because it has already exited, the error is logged and the
				// result is still returned.
				if (remoteProcessId != null)
				{
					try
					{
						var process = Process.GetProcessById((int)remoteProcessId);
						if (process != null)
						{
							process.WaitForExit();
						}
					}
					catch (Exception e)
					{
						LogManager.Current.Trace(LogManager.TraceLevel.Verbose, "Exception waiting for existing session process to exit: {0}", e.Message);
					}
				}
				return new Result
				{
					ExistingSession = exSession,
					ExitCode = exitCode
				};
			}
			catch (Exception e)
			{
				// Timeouts are not logged, but they return the same failure result as any other
				// exception.
				if (!(e is TimeoutException))
				{
					LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Failed to launch in sandbox: {0}", e);
				}
				return Result.Failed(Resources.Start_Command_LaunchInSandboxFailed);
			}
		}
		
		/// <summary>
		/// Switches to the Windows session that hosts the existing instance, but only when it
		/// differs from this process's session. Returns true only after a successful connect.
		/// </summary>
		private static bool _ConnectToExistingTsSessionIf(ExistingSession exSession, LineOutput lineOutput)
		{
			if (exSession.ExistingWinSessionId != null)
			{
				int selfWinSessionId;
				// The Process object is disposed right after its SessionId is read.
				using (var currentProcess = Process.GetCurrentProcess())
				{
					selfWinSessionId = currentProcess.SessionId;
				}
				if (exSession.ExistingWinSessionId.Value != selfWinSessionId)
				{
					LogManager.Current.Trace(LogManager.TraceLevel.Verbose, "Attempting to connect to session ID {0} from {1}", exSession.ExistingWinSessionId.Value, selfWinSessionId);
					// A return of zero means the connect failed. The last Win32 error is then
					// logged, and an error event is written instead of the connected event.
					var ret = Wtsapi32.WTSConnectSession(exSession.ExistingWinSessionId.Value, Wtsapi32.WTS_CURRENT_SESSION, string.Empty, true);
					if (ret == 0)
					{
						var error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
						LogManager.Current.Trace(LogManager.TraceLevel.Verbose, "Connect failed with error {0}", error);
						lineOutput.OutputLine(new RpcOutput(Resources.ExistingInDiffWinSession, exSession.ExistingWinSessionId) { Event = "existing-session-connect-error" });
					}
					else
					{
						lineOutput.OutputLine(new RpcOutput(Resources.ExistingInDiffWinSessionConnected, exSession.ExistingWinSessionId, selfWinSessionId) { Event = "existing-session-connected" });
						return true; // session was switched, should exit current windows session.
					}
				}
			}
			return false;
		}
		
		private void _ConsumeOutput(VirtualProcess virtualProcess, StreamReader reader)
        {
            // Each call starts one background task that reads and discards lines until ReadLine
            // returns null at end of stream. This keeps the redirected pipe drained while the
            // caller waits for the process to exit.
            Task.Factory.StartNew(() =>
            {
                var str = reader.ReadLine();
                while (str != null)
                {
                    str = reader.ReadLine();
                }
            });
        }
	}
}
