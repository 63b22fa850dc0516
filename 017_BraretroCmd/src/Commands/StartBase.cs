/*
 * Implements the shared flow for commands that start a container. The constructor registers
 * command-line options, and their callbacks fill `_appConfig` and private fields.
 * `OverrideAfterHandlingArgumentsBeforeRun` then checks option combinations. `RunWithOutput`
 * handles elevation, credentials, proxy and T: drive setup before passing control to the
 * subclass's `RunAction`. Subclasses typically merge a stored config through `ApplyConfig`, build
 * a `ContainerMeta` and call `StartContainer`. `StartContainer` writes persisted flags, downloads
 * and pins images, forks or saves the container, applies per-run flags, and then launches,
 * detaches or only creates it. After the container exits it pushes sandbox state to the hub.
 * `StartContainer` relies on the `_daemon` that `RunWithOutput` creates, so it must run after
 * `RunWithOutput` has passed its T: drive checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using Mono.Options;
using Braretro.Common.Authentication;
using PelvaZa.Config;
using Braretro.Common.Logging;
using Braretro.Common.Shared;
using Braretro.Cmd.Commands.Mappings;
using Braretro.Cmd.Hub;
using Braretro.Cmd.Containers;
using Braretro.Cmd.Subscriptions;
using Braretro.Cmd.Repository;
using Braretro.Cmd.Rpc;
using Braretro.Cmd.Images;
using Braretro.Cmd.Images.Base;
using Braretro.Cmd.Images.Resolver;
using Braretro.Cmd.Images.Xvm;
using Braretro.Cmd.Install;
using Braretro.Cmd.Output;
using Braretro.Cmd.Mount;
using Braretro.Cmd.Isolation;
using Braretro.Cmd.Security;
using Braretro.Cmd.Ksync;
using Braretro.Cmd.Linq;
using Braretro.Cmd.Tnlr;
using Braretro.Sync;
using Braretro.Sync.Status;
using PelvaZa;
using Braretro.Common.Utility;
using TraceLevel = Braretro.Common.Logging.LogManager.TraceLevel;

namespace Braretro.Cmd.Commands
{
    /// <summary>
    /// Option callbacks only record values; parse failures are stored in fields and reported later,
    /// at the first point that can return a `Result`.
    /// </summary>
    public abstract class StartBase : OutputCommand
    {
        /// <summary>
        /// Accumulates option values. Merged with a stored config by `ApplyConfig`, read throughout
        /// `RunWithOutput` and `StartContainer`, and hashed into the RPC session's `ConfigHash`.
        /// </summary>
        protected AppConfig _appConfig;
        private bool _attachConsole;
        /// <summary>
        /// When set, `StartContainer` respawns the command as a child process and returns instead
        /// of launching in this process.
        /// </summary>
        private bool _detach;
        /// <summary>
        /// Null unless `--network` is given or `ApplyConfig` sees `IsolateNetwork`, which generates
        /// a fresh GUID name.
        /// </summary>
        private string _networkName = null;

        /// <summary>
        /// These two only force streaming on; left false, they never change the streaming settings
        /// already stored on the container.
        /// </summary>
        private bool _logWebStreamingForceEnabled;
        private bool _screenshotWebStreamingForceEnabled;

        /// <summary>
        /// The `set-` variants of the startup file and verb also mark the value to be written by
        /// `ApplyPersistedFlags`; the plain variants only feed `ApplyTransientFlags`.
        /// </summary>
        private bool _setStartupFile;
        private bool _setStartupVerb;

        private string _startupVerb;
        private string _startupService;

        protected bool _runAsAdmin;
        /// <summary>
        /// Holds the enum's default value unless `--disable-wait-after-admin` sets
        /// `WaitAfterError`; passed to `Util.RestartAsAdmin` for the elevated window.
        /// </summary>
        private Util.WaitAfter _inAdminWindowWaitBehavior;
        protected string _workingDir;
        private string _trigger;
        /// <summary>
        /// Set when `--enable-sync` is given to the "try" command, so `RunWithOutput` can print
        /// that the flag was ignored.
        /// </summary>
        private bool _syncEnabledOverridenToFalse;
        private List<string> _environmentVariables = new List<string>();
        private string _envFilePath;
        private string _routeFilePath;
        /// <summary>
        /// Filled by `--enable`/`--disable` through a case-insensitive `Enum.Parse`; both lists are
        /// written to the container together in `ApplyTransientFlags`.
        /// </summary>
        private List<VmSettings> _enabledVmSettings = new List<VmSettings>();
        private List<VmSettings> _disabledVmSettings = new List<VmSettings>();
        private List<string> _links = new List<string>();
        private List<string> _hosts = new List<string>();

        /// <summary>
        /// Starts from the constructor argument. `--pull`, `--no-pull` and `--offline` overwrite it
        /// in argument order. `ApplyConfig` overwrites it again from `CheckForUpdatesBehavior`
        /// unless offline.
        /// </summary>
        protected ImageFetchRule _fetchRule;
        protected bool _enableStreaming;
        private List<string> _allowedDomains = new List<string>();
        private List<string> _deniedDomains = new List<string>();
        private List<string> _allowedGroups = new List<string>();
        private List<string> _deniedGroups = new List<string>();

        private List<string> _additionalMergeFiles = new List<string>();

        private string _subscription;
        private string _deviceKeyId;

        protected ProxySettings _proxySettings;
        private bool _showEulaForNonInteractive;
        /// <summary>
        /// Negative means "do not stop"; `--stop-on-rdp-disconnect` sets 10 and the explicit option
        /// sets any non-negative value. Passed unchanged to the launcher.
        /// </summary>
        private int _stopAfterRemoteDisconnect = -1;
        /// <summary>
        /// Parse failures are kept as `Return` values because option callbacks cannot return
        /// errors. This one is reported in `OverrideAfterHandlingArgumentsBeforeRun`; the mount and
        /// using failures are reported at the top of `StartContainer`.
        /// </summary>
        private Return _stopAfterRemoteDisconnectFailure = null;
        private string _overrideUserDisplayName;
        private Return _mountParseFailure = null;
        private Return _usingParseFailure = null;

        private string _apiKey;

        /// <summary>
        /// Created in `RunWithOutput`; `StartContainer` later calls `WaitForBraretroDrive` and
        /// `ShutdownIf` on it.
        /// </summary>
        private ServiceClient _daemon; // Used to start TDrive

        /// <summary>
        /// Builds the option table; only the constructor's `command` name changes behaviour here,
        /// for "try". Every option writes into fields or `_appConfig`, and nothing is acted on
        /// until `RunWithOutput`.
        /// </summary>
        protected StartBase(string command, string shortDescription, string longDescription,
            ImageFetchRule fetchRule, string additionalArgumentsHelp = "")
            : base(true)
        {
            _fetchRule = fetchRule;
            _appConfig = new AppConfig();
            // Routes and Mounts start as empty lists so the repeatable options and `ApplyConfig`
            // can append without null checks.
            _appConfig.Routes = new List<Hub.NetworkRoute>();
            _appConfig.Mounts = new List<MountPoint>();
            // "try" runs are not persisted, so the `finally` block in `StartContainer` deletes the
            // sandbox after the run. `ApplyConfig` may still change this value.
            _appConfig.PersistSession = (command == "try" ? false : true);
            this.IsCommand(command, shortDescription, longDescription);
            this.AllowsAnyAdditionalArguments(additionalArgumentsHelp);

            // Only stored here; `RunWithOutput` exchanges it for a credential, which a device key
            // or subscription login can later replace.
            HasOption("api-key=", Properties.Resources.Login_Command_ApiKey, k =>
            {
                _apiKey = k;
            });

            // The four AD options are repeatable and collect raw names. `ApplyPersistedFlags`
            // turns them into the container's domain and group permissions.
            HasOption("ad-domain-allow=", Properties.Resources.Run_Command_ADDomainAllow, v =>
            {
                _allowedDomains.Add(v);
            });

            HasOption("ad-domain-deny=", Properties.Resources.Run_Command_ADDomainDeny, v =>
            {
                _deniedDomains.Add(v);
            });

            HasOption("ad-group-allow=", Properties.Resources.Run_Command_ADGroupAllow, v =>
            {
                _allowedGroups.Add(v);
            });

            HasOption("ad-group-deny=", Properties.Resources.Run_Command_ADGroupDeny, v =>
            {
                _deniedGroups.Add(v);
            });

            HasOption("admin", Properties.Resources.Run_Command_RunAsAdmin, v =>
            {
                _runAsAdmin = true;
            });

            HasOption("a|attach", Properties.Resources.Start_Command_Help_Attach, v =>
            {
                _attachConsole = true;
            });

            HasOption("app=", Properties.Resources.Run_Command_App, v =>
            {
                _appConfig.AppId = v;
            }, hidden: true);
            
            HasOption("d|detach", Braretro.Cmd.Properties.Resources.Command_Detach, v =>
            {
                _detach = true;
            });

            HasOption("diagnostic", Properties.Resources.Command_EnableDiagnosticsHelp, v =>
            {
                _appConfig.EnableDiagnostics = true;
            });

            HasOption("disable=", Properties.Resources.Start_Command_DisableSettingHelp, v =>
            {
                // `Enum.Parse` ignores case but throws on a name that is not a `VmSettings`
                // member, so a bad value fails during option parsing.
                _disabledVmSettings.Add((VmSettings) Enum.Parse(typeof(VmSettings), v, ignoreCase: true));
            });

            HasOption("e|env=", Properties.Resources.Start_Command_EnvHelp, v =>
            {
                _environmentVariables.Add(v);
            });

            HasOption("enable=", Properties.Resources.Start_Command_EnableSettingHelp, v =>
            {
                _enabledVmSettings.Add((VmSettings) Enum.Parse(typeof(VmSettings), v, ignoreCase: true));
            });

            HasOption("enable-log-stream", Properties.Resources.Start_Command_EnableLogsWebStreaming, ignored =>
            {
                _logWebStreamingForceEnabled = true;
            }, hidden: true);

            HasOption("enable-screencast", Properties.Resources.Start_Command_EnableScreenshotsWebStreaming, ignored =>
            {
                _screenshotWebStreamingForceEnabled = true;
            }, hidden: true);

            HasOption("enable-remote-commands", "Enables remote commands and state reporting using socket", ignored =>
            {
                _appConfig.EnableRemoteCommands = true;
            }, hidden: true);

            // For "try" the flag is turned into an explicit `Sync = false` plus a notice, because
            // a try session is not persisted; other commands simply turn sync on.
            HasOption("enable-sync", Properties.Resources.Start_Command_EnableSync, ignored =>
            {
                if (command == "try")
                {
                    _syncEnabledOverridenToFalse = true;
                    _appConfig.Sync = false;
                }
                else
                {
                    _appConfig.Sync = true;
                }
            });

            HasOption("env-file=", Properties.Resources.Start_Command_EnvFile, v =>
            {
                _envFilePath = v;
            });

            HasOption("route-file=", Properties.Resources.Start_Command_RouteFile, v =>
            {
                _routeFilePath = v;
            });

            HasOption("hosts=", Properties.Resources.Start_Command_Hosts, v =>
            {
                _hosts.Add(v);
            });

            HasOption("i|isolate=", Properties.Resources.Isolation_ParamHelp, v =>
            {
                _appConfig.Isolation = v;
            });
            HasOption("link=", Properties.Resources.Start_Command_Link, v =>
            {
                _links.Add(v);
            });

            HasOption("merge-file=", "specifies a file that will be forced merge iso in the container. used for shellex for installed containers. This setting is not saved in the container.", v =>
            {
                _additionalMergeFiles.Add(v);
            },
            hidden: true);

            // A successful parse is added to the mounts at once. A failure is remembered, and a
            // later failing `--mount` overwrites an earlier one, so only the last error is shown.
            HasOption("mount=", Properties.Resources.Run_Command_MountHelp, mount =>
            {
                var result = Mount.MountPoint.Parse(mount);

                if (result.IsSuccess) 
                {
                    _appConfig.Mounts.Add(result.Value);
                    return;
                }
                _mountParseFailure = result.AsFailed();
            });

            // Same parsing as `--mount`, but a failed parse is dropped silently instead of being
            // recorded.
            HasOption("mount-if=", "Deprecated, mount a host folder into the container but does not fail on errors. This setting is not saved in the container. Format: [other-container:]SourceFolder[=TargetFolder]", mount =>
            {
                var result = Mount.MountPoint.Parse(mount);

                if (result.IsSuccess)
                {
                    _appConfig.Mounts.Add(result.Value);
                }
            },
            hidden: true);

            HasOption("network=", Properties.Resources.Start_Command_NetworkAdd, v =>
            {
                _networkName = v;
            });
            HasOption("stream", Properties.Resources.Run_Command_Stream, v =>
            {
                _enableStreaming = true;
            });
            HasOption("pull", Properties.Resources.Run_Command_Pull, ignored =>
            {
                _fetchRule = ImageFetchRule.OnlineFirst;
            });
            HasOption("no-pull", Properties.Resources.Run_Command_NoPull, ignored =>
            {
                _fetchRule = ImageFetchRule.LocalFirst;
            });
            // Delegates to `_SetOfflineMode`, which touches global settings as well as this
            // command's fields.
            HasOption("offline", Properties.Resources.Run_Command_Offline, ignored => _SetOfflineMode(), hidden:true);
            // Route options keep the order in which they are given. `ApplyTransientFlags` later
            // splits them into allow and deny lists by `Type`.
            HasOption("route-add=", Properties.Resources.Start_Command_RouteAdd, v =>
            {
                _appConfig.Routes.Add(new NetworkRoute(v, NetworkRoute.Types.Allow));
            });
            HasOption("route-block=", Properties.Resources.Start_Command_RouteBlock, v =>
            {
                _appConfig.Routes.Add(new NetworkRoute(v, NetworkRoute.Types.Deny));
            });

            HasOption("show-window=", Properties.Resources.Command_ShowWindow, v =>
            {
                _appConfig.ShowWindow = v;
            });

            HasOption("set-startup-file=", Properties.Resources.Run_Command_SetStartupFileHelp, v =>
            {
                _setStartupFile = true;
                // `PathReplacer` rewrites the path before storage. Both startup-file options
                // therefore store the same form, and `RunWithOutput` checks that form for a `T:\`
                // root.
                _appConfig.StartupFile = PathReplacer.ReplacePath(v);
            });
            HasOption("startup-file=", Properties.Resources.Run_Command_StartupFileHelp, v =>
            {
                _appConfig.StartupFile = PathReplacer.ReplacePath(v);
            });
            HasOption("set-startup-verb=", Properties.Resources.Run_Command_SetStartupVerbHelp, v =>
            {
                _setStartupVerb = true;
                _startupVerb = v;
            });
            HasOption("startup-verb=", Properties.Resources.Run_Command_StartupVerbHelp, v =>
            {
                _startupVerb = v;
            });

            // The stored service name is written to the container only for this run, in
            // `ApplyTransientFlags`.
            HasOption("startup-service=", "The name of the service to start. This setting is not saved in the container.", v =>
            {
                _startupService = v;
            }, true);

            HasOption("trigger=", Properties.Resources.Run_Command_TriggerHelp, v =>
            {
                _trigger = v;
            });
            HasOption("use-dll-cache", "Enable or disable the assembly cache", ignored =>
            {
                _appConfig.EnableAssemblyCache = true;
            });
            // Each occurrence replaces the whole `Using` list instead of appending, so only the
            // last successful `--using` counts. Settings-level layers are added later in
            // `OverrideAfterHandlingArgumentsBeforeRun`.
            HasOption("using=", Properties.Resources.Run_Command_Using, arg =>
            {
                var result = ImageList.ParseImages(arg, true);
                if (result.IsSuccess)
                {
                    _appConfig.Using = result.Value.Select(img => img.ToString()).ToList();
                    return;
                }
                _usingParseFailure = result.AsFailed();
            });
            HasOption("vm=", Properties.Resources.Run_Command_XvmHelp, v =>
            {
                _appConfig.VM = v;
            });
            HasOption("w|working-dir=", Properties.Resources.Start_Command_WorkingDir, v =>
            {
                _workingDir = v;
            });
            HasOption("disable-wait-after-admin", "", v =>
            {
                _inAdminWindowWaitBehavior = Util.WaitAfter.WaitAfterError;
            }, hidden: true);
            HasOption("subscription=", Properties.Resources.Run_Command_SubscriptionHelp, v =>
            {
                _subscription = v;
            }, hidden: true);
            HasOption("device-key-id=", Properties.Resources.Run_Command_DeviceKey, v =>
            {
                _deviceKeyId = v;
            }, hidden: true);
            HasOption("proxy-server=", Properties.Resources.Run_Command_ProxyServer, v =>
            {
                _appConfig.ProxyServer = v;
            });
            HasOption("proxy-username=", Properties.Resources.Run_Command_ProxyUsername, v =>
            {
                _appConfig.ProxyUsername = v;
            });
            HasOption("proxy-password=", Properties.Resources.Run_Command_ProxyPassword, v =>
            {
                _appConfig.ProxyPassword = v;
            });
            // Targets are separated by semicolons, so "a;b" becomes ["a", "b"]. An empty value
            // leaves `ProxyTargets` unchanged. Targets without a server trigger the tnlr proxy
            // setup in `RunWithOutput`.
            HasOption("proxy-targets=", Properties.Resources.Run_Command_ProxyTargets, v =>
            {
                if (!string.IsNullOrEmpty(v))
                {
                    _appConfig.ProxyTargets = v.Split(';');
                }
            });
            HasOption("show-eula-for-rpc",
                "Shows eula for non-interactive consoles",
                v => { _showEulaForNonInteractive = true; },
                hidden: true
            );
            HasOption("stop-on-rdp-disconnect", "Stops the application on rdp disconnect",
                v =>
                {
                    _stopAfterRemoteDisconnect = 10;
                }, hidden: true
             );
            // `int.TryParse` writes 0 to the field on failure, so an invalid value leaves 0 there;
            // the recorded failure stops the command before that value is used. "-5" parses but
            // fails the `< 0` test.
            HasOption("stop-after-remote-disconnect=","Stops the application on rdp disconnect in seconds",
            v =>
            {
                 if (!int.TryParse(v, out _stopAfterRemoteDisconnect) || _stopAfterRemoteDisconnect < 0)
                 {
                    _stopAfterRemoteDisconnectFailure = Return.Failed("--stop-after-remote-disconnect must be a valid integer greather than or equal to 0");
                 }

            }, hidden: true
            );

            // Two aliases share one callback. `SpawnDetachedContainer` forwards this option under
            // its last alias, "user-display-name".
            HasOption("override-user-display-name=|user-display-name=", "Override user display name to the specified value. This setting is not saved in the container.",
                v => { _overrideUserDisplayName = v; },
                hidden: true
            );
            HasOption("hide-drive=", Properties.Resources.Start_Command_HideDrive,
            v => 
            {
                _appConfig.HideDrive = v;
            });
            // The callback does nothing; this option's only effect is the `DoubleDashHelp` entry
            // it contributes to the help listing.
            HasOption("  ", Properties.Resources.DoubleDashHelp, i => { }, hidden: false);
        }

        /// <summary>
        /// `_offline` also makes `StartContainer` skip the EULA check and makes `ApplyConfig`
        /// ignore `CheckForUpdatesBehavior`; the two global switches affect the whole process.
        /// </summary>
        private void _SetOfflineMode()
        {
            _fetchRule   = ImageFetchRule.LocalOnly;
            _offline = true;
            Settings.Current.EnableDrmLogging = false;
            Tracer.Offline = true;
        }

        /// <summary>
        /// Runs after option parsing and before `RunWithOutput`. Returning null lets the run
        /// continue, and any `ConsoleHelpError` stops it with a usage message.
        /// </summary>
        public override ManyConsole.ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
        {
            // The base class's checks come first; if it already rejected the arguments, none of
            // the checks below run.
            var response = base.OverrideAfterHandlingArgumentsBeforeRun(remainingArguments);
            if (response != null)
            {
                return response;
            }

            // Layers from settings are comma-separated and go after any `--using` layers. With
            // settings "a,b" and `--using c`, the list becomes [c, a, b].
            if (!string.IsNullOrEmpty(Settings.Current.Using))
            {
                string[] usingLayers = Settings.Current.Using.Split(',');

                if (_appConfig.Using == null)
                {
                    _appConfig.Using = usingLayers.ToList();
                }
                else
                {
                    _appConfig.Using.AddRange(usingLayers);
                }
            }

            // Detaching returns from this process at once, so it cannot also wait after an error
            // or exit.
            if (_detach && WaitAfterError)
            {
                return new ManyConsole.ConsoleHelpError(Properties.Resources.Start_Command_WaitAfterErrorCannotBeUsedWithDetach);
            }
            else if (_detach && WaitAfterExit)
            {
                return new ManyConsole.ConsoleHelpError(Properties.Resources.Start_Command_WaitAfterExitCannotBeUsedWithDetach);
            }
            else if (_stopAfterRemoteDisconnectFailure != null)
            {
                return new ManyConsole.ConsoleHelpError(_stopAfterRemoteDisconnectFailure.ErrorMsg);
            }

            return null;
        }

        /// <summary>
        /// Prepares the environment shared by every start-like command, in a fixed order. Elevation
        /// comes first, then credentials, then the proxy, which may need the credential, then the
        /// T: drive, which needs the credential. `RunAction` runs last.
        /// </summary>
        public override Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
        {
            // Relaunches the command with its original arguments in an elevated process and
            // returns that result; nothing else in this method runs in the unelevated process.
            if (_runAsAdmin && !Braretro.Common.Shared.Util.IsAdmin())
            {
                // The waits are turned off here because the elevated process handles its own wait
                // behaviour through `_inAdminWindowWaitBehavior`.
                WaitAfterExit = false;
                WaitAfterError = false;

                Result result = Util.RestartAsAdmin(base.OriginalArguments, _inAdminWindowWaitBehavior, true);

                return result;
            }

            // An API key credential is set first; a device key or subscription login below
            // replaces it on the factory.
            if (!string.IsNullOrEmpty(_apiKey))
            {
                var result = LoginUtils.GetCredentialForApiKey(Settings.Current.ServiceTopology, _apiKey);
                if (result.IsFailure)
                {
                    return result.ToResult();
                }
                factory.SetCredential(result.Value);
            }

            // `--device-key-id` wins over `--subscription` because of the `else if`; both end in
            // `DeviceKeys.LoginWithDeviceKeyId`.
            if (!string.IsNullOrEmpty(_deviceKeyId))
            {
                var deviceKeyId = DeviceKeyId.FromString(_deviceKeyId);
                if (deviceKeyId.IsFailure)
                {
                    return deviceKeyId.ToResult();
                }

                var result = DeviceKeys.LoginWithDeviceKeyId(deviceKeyId.Value);
                if (result.IsFailure)
                {
                    return result.ToResult();
                }
                factory.SetCredential(result);
            }
            else if (!string.IsNullOrEmpty(_subscription))
            {
                var subscriptionId = Subscriptions.SubscriptionId.Parse(_subscription);
                if (subscriptionId.IsFailure)
                {
                    return subscriptionId.ToResult();
                }

                // If the subscription cannot be loaded, the result is ignored and the run
                // continues with whatever credential the factory already has. Only a failed login
                // after a successful load stops the command.
                var scheduler = new Subscriptions.SubscriptionsStorage(new Subscriptions.TaskScheduler());

                var result = scheduler.LoadSubscription(subscriptionId);

                if (result.IsSuccess)
                {
                    var login = DeviceKeys.LoginWithDeviceKeyId(result.Value.DeviceKeyId);
                    if (login.IsFailure)
                    {
                        return login.ToResult();
                    }
                    factory.SetCredential(login);
                }
            }
            // May be null when no login is available. Later steps decide for themselves whether
            // that is fatal: the tnlr proxy and a required T: drive fail, and the T: drive start
            // is simply skipped.
            var cred = factory.GetCredential(false);

            if (_appConfig.ProxyServer == null && _appConfig.ProxyTargets != null && _appConfig.ProxyTargets.Length > 0)
            {
                LogManager.Current.Trace(TraceLevel.Info, "Enabling tnrl proxy server");
                var portalHost = Paths.Current.Settings.ServiceTopology.PortalRoot;
                if (portalHost != null)
                {
                    // parse the portal root with uri and only use the host to construct the proxy endpoint
                    _appConfig.ProxyServer = string.Format("tnlr://{0}/tnlr/", portalHost.Host);
                }
                else
                {
                    LogManager.Current.Trace(TraceLevel.Error, "Tnlr settings ignored due to null portal host");
                }
            }

            // Any one proxy field, including a username or password alone, sends all of them
            // through `ProxySettings.ParseFromArguments`, whose failure ends the command.
            if (_appConfig.ProxyServer != null || _appConfig.ProxyUsername != null || _appConfig.ProxyPassword != null)
            {
                Return<ProxySettings> result;
                // A tnlr server needs the user's name and ticket to start a local tunnel. The
                // proxy settings then point at the tunnel's local URI and login instead of the
                // configured ones.
                if (TnlrClient.IsTnlrUri(_appConfig.ProxyServer))
                {
                    if (cred != null)
                    {
                        var tnlr = new TnlrClient(_appConfig.ProxyServer, cred.Username, cred.Ticket);
                        tnlr.Start();
                        result = ProxySettings.ParseFromArguments(tnlr.LocalProxyUri, tnlr.ProxyLogin, tnlr.ProxyPassword, _appConfig.ProxyTargets);
                    }
                    else
                    {
                        result = Return.Failed(Properties.Resources.Run_Command_Error_UnauthenticatedTnlrUsage);
                    }
                }
                else
                {
                    result = ProxySettings.ParseFromArguments(_appConfig.ProxyServer, _appConfig.ProxyUsername, _appConfig.ProxyPassword, _appConfig.ProxyTargets);
                }

                if (result.IsFailure)
                {
                   return Result.Failed(result.ErrorMsg);
                }

                // Kept for `ApplyTransientFlags`, which copies it to the container metadata for
                // this run.
                _proxySettings = result.Value;
            }

            if (_syncEnabledOverridenToFalse)
            {
                lineOutput.OutputLine(Braretro.Cmd.Properties.Resources.Try_Command_EnableSyncIgnored);
            }

            // `StartContainer` uses this client later to wait for the drive and to shut the
            // service down.
            _daemon = new ServiceClient();
            var requireBraretroDrive = _appConfig.RequireBraretroDrive;
            // Stays 0 when the drive is disabled in settings or there is no credential. A required
            // drive then fails the check below, because only status 1 passes.
            uint tdriveStatus = 0;
            // A startup file rooted at `T:\` needs the drive, even when the config does not ask
            // for it.
            if (!string.IsNullOrEmpty(_appConfig.StartupFile) && Path.GetPathRoot(_appConfig.StartupFile) == @"T:\")
            {
                requireBraretroDrive = true;
            }
            // if tdrive is disabled, dont try to restart it
            if (Settings.Current.EnableBraretroDrive && cred != null)
            {
                // This starts the service if not already started
                // Blocks the user from using the container until the T: drive is initialized in the service
                tdriveStatus = _daemon.StartBraretroDrive(cred);
                LogManager.Current.Trace("Started tdrive engine: {0}", tdriveStatus);
            }
            if (requireBraretroDrive && tdriveStatus != 1)
            {
                return Result.Failed(Properties.Resources.BraretroDrive_Required);
            }

            // Session identity for RPC output. The hash is taken after the proxy server may have
            // been filled in above, so it reflects the effective config.
            RcpOutputInfo.ContainerSession.AppId = _appConfig.AppId;

            RcpOutputInfo.ContainerSession.ConfigHash = _appConfig.GetHash();

            // Subclasses resolve images and containers here and usually end by calling
            // `StartContainer`.
            return RunAction(factory, lineOutput);
        }

        /// <summary>
        /// Called only at the end of `RunWithOutput`, after credentials, proxy and T: drive setup
        /// have succeeded.
        /// </summary>
        protected abstract Result RunAction(ApplicationFactory factory, LineOutput lineOutput);

        /// <summary>
        /// Merges a stored config under the command line. For scalars, command-line values win and
        /// the config only fills nulls. Lists such as Mounts and Routes are concatenated. Boolean
        /// switches can only be turned on. Layers, ExistingSessionPolicy and RequireBraretroDrive are
        /// always overwritten by the config.
        /// </summary>
        protected void ApplyConfig(AppConfig config)
        {
            if (_appConfig.Using == null && config.Using != null)
            {
                _appConfig.Using = config.Using;
            }
            // The config's `Layers` replace the command's even when the config's value is null.
            _appConfig.Layers = config.Layers;
            if (config.Sync)
            {
                _appConfig.Sync = true;
            }
            // `Isolation` is filled from the config before `MergeUser` is applied, so the
            // `MergeUser` option is added to whichever value won.
            if (_appConfig.Isolation == null && config.Isolation != null)
            {
                _appConfig.Isolation = config.Isolation;
            }
            if (config.MergeUser)
            {
                // Parsed with a null level argument, where `ApplyPersistedFlags` passes
                // `IsolationLevel.Full`. If parsing fails, `Isolation` keeps its previous string
                // and `MergeUser` is not applied.
                var isolationSettingDecodedFromString = IsolationSettingParser.FromString(_appConfig.Isolation, null);
                if (isolationSettingDecodedFromString.IsSuccess)
                {
                    var mergedIsolationSetting = isolationSettingDecodedFromString.Value;
                    mergedIsolationSetting.IsolationOption = IsolationOption.MergeUser;
                    _appConfig.Isolation = mergedIsolationSetting.ToFriendlyString();
                }
            }
            // When both sides have mounts, the config's mounts are appended after those from the
            // command line.
            if (config.Mounts != null)
            {
                if (_appConfig.Mounts != null)
                {
                    _appConfig.Mounts.AddRange(config.Mounts);
                }
                else
                {
                    _appConfig.Mounts = config.Mounts;
                }
            }
            // Each start with `IsolateNetwork` and no `--network` gets a new random network name,
            // so the container is not joined to a network used earlier.
            if (_networkName == null && config.IsolateNetwork)
            {
                _networkName = Guid.NewGuid().ToString();
            }
            if (_appConfig.ProxyServer == null && config.ProxyServer != null)
            {
                _appConfig.ProxyServer = config.ProxyServer;
            }
            if (_appConfig.ProxyUsername == null && config.ProxyUsername != null)
            {
                _appConfig.ProxyUsername = config.ProxyUsername;
            }
            if (_appConfig.ProxyPassword == null && config.ProxyPassword != null)
            {
                _appConfig.ProxyPassword = config.ProxyPassword;
            }
            if (_appConfig.ProxyTargets == null && config.ProxyTargets != null)
            {
                _appConfig.ProxyTargets = config.ProxyTargets;
            }
            if (config.Routes != null)
            {
                if (_appConfig.Routes != null)
                {
                    _appConfig.Routes.AddRange(config.Routes);
                }
                else
                {
                    _appConfig.Routes = config.Routes;
                }
            }
            if (_appConfig.StartupFile == null && config.StartupFile != null)
            {
                _appConfig.StartupFile = config.StartupFile;
            }
            if (config.EnableRemoteCommands)
            {
                _appConfig.EnableRemoteCommands = true;
            }
            if (_appConfig.HideDrive == null && config.HideDrive != null)
            {
                _appConfig.HideDrive = config.HideDrive;
            }
            if (_appConfig.VM == null && config.VM != null)
            {
                _appConfig.VM = config.VM;
            }
            if (_overrideUserDisplayName == null && config.OverrideUserDisplayName != null)
            {
                _overrideUserDisplayName = config.OverrideUserDisplayName;
            }
            if (_appConfig.ShowWindow == null && config.ShowWindow != null)
            {
                _appConfig.ShowWindow = config.ShowWindow;
            }
            if (_appConfig.AppId == null && config.AppId != null)
            {
                _appConfig.AppId = config.AppId;
            }
            if (_appConfig.CmdLineArgs == null && config.CmdLineArgs != null)
            {
                _appConfig.CmdLineArgs = config.CmdLineArgs;
            }
            if (_appConfig.AppTitle == null && config.AppTitle != null)
            {
                _appConfig.AppTitle = config.AppTitle;
            }
            if (_appConfig.ContainerName == null && config.ContainerName != null)
            {
                _appConfig.ContainerName = config.ContainerName;
            }
            if (_appConfig.EnableDiagnostics == null && config.EnableDiagnostics != null)
            {
                _appConfig.EnableDiagnostics = config.EnableDiagnostics;
            }
            if (config.EnableAssemblyCache)
            {
                _appConfig.EnableAssemblyCache = true;
            }
            // A config value overrides the "try" default set in the constructor. A config whose
            // `Verb` is "try" (any case) forces `PersistSession` back to false below.
            if (config.PersistSession != null)
            {
                _appConfig.PersistSession = config.PersistSession;
            }
            if (!string.IsNullOrEmpty(config.Verb) && config.Verb.ToLower() == "try")
            {
                _appConfig.PersistSession = false;
            }
            // This runs after option parsing, so any non-offline mapping replaces what `--pull` or
            // `--no-pull` chose. An unknown behaviour leaves `_fetchRule` unchanged and is only
            // logged.
            if (config.CheckForUpdatesBehavior != null)
            {
                var behavior = config.CheckForUpdatesBehavior.Value;
                if (_offline)
                {
                    LogManager.Current.Trace(TraceLevel.Info, "Ignoring CheckForUpdatesBehavior because offline mode {0}", behavior);
                }
                else if (behavior == CheckForUpdatesBehavior.Always)
                {
                    _fetchRule = ImageFetchRule.OnlineFirst;
                }
                else if (behavior == CheckForUpdatesBehavior.IfExpired)
                {
                    // Use the default in the current settings. That was probably what the image author wanted
                    _fetchRule = ImageFetchRule.AutoUpdate;
                }
                else if (behavior == CheckForUpdatesBehavior.IfRequired)
                {
                    _fetchRule = ImageFetchRule.LocalFirst;
                }
                else if (behavior == CheckForUpdatesBehavior.Never)
                {
                    _fetchRule = ImageFetchRule.LocalOnly;
                }
                else
                {
                    LogManager.Current.Trace(TraceLevel.Error, "Unknown CheckForUpdatesBehavior from config: {0}", behavior);
                }
            }
            _appConfig.ExistingSessionPolicy = config.ExistingSessionPolicy;
            _appConfig.RequireBraretroDrive = config.RequireBraretroDrive;
        }

        /// <summary>
        /// Writes values meant to stay with the container onto `meta`. `StartContainer` calls it
        /// before downloading images and saves `meta` afterwards. It returns the first parse
        /// failure and leaves `meta` partly updated.
        /// </summary>
        private Return ApplyPersistedFlags(ContainerMeta meta, LineOutput lineOutput)
        {
            // Only the `set-` variants reach here; the plain startup file and verb are applied per
            // run in `ApplyTransientFlags`.
            if (_setStartupFile)
            {
                meta.StartupFile = _appConfig.StartupFile;
            }
            if (_setStartupVerb)
            {
                meta.StartupVerb = _startupVerb;
            }
            if (!string.IsNullOrEmpty(_appConfig.VM))
            {
                // The VM string is parsed into a release and stored as the `XvmImage` name with an
                // unspecified hash; `DownloadContainerImages` later reads its tag through
                // `meta.Xvm`.
                Return<Release> release = Release.Parse(_appConfig.VM, true);
                if (release.IsFailure)
                {
                    return release.AsFailed();
                }

                XvmImage xvmImage = new XvmImage(release.Value, Hash.Unspecified);
                meta.XvmName = xvmImage.ToString();
            }
            if (_appConfig.Isolation != null)
            {
                // `IsolationLevel.Full` is passed as the second argument here, where `ApplyConfig`
                // passes null.
                var isolationSettingDecodedFromString = IsolationSettingParser.FromString(_appConfig.Isolation, IsolationLevel.Full);
                if (isolationSettingDecodedFromString.IsFailure)
                {
                    return isolationSettingDecodedFromString.AsFailed();
                }

                meta.SetIsolation(
                    isolationSettingDecodedFromString.Value.IsolationLevel,
                    isolationSettingDecodedFromString.Value.IsolationOption,
                    lineOutput);
            }

            // Merging into an empty array means the command-line lists replace the stored
            // permissions instead of extending them. Domains and groups are replaced
            // independently, and only when their own options were given.
            var clearAds = new ActiveDirectoryNamedPermission[0];
            if (_allowedDomains.Any() || _deniedDomains.Any())
            {
                // The result lands in `ADConfig`, which `StartContainer` passes to
                // `SecurityUtil.CheckPermissions` right after this method returns.
                meta.ADConfig.DomainPermissions = ActiveDirectoryConfig.MergeGroupPermissions(clearAds, _allowedDomains, _deniedDomains);
            }
            if (_allowedGroups.Any() || _deniedGroups.Any())
            {
                meta.ADConfig.GroupPermissions = ActiveDirectoryConfig.MergeGroupPermissions(clearAds, _allowedGroups, _deniedGroups);
            }
            if (_hosts.Count > 0)
            {
                // Hosts are normalised first; a failure ends the start before anything else is
                // written below.
                Return<string[]> normalizedHosts = Hosts.NormalizeHosts(_hosts);
                if (normalizedHosts.IsFailure)
                {
                    return normalizedHosts.AsFailed();
                }

                // Kept with the container, so netstat reads them while it runs; a host given again
                // (by a later start, or the child of run -d) is kept once.
                meta.Hosts = meta.Hosts.Union(normalizedHosts.Value).ToArray();
            }
            if (_appConfig.AppId != null)
            {
                // Only overwritten when an app id is known, so a container keeps its stored id
                // when neither options nor config supply one.
                meta.AppId = _appConfig.AppId;
            }
            // Unlike the fields above, this is always written, so a start without
            // `--use-dll-cache` or a config enabling it turns the stored flag off.
            meta.EnableAssemblyCache = _appConfig.EnableAssemblyCache;
            return Return.Success();
        }

        /// <summary>
        /// Applies per-run values to `meta`. `StartContainer` calls it after `storage.Save`, so
        /// these values reach the launcher without being written by that save. Any failure is
        /// returned before the container runs.
        /// </summary>
        private Return ApplyTransientFlags(ContainerStorage storage, ContainerMeta meta, LineOutput lineOutput)
        {
            if (meta.ContainerSync != null)
            {
                // Sync is always set from `_appConfig.Sync`, so a run without sync turns it off
                // for this run even if it was on before.
                meta.ContainerSync.IsSynced = _appConfig.Sync;

                if (_logWebStreamingForceEnabled)
                {
                    meta.ContainerSync.LogStreamingEnabled = _logWebStreamingForceEnabled;
                }

                if (_screenshotWebStreamingForceEnabled)
                {
                    meta.ContainerSync.ScreenshotStreamingEnabled = _screenshotWebStreamingForceEnabled;
                }
            }
            if (_proxySettings != null)
            {
                meta.ProxySettings = _proxySettings;
            }
            // Any startup file is applied here, whether or not it was also persisted.
            if (!string.IsNullOrEmpty(_appConfig.StartupFile))
            {
                meta.StartupFile = _appConfig.StartupFile;
            }
            if (!string.IsNullOrEmpty(_startupVerb))
            {
                meta.StartupVerb = _startupVerb;
            }
            if (!string.IsNullOrEmpty(_startupService))
            {
                meta.StartupService = _startupService;
            }

            // A non-empty mount list replaces the container's `MountConfig` for the run;
            // `PushContainerToHub` later reads it to build sync-ignore patterns.
            if (_appConfig.Mounts != null && _appConfig.Mounts.Any())
            {
                meta.MountConfig = new MountConfig(_appConfig.Mounts);
            }
            if (_links.Count > 0)
            {
                // Links are normalised against `storage` and then appended to the container's
                // existing links.
                Return<string[]> normalizedLinks = ContainerLinks.NormalizeContainerLinks(storage, _links);
                if (normalizedLinks.IsFailure)
                {
                    return normalizedLinks.AsFailed();
                }

                meta.Links = ContainerLinks.Concat(meta.Links, normalizedLinks.Value).ToArray();
            }
            // Routes are split into allow and deny rule lists. Rules whose trimmed text has one
            // character or less are skipped, so " x " is dropped. The parsed maps replace the
            // stored port and object maps.
            if (_appConfig.Routes != null && _appConfig.Routes.Count > 0)
            {
                Return<Mappings.Mappings> parseResults = Mappings.Mappings.ParseRoutingLists(
                    _appConfig.Routes.Where(r => r.Type == Hub.NetworkRoute.Types.Allow && r.Rule.Trim().Length > 1)
                        .Select(r => r.Rule),
                    _appConfig.Routes.Where(r => r.Type == Hub.NetworkRoute.Types.Deny && r.Rule.Trim().Length > 1)
                        .Select(r => r.Rule));
                if (parseResults.IsFailure)
                {
                    return parseResults.AsFailed();
                }

                Mappings.Mappings mappings = parseResults.Value;
                meta.PortMaps = mappings.PortMappingsList.ToArray();
                meta.ObjectMaps = mappings.ObjectMappingsList.ToArray();
            }
            // Maps from a route file are merged by `Union` into the maps already on `meta`, so
            // duplicates collapse. Without `--route-add`/`--route-block` this merges with the
            // stored maps rather than replacing them.
            if (!string.IsNullOrEmpty(_routeFilePath))
            {
                Return<Mappings.Mappings> fileMappingsResult = Mappings.Mappings.ParseRoutingFile(_routeFilePath);
                if (fileMappingsResult.IsFailure)
                {
                    return fileMappingsResult.AsFailed();
                }

                Mappings.Mappings fileMappings = fileMappingsResult.Value;
                meta.PortMaps = meta.PortMaps.Union(fileMappings.PortMappingsList).ToArray();
                meta.ObjectMaps = meta.ObjectMaps.Union(fileMappings.ObjectMappingsList).ToArray();
            }
            if (_environmentVariables.Count > 0 || !string.IsNullOrEmpty(_envFilePath))
            {
                // Existing variables come first, then `-e` values, then the env file. How
                // duplicates resolve is left to `Util.CombineEnvVariables`.
                var result = Util.CombineEnvVariables(meta.EnvVariables.Concat(_environmentVariables), _envFilePath);
                if (result.IsFailure)
                {
                    return result.AsFailed();
                }

                meta.EnvVariables = result.Value;
            }
            if (_attachConsole)
            {
                meta.AttachConsole = _attachConsole;
            }
            if (!string.IsNullOrEmpty(_overrideUserDisplayName))
            {
                meta.VirtualUserName = _overrideUserDisplayName;
            }
            if (!string.IsNullOrEmpty(_appConfig.HideDrive))
            {
              // The drive string is turned into a bitmap; the "hide-drive" argument names the
              // option in any error message.
              var driveBitmap = Util.GetHiddenDrivesBitmapFromString(_appConfig.HideDrive, "hide-drive");
              if (driveBitmap.IsFailure)
              {
                  return driveBitmap.AsFailed();
              }

              meta.HiddenDrivesBitmap = driveBitmap.Value; 
            }
            if (!string.IsNullOrEmpty(_trigger))
            {
                meta.StartupTrigger = _trigger;
            }
            // Both arrays are overwritten when either option is used. Passing only `--enable=X`
            // therefore sets Enabled to [X] and clears Disabled for the run.
            if (_enabledVmSettings.Count > 0 || _disabledVmSettings.Count > 0)
            {
                meta.EnabledVmSettings = _enabledVmSettings.Select(vmsett => vmsett.ToString()).ToArray();
                meta.DisabledVmSettings = _disabledVmSettings.Select(vmsett => vmsett.ToString()).ToArray();
            }
            if (!string.IsNullOrEmpty(_networkName))
            {
                meta.NetworkName = _networkName;
            }
            if (!string.IsNullOrEmpty(_workingDir))
            {
                meta.WorkingDir = _workingDir;
            }
            if (_additionalMergeFiles.Any())
            {
                meta.AdditionalMergeFiles = _additionalMergeFiles.ToArray();
            }
            return Return.Success();
        }

        /// <summary>
        /// Runs the full start sequence: persisted flags, permission check, image download, fork or
        /// save, optional install, transient flags, and then return, detach, or launch and push.
        /// With `executeContainer` false it stops after printing container info. With
        /// `installContainer` true it registers the container with the installer before running.
        /// </summary>
        protected Result StartContainer(ContainerMeta meta, ContainerStorage storage,
            ApplicationFactory factory, LineOutput lineOutput, IEnumerable<string> remainingArguments,
            IEnumerable<Image> images, bool executeContainer = true, bool installContainer = false)
        {
            // The trace span is ended just before launch, so it covers preparation only.
            var spanApply = Tracer.Current.StartTrace("StartCommand.StartContainer.Start", "Starting start command");
            Warmup.WarmUpAsync();

            // The RPC event is emitted before any checks, so listeners see the container id even
            // when the start fails below.
            lineOutput.Output(new RpcOutput() { ContainerId = meta.Id, Event = "start-container" });

            if (_mountParseFailure != null)
            {
                return _mountParseFailure.ToResult();
            }

            if (_usingParseFailure != null)
            {
                return _usingParseFailure.ToResult();
            }

            // Persisted flags go first so that AD permissions given on this command line are in
            // force for the permission check below.
            Return returnValue = ApplyPersistedFlags(meta, lineOutput);
            if (returnValue.IsFailure)
            {
                return returnValue.ToResult();
            }

            if (!SecurityUtil.CheckPermissions(meta.ADConfig))
            {
                return Result.Failed(Properties.Resources.PermissionToRunDenied);
            }

            using (ContainerStateNotifier notifier = new ContainerStateNotifier(lineOutput))
            {
                Launcher launcher = factory.GetLauncher(Verbosity.Verbose, RcpOutputInfo.ContainerSession);

                // Taken before images are resolved; only an existing container can be forked when
                // its images change.
                bool isNewContainer = !storage.ContainerExists(meta.Id);

                Return<RunnableImageSet> runnableImagesResult = DownloadContainerImages(factory, meta, images);

                if (runnableImagesResult.IsFailure)
                {
                    return runnableImagesResult.ToResult();
                }
                var runnableImages = runnableImagesResult.Value;

                // A container whose pinned image hashes differ from the newly resolved ones is
                // replaced by a fork with the new images. `meta` then refers to the fork for the
                // rest of the method.
                if (!isNewContainer && _HasUpdatedImages(meta, runnableImages))
                {
                    meta = _ForkContainer(lineOutput, meta, runnableImages.LayerImages);
                }
                else
                {
                    meta.SetImages(runnableImages.LayerImages);
                }
                // Saves the persisted flags and image set before the transient flags are applied.
                storage.Save(meta);

                if (installContainer)
                {
                    Installer installer = factory.GetInstaller();

                    // Base and clean images are left out of installer registration; only
                    // application layers are integrated.
                    var llist = runnableImages.ImagesFlattened.Where(
                        img => !BaseImage.IsBaseOrCleanName(img.Name));

                    Return installerResult = installer.RegisterContainer(
                        meta,
                        llist,
                        Enumerable.Empty<string>(),
                        Installer.IntegrationFlags.AllIntegrations);
                    if (installerResult.IsFailure)
                    {
                        return installerResult.ToResult();
                    }
                }

                string additionalArgs;

                // Arguments given on the command line replace the config's `CmdLineArgs`;
                // otherwise the stored arguments are used, even when they are null.
                if (remainingArguments.Any())
                {
                    additionalArgs = Braretro.Common.Shared.Util.ArgvToCommandLine(remainingArguments);
                }
                else
                {
                    additionalArgs = _appConfig.CmdLineArgs;
                }

                var result = this.ApplyTransientFlags(storage, meta, lineOutput);
                if (result.IsFailure)
                {
                    return result.ToResult();
                }
                PrintOutContainerInfo(meta, isNewContainer, executeContainer, factory);

                // Create-only mode returns exit code 0 with the container description, skipping
                // EULA, detach, login checks and launch.
                if (!executeContainer)
                {
                    return new Result(0) { Container = ContainerResult.FromMeta(meta) };
                }

                if (!_offline)
                {
                    Result eulaResult = CheckEula(factory, meta);
                    if (eulaResult.ExitCode != 0)
                    {
                        return eulaResult;
                    }
                }

                // Only set when absent. A process started inside a container therefore keeps the
                // outer container's id.
                if (System.Environment.GetEnvironmentVariable(EnvVars.TURBOCONTANERNAME) == null)
                {
                    System.Environment.SetEnvironmentVariable(EnvVars.TURBOCONTANERNAME, meta.Id);
                }

                // The child spawned by `SpawnDetachedContainer` carries this variable, so it runs
                // the container in place instead of detaching again.
                var isDetached = System.Environment.GetEnvironmentVariable("__BRARETRO_IS_DETACHED") != null;
                if (_detach && !isDetached)
                {
                    // The detached child redoes the start with the same flags. This process
                    // reports only whether the child started: exit code 0 if it started, 1 if not.
                    return new Result
                    {
                        ExitCode = SpawnDetachedContainer(meta.Id, remainingArguments) ? 0 : 1,
                        Container = ContainerResult.FromMeta(meta)
                    };
                }

                var cred = factory.GetCredential(false);

                // if we are sync enabled or ScreenshotStreaming is enabled then we need login
                if (meta.ContainerSync != null)
                {
                    // Sync and screenshot streaming both talk to the hub as the user, so they need
                    // a credential; log streaming alone does not trigger this check.
                    if ((meta.ContainerSync.ScreenshotStreamingEnabled || meta.ContainerSync.IsSynced) && cred == null)
                    {
                        return Result.Failed(LoginUtils.LoginRequiredMessage());
                    }
                }

                // Disposed in the `finally` block, after the launch and any push have completed.
                var imagesUsing = new ImageUsageManager(runnableImages);
                try
                {
                    // We need to wait for tdrive to initialize before launching the container
                    _daemon.WaitForBraretroDrive();
                    ShowWindow showWindow = ShowWindow.Default;
                    if (!string.IsNullOrEmpty(_appConfig.ShowWindow))
                    {
                        // A `ShowWindow` value that is not a member name throws here, inside the
                        // `try`, so the `finally` block still runs.
                        showWindow = (ShowWindow) Enum.Parse(typeof (ShowWindow), _appConfig.ShowWindow, ignoreCase: true);
                    }

                    spanApply.End();

                    var retrun = launcher.Launch(
                         meta, 
                         _appConfig.EnableDiagnostics.GetValueOrDefault(false), 
                         runnableImages,
                         null,
                         false, 
                         showWindow, 
                         additionalArgs,
                         _additionalMergeFiles,
                         _stopAfterRemoteDisconnect,
                         notifier,
                         _appConfig.ExistingSessionPolicy);
                    retrun.Container = ContainerResult.FromMeta(meta);
                    // A null `ExistingSession` means this process ran the container itself, so it
                    // handles the stop notifications, service shutdown and push. When an existing
                    // session ran the app, all of that is skipped.
                    if (retrun.ExistingSession == null)
                    {
                        notifier.NotifyStopping();
                        _daemon.ShutdownIf();

                        // On completion, process push
                        if (retrun.Container != null)
                        {
                            // The push only happens for synced containers. Its state, or null on
                            // failure or when sync is off, is attached to the returned result.
                            ContainerStateResult state = PushContainer(meta, lineOutput, factory.GetHubApi(), storage, cred);
                            retrun.Container.State = state;
                        }

                        notifier.NotifyStopped();
                    }
                    else if (!_appConfig.PersistSession.GetValueOrDefault(true))
                    {
                        LogManager.Current.Trace(TraceLevel.Info, "Do not delete sandbox on exit due to existing session");
                        _appConfig.PersistSession = true;
                    }

                    return retrun;
                }
                finally
                {
                    if (imagesUsing != null)
                    {
                        imagesUsing.Dispose();
                    }
                    // Runs even when launch throws, so a non-persistent sandbox is removed
                    // whatever the outcome.
                    if (!_appConfig.PersistSession.GetValueOrDefault(true))
                    {
                        var deleter = new ContainerDeleter(factory.GetInstaller(), lineOutput, true, null);
                        var sandbox = Paths.Current.GetContainerSandboxPath(meta.Id);
                        deleter.DeleteContainerDirectories(sandbox);
                    }
                }
            }
        }

        /// <summary>
        /// Compares the container's pinned image hashes with the resolved layer hashes in order.
        /// [h1, h2] against [h2, h1] counts as a change, as does any difference in count.
        /// </summary>
        private static bool _HasUpdatedImages(ContainerMeta meta, RunnableImageSet runnableImages)
        {
            IEnumerable<Hash> localContainerHashes = meta.Images(true).Select(i => i.Hash);

            bool imageChange =
                !runnableImages.LayerImages.Select(i => i.Hash).SequenceEqual(localContainerHashes);
            return imageChange;
        }

        /// <summary>
        /// Makes a new container carrying the new images and copies the old sandbox into it, so
        /// user state carries over. The caller saves the returned meta.
        /// </summary>
        private ContainerMeta _ForkContainer(LineOutput lineOutput, ContainerMeta meta,
            IEnumerable<ResolvedImage> newImageSet)
        {
            // Seems in this case we want to just create a new container in place of the old container
            ContainerMeta newMeta = (ContainerMeta) meta.ForkNewContainer();
            newMeta.SetImages(newImageSet);
            lineOutput.OutputLine(Properties.Resources.StartCmdForkingContainer, meta.PrintId(true));

            ContainerStorage.CopySandbox(meta.Id, newMeta.Id);
            return newMeta;
        }

        /// <summary>
        /// Resolves and fetches every image the container needs, using `_fetchRule`, the
        /// container's isolation and, when set, the VM tag, and returns the runnable set or the
        /// download failure.
        /// </summary>
        private Return<RunnableImageSet> DownloadContainerImages(ApplicationFactory factory, ContainerMeta meta,
            IEnumerable<Image> images)
        {

            // Create an environment variable so that child processes started by xclient can use the same image references
            Image frontImage = images.FirstOrDefault();
            // Only the first image's hash is exported, and only when none is set yet and the hash
            // is specified, so nested starts keep the outermost reference.
            if (string.IsNullOrEmpty(EnvVars.GetEnvVar(EnvVars.TURBOIMAGEACCESS)) &&
                frontImage != null && frontImage.Hash.IsSpecified)
            {
                System.Environment.SetEnvironmentVariable(EnvVars.TURBOIMAGEACCESS, frontImage.Hash.ToString());
            }

            var runnableImages = factory.GetImageDownloader(Verbosity.Verbose).DownloadRunnableImageSet(
                images,
                _appConfig.TempImages,
                _fetchRule,
                meta.Isolation,
                meta.XvmName == null ? null : meta.Xvm.Tag,
                _enableStreaming,
                true,
                true);

            if (runnableImages.IsFailure)
            {
                return runnableImages.AsFailed<RunnableImageSet>();
            }

            return runnableImages.Value;
        }

        /// <summary>
        /// Chooses the running or creating message from `executingContainer`, fills in new or
        /// existing, and writes it with a "running" RPC event through the factory's line output.
        /// </summary>
        private static void PrintOutContainerInfo(ContainerMeta meta, bool isNewContainer, bool executingContainer, ApplicationFactory factory)
        {
            string line = string.Format(executingContainer ? Properties.Resources.Run_Command_RunningContainer : Properties.Resources.Run_Command_CreatingContainer,
               isNewContainer ? Properties.Resources.Run_Command_NewContainer : Properties.Resources.Run_Command_ExistingContainer, meta.PrintId(true));
            factory.GetLineOutput().OutputLine(new RpcOutput(line) { Event="running", ContainerId= meta.Id });
        }

        /// <summary>
        /// Returns null without pushing when the container is not synced. When a push was attempted
        /// but failed, an error line is printed in red before returning null.
        /// </summary>
        private ContainerStateResult PushContainer(ContainerMeta meta, LineOutput lineOutput, HubApi hapi, ContainerStorage storage, Credential cred)
        {
            if (meta.ContainerSync == null || !meta.ContainerSync.IsSynced)
            {
                return null;
            }

            // Upsync if needed
            var state = PushContainerToHub(meta, lineOutput, hapi, storage, cred);
            if (state == null)
            {
                // Error
                Console.ForegroundColor = ConsoleColor.Red;
                lineOutput.OutputLine(new RpcOutput(Properties.Resources.Utils_PushingContainerStateError) { Event="error"});
                Console.ResetColor();
            }
            return state;
        }

        /// <summary>
        /// This method must be idempotent. For example if PushContainer is run and it fails, we should be
        /// able to run it again and everything should work. 
        /// </summary>
        public static ContainerStateResult PushContainerToHub(ContainerMeta meta, LineOutput lineOutput, HubApi hapi, ContainerStorage storage, Credential cred)
        {
            bool success = true;
            Exception exception = null;
            var snapshotHash = "";

            // Checked before any output or sync work starts, so an invalid credential fails before
            // the marquee appears.
            LoginUtils.ThrowIfCredentialInvalid(cred);

            string printId = meta.PrintId(true);
            string outputLine = string.Format(Properties.Resources.Utils_PushingContainerState, printId);
            using (var marquee = lineOutput.OutputMarquee(new RpcOutput(outputLine) { Event = "saving", ContainerId = meta.PrintId(false) }))
            {
                Paths p = Paths.Current;
                string sandboxDir = p.GetContainerSandboxPath(meta.Id);
                var remoteContainerUrl = hapi.RemoteContainerUrl(cred.Username, meta.Id);

                // Mounted folders, xclog log files and the sandbox's `local` folder are excluded
                // from the upload.
                var ignoreDocSyncList = new List<string>(meta.MountConfig.ToSyncIgnore(sandboxDir));
                ignoreDocSyncList.Add(Path.Combine(p.GetLogsPath(meta.Id), "xclog_0x*.txt"));
                ignoreDocSyncList.Add(Path.Combine(sandboxDir, @"local") + Path.DirectorySeparatorChar + @"*");

                try
                {
                    KSyncOutCatcher syncOut = SyncOperations.KSyncOutReader(SyncProgressWrapper.Transfer(marquee).Progress);
                    var syncArgs = SyncOperations.SnapshotSync(cred, ignoreDocSyncList);

                    // Force a save to ensure a new container switches over and also
                    // ensure that snapshot image caching doesn't get the wrong container.
                    meta.LastSavedTime = DateTime.UtcNow;
                    // The save time is stamped and saved before uploading.
                    // `ResolveMatchingContainer` compares this `LastSavedTime` with the remote's
                    // to spot conflicts.
                    storage.Save(meta);

                    // The snapshot hash is read from the sync output catcher only when the upload
                    // succeeds; otherwise it stays empty.
                    var result = SyncOperations.UpSync(sandboxDir, remoteContainerUrl, cred, cred.Username, syncArgs, syncOut.Progress);
                    if(result.IsSuccess)
                    {
                        snapshotHash = syncOut.SnapshotHash;
                    }
                    else
                    {
                        success = false;
                    }
                }
                catch(Exception e)
                {
                    // An exception is first given to `ThrowIfCredentialInvalid` together with the
                    // credential; if that returns, the push counts as failed and the exception is
                    // logged below.
                    LoginUtils.ThrowIfCredentialInvalid(cred, e);
                    success = false;
                    exception = e;
                }
            }
            if (success)
            {
                // Tells the user how to continue from the pushed snapshot, then returns its hash
                // as the state id.
                lineOutput.OutputLine(Properties.Resources.Save_Command_ContinueInstructionsFormat3, printId, Hash.FormatHash(snapshotHash, true));
                return new ContainerStateResult {Id = snapshotHash};
            }
            else if (exception != null)
            {
                LogManager.Current.Trace(TraceLevel.Error, "Exception trying to push the container state: {0}\n{1}", exception.Message, exception.StackTrace);
            }
            else
            {
                LogManager.Current.Trace(TraceLevel.Error, "Error trying to push the container state");
            }

            // Null is the failure signal for both callers; `PushContainer` turns it into the red
            // error line.
            return null;
        }

        /// <summary>
        /// Downloads the remote container's sandbox, addressed by the location's namespace and id,
        /// into the local sandbox path for that id, showing transfer progress in a marquee.
        /// </summary>
        public static Return PullContainer(Location location, LineOutput lineOutput, HubApi hapi, Credential cred)
        {
            string outputLine = string.Format(Properties.Resources.Start_Command_DownloadingContainer, location.Id);
            using (var marquee = lineOutput.OutputMarquee(new RpcOutput(outputLine) { Event = "continuing", Name = location.ToString(), ContainerId = location.Id }))
            {
                var syncArgs = SyncOperations.SnapshotSync(cred, Enumerable.Empty<string>());

                var sandboxDir = Paths.Current.GetContainerSandboxPath(location.Id);
                var remoteContainerUrl = hapi.RemoteContainerUrl(location.Ns, location.Id);
                var progress = SyncProgressWrapper.Transfer(marquee);
                return SyncOperations.DownSyncSandbox(sandboxDir, remoteContainerUrl, syncArgs, progress.Progress);
            }
        }

        /// <summary>
        /// Decides whether the remote snapshot must be downloaded. A missing remote gives false and
        /// a missing local gives true. Otherwise only a newer remote `LastModifiedTime` gives true;
        /// save times only add logging, except in the conflict case.
        /// </summary>
        public static bool ResolveMatchingContainer(ContainerMeta remote, ContainerMeta local, AppConfig appConfig, LineOutput lineOutput)
        {
            var snapshotDownloadNecessary = false;

            if (remote == null)
            {
                snapshotDownloadNecessary = false;
            }
            else if (local != null) // If both local and remote container have the same id
            {
                if (remote.LastModifiedTime == local.LastModifiedTime)
                {
                    LogManager.Current.Trace(TraceLevel.Info,"Remote and local session timestamps match " +
                        " {0}: skipping sync", remote.LastModifiedTime);
                    snapshotDownloadNecessary = false;
                }
                else if (remote.LastModifiedTime > local.LastModifiedTime)
                {
                    // Example: remote modified at 10:05 and local at 10:00 gives true, whatever
                    // the save times say.
                    LogManager.Current.Trace(TraceLevel.Info,"Remote session timestamp {0} is newer than local {1}: restoring session",
                        remote.LastModifiedTime, local.LastModifiedTime);
                    if (remote.LastSavedTime < local.LastSavedTime)
                    {
                       LogManager.Current.Trace(TraceLevel.Info,"Remote sessions save timestamp {0} is older than local {1}: unexpected",
                            remote.LastSavedTime, local.LastSavedTime);
                    }
                    else
                    {
                        LogManager.Current.Trace(TraceLevel.Info,"Remote sessions save timestamp {0} is newer local {1}: expected",
                            remote.LastSavedTime, local.LastSavedTime);
                    }
                    snapshotDownloadNecessary = true;
                }
                else if (remote.LastModifiedTime < local.LastModifiedTime)
                {
                    LogManager.Current.Trace(TraceLevel.Info,"Remote session timestamp {0} is older than local {1}, skipping sync",
                        remote.LastModifiedTime, local.LastModifiedTime);
                    // Conflict: the local copy was modified later but the remote was saved later.
                    // No download happens, sync is turned off in `appConfig` when given, and the
                    // user is told to save.
                    if (remote.LastSavedTime > local.LastSavedTime)
                    {
                        LogManager.Current.Trace(TraceLevel.Info,"Remote sessions save timestamp {0} is newer than local {1}: unexpected",
                            remote.LastSavedTime, local.LastSavedTime);

                        snapshotDownloadNecessary = false;
                        if (appConfig != null)
                        {
                            appConfig.Sync = false;
                        }
                        lineOutput.OutputLine(Properties.Resources.Sync_ConflictUseSave);
                    }
                    else
                    {
                        LogManager.Current.Trace(TraceLevel.Info,"Remote sessions save timestamp {0} is older than local {1}: expected",
                            remote.LastSavedTime, local.LastSavedTime);
                    }
                }
            }
            else
            {
                snapshotDownloadNecessary = true;
            }

            return snapshotDownloadNecessary;
        }

        /// <summary>
        /// Starts a windowless child running `start &lt;id&gt;` with this run's recognised flags
        /// and the remaining arguments, marked by `__BRARETRO_IS_DETACHED`. Returns whether the
        /// process started, without waiting for it.
        /// </summary>
        private bool SpawnDetachedContainer(string containerId, IEnumerable<string> remainingArgs)
        {
            LogManager.Current.Trace(TraceLevel.Info, "Detaching container {0}", containerId);

            // The original arguments, minus the first, are re-parsed against the `StartCommand`
            // option set. Only flags that set recognises are forwarded, each in its longest form.
            var originalFlags = OrginalFlags.OriginalFlags(new StartCommand().GetActualOptions(), OriginalArguments.Skip(1));
            var innerArgs = originalFlags.ParsedArguments.Concat(remainingArgs);

            string argString = Braretro.Common.Shared.Util.ArgvToCommandLine(new[] {"start", containerId}.Concat(innerArgs).ToList());

            var psi = new ProcessStartInfo();
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            psi.Arguments = argString;
            psi.FileName = Util.GetBraretroExecutableLocationNoPersist();
            psi.EnvironmentVariables["__BRARETRO_IS_DETACHED"] = "TRUE";
            // The child gets the same root directory as this process.
            psi.EnvironmentVariables[EnvVars.TURBOROOT] = Paths.Current.RootDir;
            Util.EnsureWorkingDir(psi);

            Process process = new Process
            {
                StartInfo = psi,
                EnableRaisingEvents = true
            };
            return process.Start();
        }

        /// <summary>
        /// Only `DeclinedSome` fails the start; every other EULA outcome lets the container run.
        /// Non-interactive consoles see EULAs only with `--show-eula-for-rpc`.
        /// </summary>
        public Result CheckEula(ApplicationFactory factory, ContainerMeta meta)
        {
            if (Eulas.ShowEulas(factory, meta.Images(true), _showEulaForNonInteractive) == EulaResult.DeclinedSome)
            {
                return Result.Failed(Properties.Resources.Eula_Not_Accepted);
            }
            return Result.Success();
        }

        /// <summary>
        /// Returns a fresh container whose input images are set; ids, isolation and the rest are
        /// left to the `ContainerMeta` constructor and the later start steps.
        /// </summary>
        protected static ContainerMeta CreateContainer(IEnumerable<Image> inputImages)
        {
            var meta = new ContainerMeta();
            meta.SetInputImages(inputImages);
            return meta;
        }

        /// <summary>
        /// Returns success with no value when there are no leading arguments, "" when the list is
        /// empty, and otherwise the first argument. A first argument starting with "-" fails as an
        /// unknown flag.
        /// </summary>
        protected Return<string> GetImagesString()
        {
            if (RemainingArgumentsBeforeDashDash == null)
            {
                return Return.Success();
            }

            string firstArgument = MoreLinqOperators.FirstOr(RemainingArgumentsBeforeDashDash, "");
            if (firstArgument.StartsWith("-"))
            {
                return Return.Failed(Properties.Resources.Command_Error_UnknownFlag1, firstArgument);
            }

            return Return.Success(firstArgument);
        }

        /// <summary>
        /// Holds the result of re-parsing arguments: the recognised flags rewritten in long form
        /// and the arguments that matched no option.
        /// </summary>
        public class OrginalFlags
        {

            public IEnumerable<string> ParsedArguments;
            public IEnumerable<string> Remaining;


            public OrginalFlags(IEnumerable<string> parsedArguments, IEnumerable<string> remaining)
            {
                // Both sequences are copied into arrays at construction, so later changes to the
                // source sequences do not affect them.
                this.ParsedArguments = parsedArguments.ToArray();
                this.Remaining = remaining.ToArray();
            }

            /// <summary>
            /// Builds a second `OptionSet` with the same prototypes, whose callbacks record each
            /// matched option instead of acting on it. The returned flags can be passed to another
            /// process as arguments.
            /// </summary>
            public static OrginalFlags OriginalFlags(
                Mono.Options.OptionSet options, IEnumerable<string> arguments)
            {
                List<string> parsedOutFlags = new List<string>();

                OptionSet set = new OptionSet();
                foreach (Mono.Options.Option theOption1 in options)
                {
                    var originOption = theOption1;

                    set.Add(originOption.Prototype, value =>
                    {
                        // The last alias of the prototype is used. "w|working-dir=" gives
                        // "working-dir=", so `-w C:\x` becomes "--working-dir=C:\x". For a switch,
                        // "a|attach" gives "--attach".
                        string longestFormOfOption = originOption.Prototype.Split('|').Last();
                        if (originOption.OptionValueType == Mono.Options.OptionValueType.None)
                        {
                            parsedOutFlags.Add("--" + longestFormOfOption);

                        }
                        else
                        {
                            parsedOutFlags.Add("--" + longestFormOfOption + value);
                        }

                    });

                }

                // `Parse` runs the recording callbacks and returns the arguments no option
                // consumed, which become `Remaining`.
                var remaining = set.Parse(arguments);

                return new OrginalFlags(parsedOutFlags, remaining);
            }
        }


    }
}
