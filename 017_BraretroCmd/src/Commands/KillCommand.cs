/*
 * Terminates other running processes that share the current process's name. By default only
 * processes in the current session are killed; the all-users option widens this to every session.
 * Each attempt is logged and echoed to the output, and a failed kill is counted without stopping
 * the loop. A closing line reports the kill and error counts, and the command returns success
 * either way.
 */
using System;
using System.Diagnostics;

using ManyConsole;

using Braretro.Cmd.Output;
using Braretro.Common.Logging;

namespace Braretro.Cmd.Commands
{
	class KillCommand : OutputCommand
	{
		protected override bool HasAllUsers
		{
			get
			{
				return false;
			}
		}

		public KillCommand() : base(true)
		{
			IsCommand("kill", Braretro.Cmd.Properties.Resources.Kill_Command_ShortDescription, "");
			HasOption("all-users", Braretro.Cmd.Properties.Resources.Kill_Command_All, opt =>
			{
				// The option only sets the base-class field; the run itself reads
				// AllUsers.Enabled.
				_asAllUsers = true;
			});
		}

		protected override Util.WaitAfter AllUsersWaitAfter
		{
			get
			{
				return Util.WaitAfter.ChildProcWaitAfterExit;
			}
		}

		public override Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
		{
			Process proc = Process.GetCurrentProcess();

			if (AllUsers.Enabled)
				LogManager.Current.Trace(LogManager.TraceLevel.Info, "Killing all proccesses with the name '{0}'", proc.ProcessName);
			else
				LogManager.Current.Trace(LogManager.TraceLevel.Info, "Killing all proccesses with the name '{0}' in session {1}", proc.ProcessName, proc.SessionId);

			int killed = 0;
			int error = 0;

			foreach (var p in Process.GetProcessesByName(proc.ProcessName))
			{
				// The current process matches its own name and is skipped so the command does not
				// end itself.
				if (p.Id != proc.Id)
				{
					string message = String.Empty;
					bool kill = false;

					// With all users enabled the session is ignored; otherwise a process in
					// another session is skipped without any message.
					if (AllUsers.Enabled)
					{
						message = string.Format(Braretro.Cmd.Properties.Resources.Kill_Command_KillFormat2, p.Id, p.SessionId);
						kill = true;
					}
					else if (p.SessionId == proc.SessionId)
					{
						message = string.Format(Braretro.Cmd.Properties.Resources.Kill_Command_KillFormat, p.Id);
						kill = true;
					}
					if (kill)
					{
						LogManager.Current.Trace(LogManager.TraceLevel.Info, message);
						lineOutput.OutputLine(message);
						try
						{
							p.Kill();
							killed++;
						}
						catch (Exception ex)
						{
							// The failure replaces the announcement message, is logged as a
							// warning, and increments error; the loop continues with the next
							// process.
							message = string.Format(Braretro.Cmd.Properties.Resources.Kill_Command_ErrorFormat, ex.Message);
							LogManager.Current.Trace(LogManager.TraceLevel.Warning, message);
							lineOutput.OutputLine(message);
							error++;
						}
					}

				}
			}

			string resultMessage = string.Format(Braretro.Cmd.Properties.Resources.Kill_Command_ResultFormat2, killed, error);
			LogManager.Current.Trace(LogManager.TraceLevel.Info, resultMessage);
			lineOutput.OutputLine(resultMessage);

			return Result.Success();
		}
	}
}
