/*
 * Runs braretro commands inside the current process. The constructor loads the command set once.
 * Each Execute builds a new Executor over that set, returns its exit code and keeps that run's
 * Output.
 */
using System.Collections.Generic;
using ManyConsole;
using Braretro.Cmd.Commands;
using Braretro.Cmd.Output;

namespace Braretro.Cmd.BraretroProcess
{
    /// <summary>
    /// Runs braretro commands inside the current process instead of a child process.
    /// </summary>
    public class InternalBraretroProcess : IBraretroProcess
    {
        public IEnumerable<ConsoleCommand> Commands;

        public CommandOutput[] Output { get; private set; }

        public InternalBraretroProcess()
        {
            this.Commands = CommandFactory.Get();
        }

        public int Execute(string[] args)
        {
            EnvVars.HasNamedArgs();

            var executor = new Executor(new ApplicationFactory(), Commands, false);
            int exitCode = executor.Execute(args);
            // Output is null until the first Execute, and each later run replaces it.
            Output = executor.Output;
            return exitCode;
        }

        /// <summary>
        /// Nothing is started that could be stopped, so Abort has no effect.
        /// </summary>
        public void Abort() { }
    }
}
