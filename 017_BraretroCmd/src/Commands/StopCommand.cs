using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Braretro.Cmd.Containers;
using Braretro.Cmd.Output;
using Braretro.Cmd.Properties;
using Braretro.Cmd.Rpc;
using Braretro.Cmd.WindowsApi;
using Braretro.Common.Logging;
using Braretro.Common.Utility;
using PelvaZa;

namespace Braretro.Cmd.Commands
{
    /// <summary>
    /// Stops one named container or, with --all, every container whose command pipe reports it
    /// running, then waits for each sandbox to stop.
    /// </summary>
    class StopCommand : OutputCommand
    {
        // We consider the container stopped when the q_* processes have gone away
        // This can take a while
        //
        // We wait for up to stopTimeout for things to return to normal
        // If it takes longer, we list the remaining processes and continue to wait
        // For up to stopGiveup time
        private const int stopGiveup = 10000;
        private const int stopTimeout = 5000;

        // The number of milliseconds to sleep between checks
        private const int sleepInterval = 250;

        private bool _all;
        private string _containerId;

        public StopCommand()
            : base(true)
        {
            IsCommand("stop", Resources.Stop_Command_ShortDescription);
            HasOption<string>("a|all", Resources.Stop_Command_All, (v) => _all = true);

            AllowsAnyAdditionalArguments(Resources.Stop_Command_AdditionalArguments);
        }

        public override ManyConsole.ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
        {
            // Exactly one id is required without --all, and none with it.
            if ((_all && remainingArguments.Length != 0) || (!_all && remainingArguments.Length != 1))
            {
                return new ManyConsole.ConsoleHelpError(Resources.DeleteContainer_Command_Parameters);
            }

            if (!_all)
            {
                _containerId = remainingArguments[0];
            }

            return null;
        }

        // Entry point
        public override Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
        {
            var stopped = new List<ContainerSpec>();
            Result status = null;
            if (_all)
            {
                var containersDir = Paths.Current.SandboxRootDir;
                if (!LongFile.DirectoryExists(containersDir))
                {
                    status = Result.Failed(Resources.Command_NoContainers);
                }
                else
                {
                    // Determine running containers, based on the existence of the cmd pipe
                    var containerResults = new List<ContainerResult>();
                    foreach (var sandbox in Util.GetSandboxDirs(containersDir))
                    {
                        var containerId = Paths.GetContainerIdFromSandboxPath(sandbox);
                        var rpcClient = new CmdClient(containerId);

                        // Containers that are not running are skipped silently in the --all case.
                        if (rpcClient.IsRunning())
                        {
                            var containerStorage = new ContainerStorage();
                            ContainerMeta meta = containerStorage.TryLoad(containerId);
                            containerResults.Add(ContainerResult.FromMeta(meta));

                            // Metadata may fail to load, in which case the name is left empty.
                            var containerDesc = new ContainerSpec(meta != null ? meta.Name : "", containerId, sandbox);
                            if (rpcClient.SendStopCommand())
                            {
                                stopped.Add(containerDesc);
                            }
                            else
                            {
                                // This failure is kept as the returned status, while the
                                // remaining containers are still sent the stop command.
                                status = Result.Failed(Resources.Stop_Command_IPCError, containerDesc.ToString());
                            }
                        }
                    }
                    // Reports every running container found, unless a stop command failed.
                    status = status ?? new Result { Containers = containerResults };
                }
            }
            else
            {
                ContainerStorage containerStorage = new ContainerStorage();
                Return<ContainerMeta> maybeMeta = containerStorage.GetMatchingContainer(_containerId);
                if (maybeMeta.IsFailure)
                {
                    return maybeMeta.ToResult();
                }

                ContainerMeta meta = maybeMeta.Value;

                var rpcClient = new CmdClient(meta.Id);
                if (rpcClient.IsRunning())
                {
                    if (rpcClient.SendStopCommand())
                    {
                        stopped.Add(new ContainerSpec(meta.Name, meta.Id, null));
                        status = new Result { Container = ContainerResult.FromMeta(maybeMeta) };
                    }
                    else
                    {
                        status = Result.Failed(Resources.Stop_Command_IPCError, meta.PrintId(false));
                    }
                }
                else
                {
                    // A container that exists but is not running is a failure, and nothing is
                    // waited on.
                    status = Result.Failed(Resources.Generic_ContainerNotRunning);
                }
            }

            // Now wait until the sandbox has stopped
            foreach (var target in stopped)
            {
                if (!WaitUntilSandboxStops(lineOutput, target))
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.MandatoryError, "Timeout waiting for sandbox {0} to stop", target.Id);
                }
            }

