using System;
using Braretro.Cmd.Commands;
using Braretro.Common.Logging;

namespace Braretro.Cmd
{
    /// <summary>
    /// braretro.exe: sets up logging, takes the --TURBO*=value arguments into the environment and
    /// runs the command the arguments name; its exit code is the program's.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            using (var log = new LogManager(LogManager.LogMode.File, null, "braretro"))
            {
                LogManager.Set(log);
                // The first use of EnvVars runs its static constructor, which reads the arguments.
                EnvVars.HasNamedArgs();
                return new Executor(new ApplicationFactory(), CommandFactory.Get(), false).Execute(args);
            }
        }
    }
}
