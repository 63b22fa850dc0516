/*
 * Sends one DRM session's calls to the usage web service. StartSession sends machine, user and
 * container details and keeps the returned session id. UpdateSession sends that id and takes the
 * renewed ticket on success, and EndSession closes the session. The ticket and session id are
 * shared state passed between calls, so StartSession has to run first. Each call opens its own
 * service client through the proxy helper. When the config allows offline use, a WebException
 * marks the service offline and is reported as success instead of being rethrown.
 */
using System.Linq;
using System.Net;
using System.Security.Principal;
using Newtonsoft.Json;
using Braretro.Cmd.Images;
using Braretro.Cmd.Output;
using Braretro.Common.Logging;
using Braretro.Common.Net;
using Braretro.Common.Shared;
using static Braretro.Common.Shared.Util;
using Braretro.Common.Shared.WebServices;
using Environment = Braretro.Common.Shared.Environment;

namespace Braretro.Cmd.DRM
{
    internal abstract class DrmService
    {
        public static readonly string UserAgent = "BraretroCmd/" + Util.ClientVersion;

        public RuntimeMonitorConfig Config { get; private set; }
        public bool IsOffline { get; protected set; }

        /// <summary>
        /// Stays 0 until StartSession stores the server's value; EndSession treats 0 or less as
        /// meaning there is no open session.
        /// </summary>
        protected long SessionId { get; set; }
        protected string Ticket { get; set; }

        public static DrmService Create(Credential cred, RuntimeMonitorConfig config)
        {
            return new DrmServiceV3(cred, config);
        }

        /// <summary>
        /// A null credential leaves Ticket null, and that null is what gets sent to the service.
        /// </summary>
        protected DrmService(Credential cred, RuntimeMonitorConfig config)
        {
            if (cred != null)
                Ticket = cred.Ticket;
            Config = config;
        }

        public abstract UpdateAppSessionResult StartSession(out string errorMessage, out string errorUrl);
        public abstract UpdateAppSessionResult UpdateSession(out string errorMessage, out string errorUrl);
        public abstract void EndSession();

        /// <summary>
        /// Skip(1) drops the executable path, which GetCommandLineArgs returns first, so only the
        /// real arguments are sent.
        /// </summary>
        private static string[] CommandLine()
        {
            return System.Environment.GetCommandLineArgs().Skip(1).ToArray();
        }

        private class DrmServiceV3 : DrmService
        {
            public DrmServiceV3(Credential cred, RuntimeMonitorConfig config) : base(cred, config)
            {
            }

            public override UpdateAppSessionResult StartSession(out string errorMessage, out string errorUrl)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Details, "Starting session on DrmServiceV3 with {0}",
                    Config.WebService.AbsoluteUri);

                // set default values for optional output values
                var result = UpdateAppSessionResult.Failed;
                var errMsg = string.Empty;
                var errUrl = string.Empty;

                try
                {
                    using (var usage = new UsageService3(Config.WebService.AbsoluteUri))
                    {
                        usage.UserAgent = UserAgent;

                        // The payload is built and sent inside the delegate passed to the proxy
                        // helper, and result, errMsg, errUrl and SessionId are set from within it
                        // through closure capture.
                        ProxyHelper.CallWebService(usage, delegate
                        {
                            var currentIdentity = WindowsIdentity.GetCurrent(false);
                            var osProductName = Util.OsProductName;
                            var sessionStartInfoJson = JsonConvert.SerializeObject(new SessionStartInfo
                            {
                                vmId = Config.ContainerId,
                                deviceId = Braretro.Common.Shared.Util.GetDeviceId(),
                                machineUserSid = currentIdentity.User.Value,
                                machineUsername = currentIdentity.Name,
                                machineName = Environment.Current.GetFullyQualifiedDnsName(),
                                machineSid = Environment.Current.GetMachineSid().ToString(),
                                macAddress = Environment.Current.GetMacAddress(),
                                osName = Environment.Current.OperatingSystemString,
                                osProductName = osProductName,
                                machinePlatform = Environment.Current.OS.Architecture.ToString(),
                                clientVersion = Util.ClientVersion,
                                imageList = Config.MetaInfo != null
                                    ? Config.MetaInfo.Images(true).Select(i => i.PrintIdentifierFull).ToArray()
                                    : new string[0],
                                procArguments = CommandLine(),
                                sourceSite = Config.SourceSite,
                                launcher = LaunchMode(),
                                appId = Config.MetaInfo == null ? null : Config.MetaInfo.AppId,
                                userAgent = RcpOutputInfo.UserAgent
                            });
                            long sessionID;
                            // The service's raw return value is cast to the enum; a value with no
                            // named member becomes Failed when ToDRMResultCode maps it.
                            result =
                                (UpdateAppSessionResult)
                                    usage.StartSession(Ticket, sessionStartInfoJson, out sessionID, out errMsg,
                                        out errUrl);
                            SessionId = sessionID;
                        });
                    }
                }
                catch (WebException e)
                {
                    // If the call throws, SessionId is not assigned and keeps its earlier value,
                    // which is 0 on a first start.
                    if (Config.AllowOffline)
                    {
                        IsOffline = true;
                        LogManager.Current.Trace(LogManager.TraceLevel.Message,
                            "The drm plugin is running offline: {0}", e.Message);

                        // Reporting success lets the monitor keep running without the service.
                        result = UpdateAppSessionResult.Success;
                    }
                    else
                        throw;
                }

