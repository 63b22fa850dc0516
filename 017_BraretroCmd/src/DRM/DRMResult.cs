/*
 * Defines the DRM result types. An extension maps each usage-service session result onto the
 * matching DRM result code. A result object carries a code, a message, a help URL and a required
 * level. Field-only payload classes are serialized to JSON for the session start, update and end
 * requests, and the lowercase field names become the JSON property names.
 */
using Braretro.Cmd.Properties;
using static Braretro.Common.Shared.Util;

namespace Braretro.Cmd.DRM
{
    public static class DRMResultCodeMethods
    {
        public static DRMResultCode ToDRMResultCode(this UpdateAppSessionResult updateResult)
        {
            // Any value without its own case, including Failed and any number that has no named
            // member, maps to DRMResultCode.Failed.
            switch (updateResult)
            {
                case UpdateAppSessionResult.Success:
                    return DRMResultCode.Success;
                case UpdateAppSessionResult.InvalidApp:
                    return DRMResultCode.InvalidApp;
                case UpdateAppSessionResult.InvalidTicket:
                    return DRMResultCode.InvalidTicket;
                case UpdateAppSessionResult.InvalidUser:
                    return DRMResultCode.InvalidUser;
                case UpdateAppSessionResult.InvalidSession:
                    return DRMResultCode.InvalidSession;
                case UpdateAppSessionResult.UsageLimitExceeded:
                    return DRMResultCode.UsageLimitExceeded;
                case UpdateAppSessionResult.TicketRequired:
                    return DRMResultCode.TicketRequired;
                case UpdateAppSessionResult.UnverifiedAccount:
                    return DRMResultCode.UnverifiedAccount;
                default:
                    return DRMResultCode.Failed;
            }
        }
    }

    public class DRMResult
    {
        public DRMResultCode ResultCode { get; private set; }
        public string ErrorMessage { get; set; }
        public string ErrorUrl { get; private set; }
        public int RequiredLevel { get; private set; }

        public DRMResult(DRMResultCode resultCode, string errorMessage, string errorUrl, int requiredLevel)
        {
            ResultCode = resultCode;
            // A null or empty message is replaced by the resource critical-error text, so
            // ErrorMessage is never empty right after construction. Its public setter can still
            // change it later.
            if (string.IsNullOrEmpty(errorMessage))
                errorMessage = Resources.RuntimeMonitor_CriticalError;

            ErrorMessage = errorMessage;
            ErrorUrl = errorUrl;
            RequiredLevel = requiredLevel;
        }

        /// <summary>
        /// Gives RequiredLevel the value 0.
        /// </summary>
        public DRMResult(DRMResultCode resultCode, string errorMessage, string errorUrl)
            : this(resultCode, errorMessage, errorUrl, 0)
        {
        }
    }

    /// <summary>
    /// Identifies the session to close by its id alone.
    /// </summary>
    public class SessionEndInfo
    {
        public long sessionId;
    }

    /// <summary>
    /// Start payload holding the container id, device, user, machine and OS details, the image
    /// list, the command-line arguments, the source site, the launcher and the app id.
    /// </summary>
    public class SessionStartInfo
    {
        public string appId;
        public string clientVersion;
        public string deviceId;
        public string vmId;
        public string machineUserSid;
        public string machineUsername;
        public string machineSid;
        public string machineName;
        public string macAddress;
        public string osName;
        public string osProductName;
        public string machinePlatform;
        public string[] imageList;
        public string[] procArguments;
        public string sourceSite;
        public string launcher;
        public string userAgent;
    }

    public class SessionUpdateInfo
    {
        public long sessionId;
    }
}
