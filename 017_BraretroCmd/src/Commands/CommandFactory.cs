/*
 * Builds the fixed set of console commands the program exposes, inside a trace scope named
 * "ConsoleCommand.Get". Each call to Get creates a new array with fresh instances of every
 * command. The command-line runner therefore gets separate objects whose option fields start at
 * their defaults.
 */
using ManyConsole;

using Braretro.Common.Logging;

using System.Collections.Generic;

namespace Braretro.Cmd.Commands
{
    public static class CommandFactory
    {
        /// <summary>
        /// Returns the commands as an array typed as IEnumerable, so callers can enumerate it more
        /// than once without re-running the constructors. Registering a new command means adding
        /// one `new` expression to the list below.
        /// </summary>
        public static IEnumerable<ConsoleCommand> Get()
        {
            // The trace scope covers only building the array; it is disposed as the return leaves
            // the using block, after every constructor has run.
            using (Tracer.Current.StartTraceScope("ConsoleCommand.Get", "Creating commands"))
            { 
                 // Entries are grouped by their first letter, with some groups sharing a line; the
                 // order here is the order callers enumerate.
                 return new ConsoleCommand[]
                {
                    new AsCommand(),
                    new BuildCommand(),
                    new BuildRecipeCommand(),
                    new CheckCommand(),
                    new CommitCommand(),
                    new ConfigCommand(),
                    new ContainersCommand(),
                    new ContinueCommand(),
                    new CopyCommand(),
                    new CopyImageCommand(),
                    new DiffCommand(),
                    new ExportCommand(), new ExecuteCommand(),
                    new ForkContainerCommand(),
                    new GcCommand(),
                    new GciCommand(),
                    new GclCommand(),
                    new HistoryCommand(),
                    new ImagesCommand(),
                    new ImportCommand(),
                    new InspectCommand(),
                    new InstallContainerCommand(), new InstalledCommand(), new InstallImageCommand(),
                    new LoginCommand(),
                    new LogoutCommand(),
                    new LogsCommand(),
                    new ModelCommand(),
                    new NetstatCommand(),
                    new NewCommand(),
                    new PrecacheCommand(),
                    new ProcessListCommand(), new ProfileCommand(), new PullCommand(), new PushCommand(), new PushModelCommand(), new PushRecipeCommand(),
                    new ReleaseCommand(), new ReleasesCommand(),
                    new RemoveContainerCommand(),
                    new RemoveImageCommand(),
                    new ResumeCommand(),
                    new RevertCommand(),
                    new RunCommand(),
                    new SaveCommand(),
                    new SearchCommand(),
                    new StartCommand(),
                    new StopCommand(),
                    new SubscribeCmd(), new SubscriptionCmd(), new SubscriptionsCmd(), new SuspendCommand(),
                    new TryCommand(),
                    new UninstallContainerCommand(), new UninstallImageCmd(), new UnsubscribeCmd(),
                    new VersionCommand(), new VmCommand(), new VmsCommand()
                };
            }
        }
    }
}