                errorMessage = errMsg;
                errorUrl = errUrl;
                return result;
            }

            /// <summary>
            /// Reads the launcher from an environment variable and falls back to "Local" when it is
            /// unset or empty.
            /// </summary>
            private static string LaunchMode()
            {
                string launchMode = EnvVars.GetEnvVar(EnvVars.TURBOLAUNCHER);
                if (string.IsNullOrEmpty(launchMode))
                    launchMode = "Local";

                return launchMode;
            }

            public override UpdateAppSessionResult UpdateSession(out string errorMessage, out string errorUrl)
            {
                // set default values for optional output values
                var result = UpdateAppSessionResult.Failed;
                var errMsg = string.Empty;
                var errUrl = string.Empty;

                try
                {
                    using (var usage = new UsageService3(Config.WebService.AbsoluteUri))
                    {
                        usage.UserAgent = UserAgent;

                        ProxyHelper.CallWebService(usage, delegate
                        {
                            string newTicket;
                            var sessionUpdateInfoJson = JsonConvert.SerializeObject(new SessionUpdateInfo
                            {
                                sessionId = SessionId
                            });
                            result =
                                (UpdateAppSessionResult)
                                    usage.UpdateSession(Ticket, sessionUpdateInfoJson, out newTicket, out errMsg,
                                        out errUrl);
                            // The ticket is replaced only on success, so a failed update keeps the
                            // old ticket for the next attempt.
                            if (result == UpdateAppSessionResult.Success) Ticket = newTicket;
                        });
                    }
                }
                catch (WebException)
                {
                    if (Config.AllowOffline)
                    {
                        IsOffline = true;
                        LogManager.Current.Trace(LogManager.TraceLevel.Message,
                            "The drm plugin is running offline.");

                        result = UpdateAppSessionResult.Success;
                    }
                    else
                        throw;
                }

                errorMessage = errMsg;
                errorUrl = errUrl;
                return result;
            }

            public override void EndSession()
            {
                // This guard covers a session whose id was never stored, such as after a start
                // that failed or ran offline.
                if (SessionId <= 0)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Message, "Drm session already stopped.");
                    return;
                }

                try
                {
                    using (var usage = new UsageService3(Config.WebService.AbsoluteUri))
                    {
                        usage.UserAgent = UserAgent;

                        ProxyHelper.CallWebService(usage, delegate
                        {
                            var sesionEndInfoJson = JsonConvert.SerializeObject(new SessionEndInfo
                            {
                                sessionId = SessionId
                            });
                            usage.EndSession(Ticket, sesionEndInfoJson);
                        });
                    }
                }
                catch (WebException)
                {
                    // Exceptions other than WebException are not caught here and reach the caller.
                    if (Config.AllowOffline)
                    {
                        IsOffline = true;
                        LogManager.Current.Trace(LogManager.TraceLevel.Message,
                            "The drm plugin is running offline.");
                    }
                    else
                        throw;
                }
            }
        }
    }
}
