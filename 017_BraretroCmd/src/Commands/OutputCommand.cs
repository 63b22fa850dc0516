/*
 * Base class for console verbs that wraps each verb's work in one run sequence. The sealed Run
 * picks where lines go from the --format option and emits start and exit events. It switches to
 * all-users mode when asked, optionally fetches the VM runtime, calls the subclass's
 * RunWithOutput, and turns the Result into the process exit code. Subclasses declare their own
 * options in their constructors; the constructor here adds the shared options and one accepted
 * option per known environment variable. The ApplicationFactory passed as userData carries the
 * active LineOutput, which a verb may replace during its run. In json format the whole run is
 * written at the end as one serialized CommandOutput array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Forms;

using ManyConsole;
using Newtonsoft.Json;

using Braretro.Cmd.Images;
using Braretro.Cmd.Output;
using Braretro.Cmd.Properties;
using Braretro.Common;
using Braretro.Common.Import;
using Braretro.Common.Logging;

namespace Braretro.Cmd.Commands
{
    public abstract class OutputCommand : ConsoleCommand
    {
        public abstract Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput);

        /// <summary>
        /// Empty until --format is given; Run accepts only empty, 'json' or 'rpc', compared
        /// ignoring case.
        /// </summary>
        private string OutputFormat
        {
            get;
            set;
        }

        /// <summary>
        /// True until Run starts, then true only when no format was given; verbs check it before
        /// printing human-readable tables.
        /// </summary>
        public bool Interactive
        {
            get;
            private set;
        }

        public CommandOutput Output
        {
            get;
            private set;
        }

        private Dictionary<string, string> _namedArgs;
        /// <summary>
        /// Loaded from EnvVars on first read and then cached. The containerId option handler writes
        /// into this same dictionary, so that write triggers the load first.
        /// </summary>
        public Dictionary<string, string> NamedArgs {
            get {
                if (_namedArgs == null)
                {
                    _namedArgs = EnvVars.GetNamedArgs();
                }
                return _namedArgs;
            }
        }

        public bool WaitAfterExit {
            get; set; 
        }
        public bool WaitAfterError {
            get;
            set;
        }

        /// <summary>
        /// Passed to the factory's SetOffline at the start of Run; when set, rpc output does not
        /// try to create the web output.
        /// </summary>
        protected bool _offline = false;
        /// <summary>
        /// Set by --all-users; Run combines it with the TURBOAS environment variable when deciding
        /// whether to enable all-users mode.
        /// </summary>
        protected bool _asAllUsers { get; set; }

        private readonly bool _showWelcome;
        private readonly bool _quiet;
        private readonly bool _supressOutput;
        private readonly bool _requiresRuntime;
        private readonly bool _explicitOutputs;

        /// <summary>
        /// Whether the verb takes --all-users; a verb that handles all users itself says no.
        /// </summary>
        protected virtual bool HasAllUsers
        {
            get { return true; }
        }

        /// <summary>
        /// What the elevated copy waits for when --all-users restarts the verb as administrator.
        /// </summary>
        protected virtual Util.WaitAfter AllUsersWaitAfter
        {
            get { return Util.WaitAfter.WaitAfterExit; }
        }

        /// <summary>
        /// Each known environment variable is registered as a "name=" option with a no-op handler.
        /// Passing one on the command line is therefore accepted without error, and the parsed
        /// value is discarded here.
        /// </summary>
        /// <param name="showWelcome">prints the client's version line before the verb runs (plain format)</param>
        /// <param name="quiet">the verb's lines are kept in memory, not printed (plain format)</param>
        /// <param name="hasContainer">the verb acts on a container: --containerId names it as a named-argument run does</param>
        /// <param name="supressOutput">no "start" event and no exit-code line around the verb's own output</param>
        /// <param name="requiresRuntime">the VM runtime is fetched before the verb runs; the verb fails without it</param>
        /// <param name="explicitOutputs">the JSON output holds the verb's result only, not its printed lines</param>
        public OutputCommand(bool addFormatOption = true, bool showWelcome = false, bool quiet = false, bool hasContainer = false,
            bool supressOutput = false, bool requiresRuntime = false, bool explicitOutputs = false) 
        {
            _showWelcome = showWelcome;
            _quiet = quiet;
            _supressOutput = supressOutput;
            _requiresRuntime = requiresRuntime;
            _explicitOutputs = explicitOutputs;
            Interactive = true;
            OutputFormat = string.Empty;

            if (addFormatOption)
            {
                // The handler stores the raw text; it is checked only later in Run, where an
                // unsupported value stops the verb with -1.
                this.HasOption("format=", Resources.FormatHelp, v => OutputFormat = v);
            }

            this.WaitAfterExit = false;
            this.WaitAfterError = false;
            this.HasOption("wait-after-exit", Resources.Command_GenericWaitAfterExitHelp, v => this.WaitAfterExit = true);
            this.HasOption("wait-after-error", Resources.Command_GenericWaitAfterErrorHelp, v => this.WaitAfterError = true);
            if (HasAllUsers)
            {
                this.HasOption("all-users", Resources.Config_Command_AllUsers, opt => this._asAllUsers = true);
            }
            if (hasContainer)
            {
                // The value is stored as the containerId named argument, so GetNamedArg finds it
                // the same way as in a run that supplies named arguments.
                this.HasOption("containerId=", "", v => NamedArgs["containerId"] = v, true);
            }
                
            foreach (var envVar in EnvVars.All)
            {
                _HasEnvVar(envVar);
            }
        }

        void _HasEnvVar(string envVar)
        {
            this.HasOption(envVar + "=", "", v => { });
        }

        public sealed override int Run(string[] allArguments, string[] remainingArguments, object userData)
        {
            Return allUsers;
            Result result;
            var applicationFactory = userData as ApplicationFactory;
            // An unsupported format is reported through the factory's current line output and ends
            // the run with -1. This happens before any start event, all-users switch or verb code.
            if (!_SupportedOutputFormat(OutputFormat))
            {
                applicationFactory.GetLineOutput().OutputLine(Resources.OutputFormat_Unsupported1, OutputFormat);
                return -1;
            }

            Interactive = OutputFormat.Length == 0;
            applicationFactory.SetOffline(this._offline);
            
            LineOutput lineOutput;
            // json collects lines in memory for the final serialized output. rpc uses
            // RpcLineOutput, swapped for a web output when online and WebOutput.CreateIf returns
            // one. Quiet plain verbs also keep their lines in memory, and everything else prints
            // to the HTML console output.
            if (_IsJson(OutputFormat))
            {
                lineOutput = new InMemoryLineOutput();
            }
            else if (_IsRpc(OutputFormat))
            {
                lineOutput = new RpcLineOutput();
                if (!this._offline)
                {
                    var webOutput = WebOutput.CreateIf(lineOutput, applicationFactory);
                    if (webOutput != null)
                    {
                        LogManager.Current.Trace(LogManager.TraceLevel.Verbose, "Using webOutput");
                        lineOutput = webOutput;
                    }
                    else
                    {
                        LogManager.Current.Trace(LogManager.TraceLevel.Verbose, "Using rpcOutput, webOutput create returned null");
                    }
                }
            }
            else if (_quiet) // Plain format, nothing shown
            {
                lineOutput = new InMemoryLineOutput();
            }
            else // Defaults to HtmlConsoleLineOutput
            {
                lineOutput = new HtmlConsoleLineOutput();
            }
            // Stored on the factory so code reached through it writes to the same output as this
            // method.
            applicationFactory.SetLineOutput(lineOutput);

            if (!_supressOutput)
            {
                lineOutput.OutputLine(new RpcOutput { Event = "start", Args = Environment.GetCommandLineArgs() });
            }
            if (_showWelcome && Interactive)
            {
                lineOutput.OutputLine(Resources.Version_Command_OutputFormat1, Util.ClientVersion);
            }

            // All-users mode is enabled by --all-users or by TURBOAS set to 'all-users' or
            // 'allusers' in any case; a failure here becomes the result and the verb itself does
            // not run.
            allUsers = AllUsers.Enable(this._asAllUsers || 
                string.Equals(EnvVars.GetEnvVar(EnvVars.TURBOAS), "all-users", StringComparison.OrdinalIgnoreCase) || 
                string.Equals(EnvVars.GetEnvVar(EnvVars.TURBOAS), "allusers", StringComparison.OrdinalIgnoreCase), AllUsersWaitAfter);

            if (allUsers.IsFailure)
            {
                result = allUsers.ToResult();
            }
            else
            {
                // _FetchRuntimeIf returns null when no runtime is needed or the fetch worked, and
                // only then is RunWithOutput called; otherwise its failure is the result.
                result = _FetchRuntimeIf(applicationFactory) ?? this.RunWithOutput(remainingArguments, applicationFactory, lineOutput);
            }
            
            // A verb may have put a different output on the factory, so the exit-code line, exit
            // event and collected messages all go to the one in use at the end.
            lineOutput = applicationFactory.GetLineOutput();    // Make sure we have latest lineOutput

            if (result.AppExitCode != null && !_supressOutput)
            {
                lineOutput.OutputLine(Resources.Command_ExitCode, result.AppExitCode.ToString());
            }

            string errorMessage = string.Empty;
            // A nonzero exit code is logged at CriticalUserInfo: the formatted error message when
            // the result carries one, else the code itself. Only the message form is sent with the
            // exit event.
            if (result.ExitCode != 0)
            {
                if (!string.IsNullOrEmpty(result.ErrorMessage))
                {
                    errorMessage = string.Format(Resources.Command_ErrorFormat1, result.ErrorMessage);
                    Braretro.Common.Logging.LogManager.Current.Trace(Braretro.Common.Logging.LogManager.TraceLevel.CriticalUserInfo, errorMessage);
                }
                else
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.CriticalUserInfo, string.Format(Resources.Command_ErrorFormat1, result.ExitCode));
                }
            }
            // The exit event is sent even when output is suppressed, carrying the exit code as
            // text and the app exit code.
            lineOutput.OutputLine(new RpcOutput(errorMessage) { Event = "exit", Value = result.ExitCode.ToString(), AppExitCode = result.AppExitCode });

            // With explicitOutputs the messages list is empty, so json output carries only the
            // verb's Result.
            this.Output = new CommandOutput(this.GetCommand(), allArguments, result, _explicitOutputs ? new List<string>() : lineOutput.Messages);
            if (_IsJson(OutputFormat))
            {
                RawOutput.WriteLine(JsonConvert.SerializeObject(new CommandOutput[] { Output }));
            }

            // Outputs that implement IDisposable are disposed only after the last line and the
            // json text are written.
            var disposableLine = lineOutput as IDisposable;
            if (disposableLine != null)
            {
                Braretro.Common.Logging.LogManager.Current.Trace(LogManager.TraceLevel.Verbose, "Disposing lineOutput {0}", disposableLine.ToString());
                disposableLine.Dispose();
            }

            return this.Output.Result.ExitCodeOrAppExitCode();
        }

        /// <summary>
        /// For a verb that needs the VM runtime: null once the runtime is in the local repository,
        /// else the failure to show.
        /// </summary>
        private Result _FetchRuntimeIf(ApplicationFactory factory)
        {
            if (!_requiresRuntime)
            {
                return null;
            }
            try
            {
                factory.GetImageDownloader(Verbosity.Quiet).DownloadRunnableXvm();
                return null;
            }
            catch (Exception e)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Error, "Failed to fetch the VM runtime: {0}", e);
                return Result.Failed(e.Message);
            }
        }

        private bool _SupportedOutputFormat(string OutputFormat)
        {
            if (string.IsNullOrEmpty(OutputFormat))
            {
                return true;
            }
            return _IsJson(OutputFormat) || _IsRpc(OutputFormat);
        }

        private bool _IsRpc(string outputFormat)
        {
            return string.Equals(outputFormat, "rpc", StringComparison.OrdinalIgnoreCase);
        }

        private bool _IsJson(string outputFormat)
        {
            return string.Equals(outputFormat, "json", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when EnvVars reports named arguments, the same source that fills NamedArgs.
        /// </summary>
        public bool IsSpshRun()
        {
            return EnvVars.HasNamedArgs();
        }

        public string GetNamedArg(string argName, string defaultValue = null)
        {
            string value;
            if (NamedArgs.TryGetValue(argName, out value))
            {
                return value;
            }
            return defaultValue;
        }

        public void HandleException(LineOutput line, Exception ex)
        {
            // In json format the exception becomes a failed CommandOutput holding the lines
            // collected so far; otherwise it is printed as an error event.
            if (_IsJson(OutputFormat))
            {
                Output = new CommandOutput(GetCommand(), OriginalArguments, Result.Failed(ex.Message), line.Messages);
                RawOutput.WriteLine(JsonConvert.SerializeObject(new CommandOutput[] { Output }));
            }
            else
            {
                _PrintExceptionUi(line, ex);
            }
        }

        private void _PrintExceptionUi(LineOutput line, Exception ex)
        {
            // The resource format depends on the exception type. ErrorMsgException uses the plain
            // error format and logs any inner exception, IOException uses the I/O error format,
            // and any other type uses the critical unhandled-error format.
            string message = ex.Message;
            if (ex is ErrorMsgException)
            {
                message = ex.Message;
                if (ex.InnerException != null)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.CriticalUserInfo, "ErrorMessageException InnerEx: {0}", ex.InnerException);
                }
                line.OutputLine(new RpcOutput(Resources.Command_ErrorFormat1, message) { Event = "error" });
            }
            else if (ex is IOException)
            {
                line.OutputLine(new RpcOutput(Resources.Command_IOErrorFormat1, message) { Event = "error" });
            }
            else
            {
                line.OutputLine(new RpcOutput(Resources.CriticalUnhandledError, message) { Event = "error" });
            }
        }
    }
}
