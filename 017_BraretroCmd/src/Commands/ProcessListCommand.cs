/*
 * Lists processes running inside containers, both as a table and as ProcessResult records. With an
 * id or prefix it covers one container; otherwise it covers every running sandbox under the
 * sandbox root. Process details are collected per sandbox and merged into one list keyed by
 * process id, then printed in pid order. Options pick the table layout (csv, no truncation or
 * long). The table is printed only in interactive runs, while the results are always returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Braretro.Common.Utility;
using Braretro.Common.Logging;

using Braretro.Cmd.Output;
using Braretro.Cmd.Containers;
using Braretro.Cmd.Images;
using Braretro.Cmd.Properties;

using ManyConsole;

namespace Braretro.Cmd.Commands
{
    public class ProcessListCommand : OutputCommand
    {
        private string _containerId;
        private bool _csv;
        private bool _noTruncate;
        private bool _long;

        public ProcessListCommand() 
            : base(true)
        {
            this.IsCommand("ps", Resources.PS_Command_ShortDescription, "");
            this.HasOption("l", Resources.PS_Command_Help_Long, v => this._long = true);
            this.HasOption("csv", Resources.Command_Help_CSV, v => this._csv = true);
            this.HasOption("no-trunc", Resources.Command_Help_NoTrunc, v => this._noTruncate = true);
            this.AllowsAnyAdditionalArguments(Resources.PS_Command_AdditionalArguments);
        }

        public override ManyConsole.ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
        {
            // Zero or one extra argument is accepted; with none, _containerId stays null and every
            // running container is listed.
            var numArguments = remainingArguments.Count();

            if (numArguments != 1 && numArguments != 0)
            {
                return new ConsoleHelpError(Resources.Command_Error_Parameters);
            }

            if (numArguments == 1)
            {
                _containerId = remainingArguments[0];
            }
            return null;
        }

        public override Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
        {
            // Keyed by pid so rows from different containers come out in pid order; each tuple
            // holds the seven column values in header order.
            SortedList<uint, Tuple<string, string, string, string, string, string, string>> lines 
                = new SortedList<uint, Tuple<string, string, string, string, string, string, string>>();

            List<ProcessResult> results;
            var storage = new ContainerStorage();
            if (!String.IsNullOrEmpty(_containerId))
            {
                var containerMetaReturn = storage.GetMatchingContainer(_containerId);

                if (containerMetaReturn.IsFailure)
                {
                    return containerMetaReturn.ToResult();
                }
                var meta = containerMetaReturn.Value;
                
                var sandboxDir = Paths.Current.GetContainerSandboxPath(meta.Id);

                // The sandbox directory is checked before the running check, so a container
                // without one gets its own message.
                if (!LongFile.DirectoryExists(sandboxDir))
                {
                    return Result.Failed(Resources.PS_Command_ContainerNotExists);
                }

                if (!Braretro.Cmd.Rpc.CmdClient.IsRunning(sandboxDir))
                {
                    return Result.Failed(Resources.Generic_ContainerNotRunning);
                }

                var procs = _GetContainerProcesses(sandboxDir);

                // With --no-trunc the full container id is shown, otherwise the shortened form.
                _FillProcessesList(lines, procs, meta.PrintId(!_noTruncate));
                results = ProcessResultFormat(procs, meta.Id);
            }
            else
            {
                var sandboxRootDir = Paths.Current.SandboxRootDir;

                results = new List<ProcessResult>();
                // A missing sandbox root leaves the results empty and leads to the 'no containers
                // running' line below.
                if (LongFile.DirectoryExists(sandboxRootDir))
                {
                    foreach (var sandboxDir in Util.GetSandboxDirs(sandboxRootDir))
                    {
                        // Sandboxes whose session is not running are skipped without any message.
                        if (!Braretro.Cmd.Rpc.CmdClient.IsRunning(sandboxDir))
                        {
                            continue;
                        }
                        var procs = _GetContainerProcesses(sandboxDir);
                        var meta = storage.TryLoad(Path.GetFileName(sandboxDir));
                        string containerId = null;
                        string printId;
                        // Without stored metadata the id is taken from the sandbox path and
                        // printed through Hash, shortened unless --no-trunc is given.
                        if (meta == null)
                        {
                            containerId = Paths.GetContainerIdFromSandboxPath(sandboxDir);
                            printId = new Hash(containerId).ToString(!this._noTruncate);
                        }
                        else
                        {
                            printId = meta.PrintId(false);
                            containerId = meta.Id;
                        }
                        _FillProcessesList(lines, procs, printId);
                        results.AddRange(ProcessResultFormat(procs, containerId));
                    }
                }
            }

            // No rows at all, whether because no container runs or because the running ones listed
            // no processes, prints the notice and returns an empty process list.
            if (lines.Count() == 0)
            {
                lineOutput.OutputLine(Resources.Command_NoContainersRunning);
                return new Result()
                {
                    Processes = new List<ProcessResult>()
                };
            }

            var t = 
                FormattedTableBuilder.WithHeaders(
                        Resources.PS_Command_Pid_Column,
                        Resources.PS_Command_Name_Column, 
                        Resources.PS_Command_Container_Column,
                        Resources.PS_Command_User_Column,
                        Resources.PS_Command_Utime_Column,
                        Resources.PS_Command_Ktime_Column,
                        Resources.PS_Command_Command_Column);

            var data = from info in lines.OrderBy(info => info.Key)
                       select new []{
                           info.Value.Item1,
                           info.Value.Item2,
                           info.Value.Item3,
                           info.Value.Item4,
                           info.Value.Item5,
                           info.Value.Item6,
                           info.Value.Item7,
                       };
            t.WithData(data.ToList());

            // Layout precedence is csv, then no-trunc, then the default, which drops columns 4, 5
            // and 6 unless -l is given; with -l alone the builder's own format stays.
            if (_csv)
            {
                t.Formatting = FormattedTableBuilder.Format.Csv;
            }
            else if (this._noTruncate)
            {
                t.Formatting = FormattedTableBuilder.Format.FixedRowFormattingNoTrunc;
            }
            else if (!this._long)
            {
                t.Formatting = FormattedTableBuilder.Format.FixedRowWithDroppedColumns(4, 5, 6);
            }

            // Non-interactive formats print no table; the process list reaches them only through
            // the Result.
            if (this.Interactive)
            {
                t.PrintTo(lineOutput);
            }

            return new Result()
            {
                Processes = results
            };
        }

        private WindowsApi.ProcessDetails[] _GetContainerProcesses(string sandboxPath)
        {
            // Session process ids for the sandbox are read, the first one in that sequence is left
            // out, and details are fetched for the rest.
            return WindowsApi.ProcessDetails.Get(PelvaZa.Utils.GetAppSessionProcessIds(sandboxPath).Skip(1).ToArray());
        }

        private void _FillProcessesList(SortedList<uint, Tuple<string, string, string, string, string, string, string>> lines, WindowsApi.ProcessDetails[] procs, string container)
        {
            foreach (var info in procs)
            {
                // User and kernel times are treated as seconds and shown as TimeSpan text, so 90
                // seconds prints as '00:01:30'.
                var utime = TimeSpan.FromSeconds(info.UserTime).ToString();
                var ktime = TimeSpan.FromSeconds(info.KernelTime).ToString();
                // SortedList.Add throws when the pid is already a key, so each pid must appear
                // only once across all listed containers.
                lines.Add(
                        info.Pid, 
                        Tuple.Create(info.Pid.ToString(), 
                            info.Name, 
                            container, 
                            info.User, 
                            utime, 
                            ktime,
                            info.CommandLine));
            }
        }

        /// <summary>
        /// Builds the returned records from the same details as the table, but carries the
        /// container id instead of the printed form.
        /// </summary>
        private List<ProcessResult> ProcessResultFormat(WindowsApi.ProcessDetails[] procs, string container)
        {
            List<ProcessResult> processList = new List<ProcessResult>();
            foreach (var info in procs)
            {
                var utime = TimeSpan.FromSeconds(info.UserTime).ToString();
                var ktime = TimeSpan.FromSeconds(info.KernelTime).ToString();
                processList.Add(new ProcessResult
                {
                    PID = info.Pid.ToString(),
                    Name = info.Name,
                    ContainerId = container,
                    User = info.User,
                    UserTime = utime,
                    KernelTime = ktime,
                    Command = info.CommandLine
                });
            }
            return processList;
        }
    }
}
