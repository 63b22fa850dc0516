/*
 * Runs one command line through ConsoleCommandDispatcher and turns the outcome into a process exit
 * code. An exception from the command is logged and either rethrown or reported through the
 * selected command. Then exit triggers run, such as temporary-directory cleanup, the user may be
 * asked to press a key, the command's output is kept in Output, and an unknown command name gets
 * suggestions.
 */
using ManyConsole;
using Braretro.Cmd.Commands;
using Braretro.Cmd.Highlight;
using Braretro.Cmd.Linq;
using Braretro.Cmd.Output;
using Braretro.Cmd.Properties;
using Braretro.Common.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Braretro.Cmd
{
    public class Executor
    {
        private readonly IEnumerable<ConsoleCommand> _commands;
        private readonly ApplicationFactory _factory;
        private readonly bool _throwExceptions;

        public CommandOutput[] Output { get; private set; }

        public Executor(ApplicationFactory factory, IEnumerable<ConsoleCommand> commands, bool throwExceptions)
        {
            _factory = factory;
            _commands = commands;
            _throwExceptions = throwExceptions;
        }

        public int Execute(string[] args)
        {
            // Starts at exit code -1 with no command and keeps that code when dispatch throws, so
            // after an exception the run counts as failed below.
            var result = new ConsoleCommandDispatcher.DispatchReturnVal(null, -1);

            try
            {
                // configuer some things that should already be set at this point
                foreach (var cmd in _commands)
                {
                    cmd.SkipsCommandSummaryBeforeRunning();
                }

                result = ConsoleCommandDispatcher.DispatchCommand(_factory, _commands, args,
                    RawOutputWriter.Current, RawOutputWriter.Current.ConsoleWidth);
                
            }
            catch (Exception e)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Critical, "Unhandled exception: {0}", e);

                if (_throwExceptions)
                {
                    // A rethrow skips everything after this block, including the exit triggers and
                    // the wait for the user.
                    throw;
                }

                var output = _factory.GetLineOutput();
                // The dispatcher's last selected command stands in for the result's command, which
                // the failed dispatch never set.
                result.Cmd = ConsoleCommandDispatcher.LastSelectedCmd;

                var cmdEx = result.Cmd as OutputCommand;
                if (cmdEx != null)
                {
                    cmdEx.HandleException(output, e);
                }
                else
                {
                    output.OutputLine(Resources.CriticalUnhandledError, e.Message);
                }
            }

            // Runs before any wait for a key, so temporary download directories are disposed even
            // while the window stays open.
            ProgramExitTriggers.TriggerEvents();

            var outputCommand = result.Cmd as OutputCommand;

            var waitForUserOnError = outputCommand != null && outputCommand.WaitAfterError;
            var waitForUserAlways = outputCommand != null && outputCommand.WaitAfterExit;
            if ((waitForUserOnError && result.ExitCode != 0) || waitForUserAlways)
            {
                try
                {
                    RawOutput.WriteLine(Resources.PressEnterToClose);
                    // ReadKey throws InvalidOperationException when input is redirected; the wait
                    // is then skipped.
                    Console.ReadKey(true);
                }
                catch (InvalidOperationException)
                {
                }
            }

            if (result.Cmd is OutputCommand)
                this.Output = (result.Cmd as OutputCommand).Output.IfNotNull(a => new[] { a }) ?? new CommandOutput[0];

            if (result.ExitCode == 9009) 
                // 9009 is exit code when cmd doesn't know command
            {
                var invalidCommand = result as ConsoleCommandDispatcher.InvalidCmdDispatch;
                if (invalidCommand != null)
                {
                    HtmlConsole.WriteLine(Resources.Command_InvalidCommand, invalidCommand.CmdString);
                    var matches = invalidCommand.BestMatches.Select(x => x.GetCommand());
                    var count = matches.Count();
                    if (count != 0)
                    {
                        if (count == 1)
                        {
                            HtmlConsole.WriteLine(Resources.Command_InvalidCommand_Hint,
                                matches.First());
                        }
                        else
                        {
                            // The separator closes and reopens the <c> markup between names, so
                            // each suggested name is marked on its own.
                            HtmlConsole.WriteLine(Resources.Command_InvalidCommand_HintMultiple,
                                string.Join("</c>, <c>", matches));
                        }
                    }
                }
            }

            LogManager.Current.Trace(LogManager.TraceLevel.Verbose, "Command return value: {0}", result.ExitCode);

            return result.ExitCode;
        }

    }
}
