/*
 * Looks up name, owner, command line and CPU times for a set of process IDs. On Windows it runs
 * one WMI query over Win32_Process, with an OR clause per ID, and converts each returned object
 * through TryFromManagementObject and GetProp. On other platforms it queries the framework for
 * each process and reads the command line from /proc. Processes that have already exited are
 * dropped, so the result can be shorter than the input.
 */
using System;
using System.Collections.Generic;
using System.Management;
using Braretro.Common.Logging;

namespace Braretro.Cmd.WindowsApi
{
	public class ProcessDetails
	{
	    public UInt32 Pid { get; private set; }

	    public string Name { get; private set; }

	    public string User { get; private set; }

	    public string CommandLine { get; private set; }

	    public UInt64 UserTime { get; private set; }

	    public UInt64 KernelTime { get; private set; }

        /// <summary>
        /// Surprised this doesn't exist in .net
        /// </summary>
        public static ProcessDetails[] Get(UInt32[] pids)
        {
            var pds = new List<ProcessDetails>();

            // Null or empty input returns an empty array rather than running a query with an empty
            // WHERE clause.
            if ((pids == null) || (pids.Length==0))
                return pds.ToArray();

            // Mono has no WMI: the framework's process calls give the same details.
            if (!Braretro.Common.Utility.Util.IsWindows)
            {
                foreach (var pid in pids)
                {
                    try
                    {
                        // GetProcessById throws ArgumentException for a PID that is no longer
                        // running. CPU times are cut to whole seconds to match the Windows branch.
                        using (var process = System.Diagnostics.Process.GetProcessById((int)pid))
                            pds.Add(new ProcessDetails { Pid = pid, Name = process.ProcessName, User = Environment.UserName,
                                CommandLine = System.IO.File.ReadAllText("/proc/" + pid + "/cmdline").Replace('\0', ' ').Trim(),
                                UserTime = (UInt64)process.UserProcessorTime.TotalSeconds, KernelTime = (UInt64)process.PrivilegedProcessorTime.TotalSeconds });
                    }
                    catch (ArgumentException) { } // already ended
                }
                return pds.ToArray();
            }

            // For input {12, 40} this builds: ProcessId = "12" OR ProcessId = "40".
            var clauses = new List<String>();
            foreach(var p in pids)
                clauses.Add( "ProcessId = \"" + p.ToString() + "\"");

		    using (var searcher = new ManagementObjectSearcher(
		        "SELECT * FROM Win32_Process WHERE " + String.Join(" OR ",  clauses.ToArray())))
		    {
		        foreach (ManagementObject process in searcher.Get())
		        {
		            var detail = TryFromManagementObject(process);
		            if (detail != null) 
		                pds.Add(detail);
		        }
		    }

		    return pds.ToArray();
        }

        private static ProcessDetails TryFromManagementObject(ManagementObject proc)
        {
            try
            {
                return new ProcessDetails
                {
                    Pid = Convert.ToUInt32(GetProp(proc, "ProcessId")),
                    Name = GetProp(proc, "Name"),
                    User = GetProp(proc.InvokeMethod("GetOwner", null, null), "User"),
                    CommandLine = GetProp(proc, "CommandLine"),
                    UserTime = Convert.ToUInt64(GetProp(proc, "UserModeTime")) / 10000000,
                    KernelTime = Convert.ToUInt64(GetProp(proc, "KernelModeTime")) / 10000000
                };
            }
            catch (ManagementException ex)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Trace, "Process seems already dead, couldn't get details.\n{0}", ex);
                return null;
            }
        }

	    private static string GetProp(ManagementBaseObject obj, string name)
	    {
            try{
                var val = obj.GetPropertyValue(name);
                // A null property and any exception while reading it both give an empty string, so
                // callers never receive null.
                return (val == null) ? string.Empty : val.ToString();
	        }
	        catch(Exception){
	            return string.Empty;
	        }
	    }
	}
}
