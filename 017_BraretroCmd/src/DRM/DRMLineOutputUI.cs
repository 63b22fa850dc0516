/*
 * Reports a failed DRM result to the line output as an error event of type drm that carries the
 * result's URL and code; a result code of 0 produces nothing.
 */
using System;
using Braretro.Cmd.Output;
using Braretro.Common.Logging;
using System.Security.Cryptography.X509Certificates;
using Braretro.Cmd.Properties;

namespace Braretro.Cmd.DRM
{
    public static class DRMLineOutputUI
    {
        /// <summary>
        /// Uses the result's own message when present and a generic critical-error text otherwise.
        /// Both forms carry the same event, type, URL and code, and a blank line follows either
        /// one.
        /// </summary>
        public static void HandleResult(LineOutput output, DRMResult result)
            {
            // Code 0 is treated as success, with no log and no output.
            if((int)result.ResultCode == 0)
                return;

            LogManager.Current.Trace(LogManager.TraceLevel.Debug, "Drm update error: {0}", result.ResultCode);

            if (!String.IsNullOrEmpty(result.ErrorMessage))
            {
                output.OutputLine(new RpcOutput(result.ErrorMessage) {
                    Event = "error",
                    Type = "drm",
                    Url = result.ErrorUrl,
                    Value = result.ResultCode.ToString()
                });
            }
            else
            {
                output.OutputLine(new RpcOutput(Resources.RuntimeMonitor_CriticalError)
                {
                    Event = "error",
                    Type = "drm",
                    Url = result.ErrorUrl,
                    Value = result.ResultCode.ToString()
                });
            }
            output.OutputLine("");
        }
    }
}
