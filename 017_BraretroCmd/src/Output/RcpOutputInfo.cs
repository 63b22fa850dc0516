/*
 * Gathers identity details for RPC output once per process: the process id, the terminal-services
 * session id, the Windows user name, a user-agent string and a new ContainerSession, all held in
 * static fields that the static constructor sets.
 */
using System;
using System.Diagnostics;
using System.Xml.Serialization;
using System.Security.Principal;
using Braretro.Common.Logging;
using Braretro.Cmd.Containers;
using System.Runtime;
using Braretro.Cmd.Output;

namespace Braretro.Cmd.Output
{
    public static class RcpOutputInfo
    {
        public static ContainerSession ContainerSession;

        public static String MachineUsername;

        public static Int32 Pid;

        public static Int32 TsSessionId;

        public static String UserAgent;

        /// <summary>
        /// Any exception here is only logged, so fields assigned after the failing step keep their
        /// defaults (null or zero). The steps run in order: process, user name, environment
        /// variable, user agent, container session.
        /// </summary>
        static RcpOutputInfo()
        {
            try
            {
                String customUserAgent;

                using (Process currentProc = Process.GetCurrentProcess())
                {
                    Pid = currentProc.Id;
                    
                    TsSessionId = currentProc.SessionId;
                }

                MachineUsername = WindowsIdentity.GetCurrent().Name;
                customUserAgent = EnvVars.GetEnvVar(EnvVars.TURBOUSERAGENT);

                if (!String.IsNullOrEmpty(Util.ClientVersion))
                {
                    // For example, client version 1.2 and a custom agent "X" give "BraretroCmd/1.2
                    // X".
                    UserAgent = "BraretroCmd/" + Util.ClientVersion;
                }
                else
                {
                    UserAgent = "BraretroCmd";
                }
                // An empty or unset custom agent leaves the base string unchanged.
                if (!String.IsNullOrEmpty(customUserAgent))
                {
                    UserAgent = UserAgent + " " + customUserAgent;
                }

                ContainerSession = new ContainerSession();
            }
            catch(Exception ex)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception initializing RcpOutput: {0}", ex.Message);
            }
        }
    }
}