            return status;
        }

        public static bool WaitUntilSandboxStops(LineOutput lo, ContainerSpec meta)
        {
            // This is the fast case, if the sandbox is already stopped we won't need to format the message
            string sandbox = Paths.Current.GetContainerSandboxPath(meta.Id.ToString()); // Looks like the sandbox is named after the container ID!
            string formattedMsg = String.Format(Resources.Stop_Command_Waiting, meta.ToString(true));
            return WaitUntilSandboxStops(lo, sandbox, formattedMsg);
        }

        public static bool WaitUntilSandboxStops(LineOutput lo, string sandboxPath)
        {
            // This is the fast case, if the sandbox is already stopped we won't need to format the message
            string formattedMsg = String.Format(Resources.Stop_Command_Waiting, ContainerStorage.GetContainerNameFromPath(sandboxPath));
            return WaitUntilSandboxStops(lo, sandboxPath, formattedMsg);
        }

        /// <summary>
        /// Returns true once the app session is gone. Polls every 250 ms for up to 5000 ms, lists
        /// leftover processes, then keeps polling until 10000 ms in total. Any exception is logged
        /// and the last known state decides the result.
        /// </summary>
        public static bool WaitUntilSandboxStops(LineOutput lo, string sandboxPath, string msg)
        {
            bool isRunning = true;
            try
            {
                isRunning = PelvaZa.Utils.IsAppSessionRunning(sandboxPath);
                if (!isRunning)
                {
                    // Not in a race by declaring success, because there's no progress indicator while it waits
                    return true;
                }

                int elapsedTime = 0;
                // The progress marquee is shown only when the first check finds the session still
                // running.
                using (IDisposable marquee = lo.OutputMarquee(msg))
                {
                    // can never return success here, if there's an exception, it will fall back to the next block
                    while (isRunning && (elapsedTime < stopTimeout))
                    { // 5 seconds before we give up and list the processes remaining
                        Thread.Sleep(sleepInterval);
                        elapsedTime += sleepInterval;
                        isRunning = PelvaZa.Utils.IsAppSessionRunning(sandboxPath);
                    }
                }

                if (!isRunning)
                {
                    return true;
                }
                else
                {
                    // Either we're stubborn, or something's causing an issue
                    // Output a list of processes running, then carry on!
                    ProcessDetails[] processes = _GetContainerProcesses(sandboxPath);
                    if (processes.Length > 0)
                    {
                        lo.OutputLine(Resources.Stop_Command_WaitingTimeout_Ps);
                    }
                    else
                    {
                        lo.OutputLine(Resources.Stop_Command_WaitingTimeout_Nops);
                    }

                    // List the processes on the new lines
                    foreach (var p in processes)
                    {
                        lo.OutputLine(" " + p.Pid + " " + p.Name);
                    }

                    using (IDisposable marquee = lo.OutputMarquee(msg))
                    {
                        // elapsedTime carries over from the first loop, so this adds at most 5000
                        // ms more: 20 further checks at 250 ms.
                        while (isRunning && (elapsedTime < stopGiveup))
                        {
                            Thread.Sleep(sleepInterval);
                            elapsedTime += sleepInterval;
                            isRunning = PelvaZa.Utils.IsAppSessionRunning(sandboxPath);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Info, "Exception in WaitUntilSandboxStops: {0}", e.Message);
            }

            // Stays true when the very first check throws, so an error counts as still running.
            return !isRunning;
        }

        private static ProcessDetails[] _GetContainerProcesses(string sandboxPath)
        {
            uint[] processes;
            try
            {
                // If the process ids cannot be read, an empty list is returned and the "no
                // processes" message is printed.
                processes = PelvaZa.Utils.GetAppSessionProcessIds(sandboxPath);
            }
            catch (Exception)
            {
                // Not in a race because this is outside the retry loop
                return new ProcessDetails[0];
            }

            // The first returned id is left out of the listing.
            ProcessDetails[] names = ProcessDetails.Get(processes.Skip(1).ToArray());

            return names;
        }
    }
}
