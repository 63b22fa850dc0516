namespace Braretro.Cmd.BraretroScript.Handlers
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.IO;
    using System.Linq;
    using PelvaZa.Config;
    using Braretro.Common.Utility;
    using Braretro.Cmd.Containers;
    using Braretro.Cmd.Output;
    using Braretro.Cmd.Images;
    using Braretro.Cmd.Images.Build;
    using Braretro.Cmd.Hub;
    using Braretro.Cmd.VFS;
    using Braretro.Cmd.Properties;

    /// <summary>
    /// Runs one script command inside the script's container and turns a non-zero exit code into a
    /// failed step.
    /// </summary>
    public class CmdHandler
    {
        private Launcher _launcher;
        private bool _enableDiagnostics;

        ///
        /// Constructs the command handler
        ///
        public CmdHandler(Launcher launcher, bool enableDiagnostics)
        {
            _launcher = launcher;
            _enableDiagnostics = enableDiagnostics;
        }
        public Return<CommandResult> Handle(BraretroScriptEngine context, OutputCommand command, bool redirectOutput, bool getResult)
        {
            return Handle(context, command.Variables, command.Interpreted, command.Cmd, redirectOutput, getResult);
        }

        ///
        /// Handles the specified output command
        ///
        public Return<CommandResult> Handle(BraretroScriptEngine context, IDictionary<string, string> runtimeEnvironmentOverrides, bool interpreted, CommandLine commandLine, bool redirectOutput, bool getResult)
        {
            // Convert the runtime ContainerMeta to temporary meta
            //
            var meta = context.Meta.MemberwiseClone();
            // Launch-only settings such as AttachConsole, StartupFile and StartupVerb are set on
            // the value MemberwiseClone returned, not on context.Meta.
            meta.AttachConsole = true;
            string commandParams = string.Empty;
            //
            if (interpreted)
            {
                //
                // If this is an interpreted command, we execute cmd.exe with the
                // first parameter and subsequent parameters containing our command
                // line.
                //
                meta.StartupFile = "cmd.exe";
                commandParams = commandLine.Command;
                //
                //
                // Enclose the interpreted command in quotes since cmd.exe likes that
                //
                if (commandParams.Contains(' '))
                {
                    // Only the command word is quoted here, before the parameters are appended, so
                    // `my tool` becomes `"my tool"` and its arguments stay outside the quotes.
                    commandParams = "\"" + commandParams + "\"";
                }
                //
                if (commandLine.Parameters.Count > 0)
                {
                    commandParams += " " + Braretro.Common.Shared.Util.ArgvToCommandLine(commandLine.Parameters);
                }
                // The /c modifier is added before expansion, so %NAME% tokens in both the command
                // and its arguments are resolved against the container's variables first.
                commandParams = _ExpandEnvironmentVariables(meta, Cmd.Util.AddCmdRunModifierIf(commandParams, "/c"));
            }
            else
            {
                // Locate the proper startup file for windows mode
                //
                meta.StartupFile = _ExpandEnvironmentVariables(meta, StartupHandler.NormalizeStartupFile(commandLine.Command));
                // The startup file and its parameters are expanded separately, so a variable value
                // that holds spaces cannot move text from the file name into the arguments.
                commandParams = _ExpandEnvironmentVariables(meta, Braretro.Common.Shared.Util.ArgvToCommandLine(commandLine.Parameters));
            }
            //
            // Clear out ShellExecute
            //
            meta.StartupVerb = null;
            // Download the images
            //
            var downloadedSet = _launcher.Resolver.DownloadRunnableImageSet(
                meta.Images(true),
                DownloadedImages.Flatten(context.TemporaryImages).Select(i => i.Source.Update(null, null, null, i.Hash, null)),
                ImageFetchRule.LocalFirst,
                meta.Isolation,
                // Make sure that the named XVM is given as additional SVM such that
                // its layer is included as temporary snapshot. This is important
                // because it may contain important files such as the following when
                // created by a shell session.
                //
                //     1. Chocolatey package manager
                //     2. Authentication key from share service
                //
                meta.XvmName == null ? null : Image.FromString(meta.XvmName).Tag);
            //
            if (downloadedSet.IsFailure)
            {
                // A failed image download returns before anything is launched.
                return downloadedSet.AsFailed();
            }
            //
            // Update the RuntimeImageSet so it refers to the temporary container
            //
            downloadedSet.Value.AdditionalImagesForBraretroScript = context.ImportedSvms;
            //
            // Execute wih our initial startup file
            //
            var result = _launcher.Launch(meta, _enableDiagnostics, downloadedSet, runtimeEnvironmentOverrides, redirectOutput, ShowWindow.Default, commandParams);
            //
            if (result.IsFailure || result.ExitCode != 0)
            {
                // Any non-zero exit code fails the step, not only a failed launch; the exit code
                // goes into the message.
                return (Return<CommandResult>)Return.Failed(Resources.Build_Command_Error_ComErrorFormat1, result.ExitCode);
            }
            //
            return Return.Success<CommandResult>((getResult) ? _GetCommandResult(context.Meta): null);
        }

        /// <summary>
        /// Collects in, out and err text from the xcstream logs of the container whose Id is given.
        /// Returns null when the logs directory does not exist, and empty strings when no line
        /// matches.
        /// </summary>
        private static CommandResult _GetCommandResult(ContainerMeta meta)
        {
            var logsPath = Paths.GetLogsPathFromSandbox(Paths.Current.GetContainerSandboxPath(meta.Id));
            //
            if (!LongFile.DirectoryExists(logsPath))
            {
                return null;
            }
            //
            // Find all the xcstream files and reverse them by their create time
            //
            var sortedList = new SortedList<DateTime, string>();
            foreach (var file in LongFile.GetFilesEx(logsPath, "xcstream*"))
            {
                var time = file.Created;
                // SortedList.Add throws on a duplicate key, so files created at the same instant
                // are moved 1 ms apart: two files at 10:00:00.000 become .000 and .001.
                while (sortedList.ContainsKey(time))
                {
                    time = time.AddMilliseconds(1);
                }
                sortedList.Add(time, file.Path);
            }
            //
            // Crack the logs for in, out & err switching data
            //
            var rxLog = new Regex(@"^(\w+) (\d+) (.*)$", RegexOptions.Compiled);
            var output = new StringBuilder();
            var error = new StringBuilder();
            var input = new StringBuilder();
            //
            foreach (var log in sortedList.Reverse())
            {
                // FileShare.ReadWrite lets a log be read while another process still holds it open
                // for writing.
                using (var reader = new StreamReader(LongFile.Open(log.Value, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    // Read and checkout the first descriptor
                    //
                    reader.ReadLine();
                    //
                    while (true)
                    {
                        // The first line, read before this loop, is a descriptor and never feeds
                        // the channels.
                        var line = reader.ReadLine();
                        if (line == null)
                        {
                            break;
                        }
                        // Lines take the form "<channel> <digits> <data>". The digits are ignored,
                        // and lines that do not match or carry another channel are dropped.
                        var match = rxLog.Match(line);
                        if (match.Success)
                        {
                            var channel = match.Groups[1].Value.ToLower();
                            var data = match.Groups[3].Value;
                            if (channel == "in")
                            { input.AppendLine(data); }
                            else if (channel == "out")
                            { output.AppendLine(data); }
                            else if (channel == "err")
                            { error.AppendLine(data); }
                        }
                    }
                }
            }
            // TrimEnd removes the newline left by the last AppendLine, so "a" and "b" on out give
            // "a\r\nb".
            return new CommandResult { Input = input.ToString().TrimEnd(), Output = output.ToString().TrimEnd(), Error = error.ToString().TrimEnd() };
        }


        /// <summary>
        /// Replaces %NAME% case-insensitively with the container's values, then lets the host
        /// environment expand whatever tokens remain, including ones a container value brought in.
        /// </summary>
        private string _ExpandEnvironmentVariables(ContainerMeta meta, string s)
        {
            // Parse the XTI list of environment variables, reversed since
            // later definitions override earlier ones.
            //
            foreach (var environmentVariable in Enumerable.Reverse(meta.EnvVariables))
            {
                EnvironmentVariableEx ev = Builder.ParseEnvironmentVariable(environmentVariable);
                // Regex.Escape keeps characters in the variable name from acting as pattern
                // syntax.
                s = Regex.Replace(s, Regex.Escape("%" + ev.Name + "%"), ev.Value, RegexOptions.IgnoreCase);
            }
            // Resolve %environment variables% from within other environment variables
            // and pattern replace phase 2.
            //
            s = Environment.ExpandEnvironmentVariables(s);
            //
            return s;
        }
    }
}
