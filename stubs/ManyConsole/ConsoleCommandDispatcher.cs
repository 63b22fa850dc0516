// Stand-in for the ManyConsole command framework (outside code, customised form, not served):
// picks the command named by the first argument, parses its options, checks its arguments and
// runs it; prints the list of commands and a command's help.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Braretro.Common.Utility.Algo;
using Mono.Options;

namespace ManyConsole
{
    public static class ConsoleCommandDispatcher
    {
        public class DispatchReturnVal
        {
            public ConsoleCommand Cmd;
            public int ExitCode;

            public DispatchReturnVal(ConsoleCommand cmd, int exitCode)
            {
                Cmd = cmd;
                ExitCode = exitCode;
            }
        }

        /// <summary>The first argument names no command; exit code 9009 as the shell gives.</summary>
        public class InvalidCmdDispatch : DispatchReturnVal
        {
            public string CmdString;
            public IEnumerable<ConsoleCommand> BestMatches;

            public InvalidCmdDispatch(string cmdString, IEnumerable<ConsoleCommand> bestMatches) : base(null, 9009)
            {
                CmdString = cmdString;
                BestMatches = bestMatches;
            }
        }

        /// <summary>The command last chosen, so a failure can be reported by it.</summary>
        public static ConsoleCommand LastSelectedCmd { get; private set; }

        public static DispatchReturnVal DispatchCommand(object userData, IEnumerable<ConsoleCommand> commands, string[] arguments, TextWriter console, int consoleWidth)
        {
            LastSelectedCmd = null;
            if (arguments.Length == 0 || (arguments[0] == "help" && arguments.Length == 1))
            {
                ShowSummaryOfCommands(commands, console, consoleWidth);
                return new DispatchReturnVal(null, -1);
            }
            var name = arguments[0] == "help" ? arguments[1] : arguments[0];
            var cmd = commands.FirstOrDefault(c => c.Names.Contains(name, StringComparer.OrdinalIgnoreCase));
            if (cmd == null)
                return new InvalidCmdDispatch(name, BestMatches(commands, name));
            LastSelectedCmd = cmd;
            if (arguments[0] == "help")
            {
                ShowCommandHelp(cmd, console);
                return new DispatchReturnVal(cmd, -1);
            }

            cmd.OriginalArguments = arguments;
            var dashDash = Array.IndexOf(arguments, "--");
            var before = dashDash < 0 ? arguments.Skip(1) : arguments.Skip(1).Take(dashDash - 1);
            cmd.RemainingArgumentsAfterDashDash = dashDash < 0 ? new string[0] : arguments.Skip(dashDash + 1).ToArray();
            ResultMessage message;
            try
            {
                cmd.RemainingArgumentsBeforeDashDash = cmd.GetActualOptions().Parse(before).ToArray();
                var remaining = cmd.RemainingArgumentsBeforeDashDash.Concat(cmd.RemainingArgumentsAfterDashDash).ToArray();
                message = cmd.CheckArguments(remaining) ?? cmd.OverrideAfterHandlingArgumentsBeforeRun(remaining);
                if (message == null)
                {
                    if (cmd.ShowsCommandSummaryBeforeRunning)
                        console.WriteLine("Executing {0}:", cmd.GetCommand());
                    return new DispatchReturnVal(cmd, cmd.Run(arguments, remaining, userData));
                }
            }
            catch (OptionException e)
            {
                message = new ConsoleHelpError(e.Message);
            }
            console.WriteLine(message.Message);
            if (message is ConsoleHelpError)
                ShowCommandHelp(cmd, console);
            return new DispatchReturnVal(cmd, -1);
        }

        /// <summary>The visible commands nearest to the name, if near enough (two thirds of its length).</summary>
        private static List<ConsoleCommand> BestMatches(IEnumerable<ConsoleCommand> commands, string name)
        {
            var distance = new LevenshteinDistance(1, 1, 1);
            var scored = commands.Where(c => !c.Hidden)
                .Select(c => new { c, d = c.Names.Min(n => distance.getDistance(n, name)) }).ToList();
            var best = scored.Count == 0 ? 0 : scored.Min(s => s.d);
            return best > Math.Max(1, (int)(name.Length * 0.66)) ? new List<ConsoleCommand>()
                : scored.Where(s => s.d == best).Select(s => s.c).ToList();
        }

        public static void ShowSummaryOfCommands(IEnumerable<ConsoleCommand> commands, TextWriter console, int consoleWidth)
        {
            console.WriteLine("Available commands are:");
            var visible = commands.Where(c => !c.Hidden).OrderBy(c => c.GetCommand()).ToList();
            var width = visible.Max(c => string.Join("|", c.Names).Length) + 4;
            foreach (var c in visible)
            {
                var line = "    " + string.Join("|", c.Names).PadRight(width) + "- " + c.OneLineDescription;
                console.WriteLine(consoleWidth > 0 && line.Length >= consoleWidth ? line.Substring(0, consoleWidth - 1) : line);
            }
            console.WriteLine();
            console.WriteLine("Use 'help <command>' for a command's options.");
        }

        public static void ShowCommandHelp(ConsoleCommand cmd, TextWriter console)
        {
            console.WriteLine("'{0}' - {1}", string.Join("|", cmd.Names), cmd.OneLineDescription);
            if (!string.IsNullOrEmpty(cmd.LongDescription))
                console.WriteLine(cmd.LongDescription);
            console.WriteLine();
            console.WriteLine("Expected usage: {0} <options> {1}", cmd.GetCommand(), cmd.RemainingArgumentsHelpText);
            cmd.GetActualOptions().WriteOptionDescriptions(console);
        }
    }
}
