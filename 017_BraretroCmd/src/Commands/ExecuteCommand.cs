/*
 * Runs a braretro command taken from a batch file, inside the current process. The file path and
 * extra arguments are captured during argument handling. Run then takes the first non-blank line,
 * strips wait-after flags from it, and appends the extra arguments if it starts a container. It
 * executes that command and returns its exit code, so later lines are never run.
 */
using ManyConsole;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Braretro.Cmd.BraretroProcess;
using Braretro.Common.Utility;

namespace Braretro.Cmd.Commands
{
	public class ExecuteCommand : ConsoleCommand
	{
		private string _batchFile;
		private string[] _startArgs;

		public ExecuteCommand()
		{
			IsCommand("execute", Properties.Resources.Execute_Command_ShortDescription);

			AllowsAnyAdditionalArguments(Properties.Resources.Execute_Command_AdditionalArguments);
		}

		public override ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
		{
			base.OverrideAfterHandlingArgumentsBeforeRun(remainingArguments);

			if (!RemainingArgumentsBeforeDashDash.Any())
			{
				return new ConsoleHelpError(Properties.Resources.Command_NoParams);
			}

			_batchFile = RemainingArgumentsBeforeDashDash[0].Trim();
			if (!File.Exists(_batchFile))
			{
				return new ConsoleHelpError("File doesn't exist");
			}

			// Everything after the file name, from both sides of --, is kept for start commands;
			// `execute f.bat a -- b` gives [a, b].
			_startArgs = RemainingArgumentsBeforeDashDash.Skip(1).Concat(RemainingArgumentsAfterDashDash).ToArray();
			return null;
		}

		public override int Run(string[] allArguments, string[] remainingArguments, object userData)
		{
			var internalProcess = new InternalBraretroProcess();

			foreach (var cmdLine in File.ReadAllLines(_batchFile))
			{
				var cmdArgs = _ParseCommandLine(cmdLine);
				if (cmdArgs.Length == 0) continue;

				if (_IsContainerStartCommand(cmdArgs[0]))
				{
					cmdArgs = cmdArgs.Concat(_startArgs).ToArray();
				}

				// Returns on the first line that yields arguments; -1 means the file had no such
				// line.
				return internalProcess.Execute(cmdArgs);
			}

			return -1;
		}

		private static string[] _ParseCommandLine(string cmd)
		{
			cmd = cmd.Trim();
			if (string.IsNullOrEmpty(cmd)) return new string[0];

			// Strips --wait-after-error and --wait-after-exit in any letter case, wherever they
			// appear in the line, before it is split into arguments.
			var regex = new Regex("--wait-after-(error|exit)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
			cmd = regex.Replace(cmd, "");

			return Braretro.Common.Utility.Util.CommandLineToArgs(cmd);
		}

		private static bool _IsContainerStartCommand(string cmd)
		{
			// Lowercasing makes the match case-insensitive; only the first token of the line is
			// checked.
			string[] _startCommands = {"run", "try", "new", "start", "continue"};
			return _startCommands.Contains(cmd.ToLowerInvariant());
		}
	}
}
