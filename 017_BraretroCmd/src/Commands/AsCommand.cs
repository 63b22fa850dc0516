/*
 * Implements the `as` command. It accepts only all-users, in any letter case, and opens an
 * elevated cmd.exe with TURBOAS set to that value. It then waits for the prompt to close and
 * returns its exit code as the result.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using Braretro.Cmd.Output;

namespace Braretro.Cmd.Commands
{
	public class AsCommand : OutputCommand
	{
		public AsCommand() : base(showWelcome: true)
		{
			IsCommand("as", "Opens a command prompt to run braretro as a different windows profile user, or as all-users");

			HasAdditionalArguments(1, "<all-users>");
		}

		public override Braretro.Cmd.Output.Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
		{
		    // Only the first extra argument is read; the constructor declared exactly one
		    // additional argument, which ManyConsole checks before Run.
		    var user = remainingArguments[0];
		    if(!string.Equals(user, "all-users", StringComparison.OrdinalIgnoreCase))
		    {
                lineOutput.OutputLine("The `as` command only supports all-users");
                return new Output.Result(-1);
            }

            lineOutput.OutputLine("Starting new command prompt as {0}", user);

            // UseShellExecute with the runas verb asks Windows for elevation; /k keeps the prompt
            // open after SET runs so later commands in it see the variable.
            var processStartInfo = new ProcessStartInfo()
		    {
                FileName = "cmd.exe",
		        Arguments = string.Format("/k SET TURBOAS={0}", user),
		        UseShellExecute = true,
                Verb = "runas"
		    };

		    try
            {
                var process = Process.Start(processStartInfo);
                process.WaitForExit();

                return new Output.Result(process.ExitCode);
            }
            catch (Win32Exception e)
            {
                // 1223 - The operation was canceled by the user.
                if(e.NativeErrorCode == 1223)
                    return Braretro.Cmd.Output.Result.Failed(e.Message);

                // Launch failures other than a declined elevation prompt propagate to the caller.
                throw;
            }
		}
	}
}
