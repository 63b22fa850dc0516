/*
 * Turns a startup command into StartupFile entries on the engine configuration and echoes the
 * commands in interactive mode. Only the File type is handled; any other type returns a failure.
 * Each executable goes through NormalizeStartupFile and path replacement before its entry is
 * added.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Braretro.Cmd.Output;
using PelvaZa.Config;
using Braretro.Common.Shared;

namespace Braretro.Cmd.BraretroScript.Handlers
{
    public class StartupHandler
    {
        private readonly LineOutput _lineOutput;
        private readonly ScriptFeedBack _feedback;

        public StartupHandler(LineOutput lineOutput, ScriptFeedBack feedback)
        {
            _lineOutput = lineOutput;
            _feedback = feedback;
        }

        public Return<CommandResult> Handle(BraretroScriptEngine context, StartupCommand cmd)
        {
            switch (cmd.Type)
            {
                case StartupCommand.StartupType.File:
                {
                    // An interpreted command adds only its first Cmds entry; otherwise one startup
                    // file is added per entry, all with the same trigger.
                    if (cmd.Interpreted)
                    {
                        _AddStartupFileAndSet(context, cmd.Cmds[0].Command, cmd.Cmds[0].Parameters, cmd.Trigger);
                    }
                    else
                    {
                        foreach (var c in cmd.Cmds)
                        {
                            _AddStartupFileAndSet(context, c.Command, c.Parameters, cmd.Trigger);
                        }
                    }

                    OutputResult(cmd);
                }
                    break;
                default:
                    return Return.Failed(Properties.Resources.Build_Command_Error_UnknownStartupTypeFormat1, cmd.Type);
            }

            return Return.Success<CommandResult>(null);
        }

        private void _AddStartupFileAndSet(BraretroScriptEngine context, string exe, IEnumerable<string> args, string trigger)
        {
            // The executable is normalized first, then path-replaced; the argument list is joined
            // into one command line before its path replacement.
            var startupFileP = PathReplacer.ReplacePath(NormalizeStartupFile(exe));
            var argsP = PathReplacer.ReplacePath(Util.ArgvToCommandLine(args));

            var newStartupFile = new StartupFile(context.Config, startupFileP, trigger, argsP, false, TargetArchitecture.AnyCpu);

            context.Config.StartupFiles.Add(newStartupFile);
        }

        public static string NormalizeStartupFile(string startupFile)
        {
            
            // Only the file name without extension is compared, ignoring case: "cmd",
            // "C:\Windows\CMD" and "cmd.bat" become "cmd.exe", "C:\Windows\CMD.exe" and "cmd.exe",
            // while "cmdx" is left as is.
            if (Path.GetFileNameWithoutExtension(startupFile).ToLower() == "cmd")
            {
                startupFile = Path.ChangeExtension(startupFile, "exe");
            }         

            return startupFile;
        }

        public void OutputResult(StartupCommand cmd)
        {
            if (_feedback == ScriptFeedBack.InteractiveFeedback)
            {
                _lineOutput.OutputLine(Properties.Resources.Startup_Succeeded1, _GetStartupString(cmd));
            }
        }

        private string _GetStartupString(StartupCommand cmd)
        {
            var sb = new StringBuilder();
            // Each command is prefixed with two spaces and nothing else separates them, so
            // commands a and b give "  a  b".
            foreach (var c in cmd.Cmds)
            {
                sb.Append("  ");
                sb.Append(c.ToString());
            }

            return sb.ToString();
        }
    }
}
