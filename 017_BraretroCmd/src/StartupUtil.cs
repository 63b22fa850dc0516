using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Braretro.Cmd.Properties;
using PelvaZa.Config;
using Braretro.Common.Logging;
using Braretro.Common.Utility;

namespace Braretro.Cmd
{
  public class Startup
  {
    public const string CmdExe = "cmd.exe";

    public string Trigger;
    public string Command;
    public string Verb;
    public string Parameters;
    public string Title;

    public Startup(string command, string verb, string parameters, string trigger, string title)
    {
      Title = title;
      Command = command;
      Verb = verb;
      Parameters = parameters;
      Trigger = trigger;
    }

    public override string ToString()
    {
      var all = new List<string> { Verb, Command, Parameters };
      return string.Join(" ", all.Where(s => !string.IsNullOrEmpty(s)));
    }
  }

  public static class StartupUtil
  {
    /// <summary>
    /// Extract the startup file that matches the trigger. Returns null if no startup files match.
    /// This is used to execute app package.
    /// </summary>
    /// <param name="svmPath"></param>
    /// <param name="trigger"></param>
    /// <returns></returns>
    public static StartupFile GetSingleStartupFromImage(string svmPath, string trigger = null)
    {
      StartupFile startupFile;
      using (Configuration config = ConfigurationLoader.Get(svmPath))
      {
        startupFile = GetSingleStartupFromImage(config, trigger);
      }
      return startupFile;
    }

    public static StartupFile GetSingleStartupFromImage(Configuration config, string trigger = null)
    {
      if (string.IsNullOrEmpty(trigger))
      {
        // With no trigger, this picks the last untagged or default startup file, so later entries
        // take precedence. It returns null when none match.
        return config.StartupFiles.LastOrDefault(s => string.IsNullOrEmpty(s.Tag) || s.Default);
      }

      // The tag comparison is ordinal and case-sensitive; a null tag never matches a non-empty
      // trigger.
      return config.StartupFiles.LastOrDefault(s => s.Tag == trigger);
    }

    /// <summary>
    /// Figures out which thing to execute, cmd.exe or matching startup file for a package.
    /// This is used to execute application package (by virtue of passing trigger), not xvm.
    /// Looks for the last startup file with a matching trigger and passes it right through.
    /// If there is no startup file, uses cmd.exe.
    /// If /c or /k are not already specified, adds /k
    /// </summary>
    /// <param name="imagePath"></param>
    /// <param name="trigger"></param>
    /// <param name="parameters"></param>
    /// <returns></returns>
    public static Startup GetStartupCommandForRun(string imagePath, string trigger, string parameters)
    {
      bool hasArguments = !string.IsNullOrEmpty(parameters);
      StartupFile match = null;
      using (Configuration config = ConfigurationLoader.Get(imagePath))
      {
        match = GetSingleStartupFromImage(config, trigger);
      }

      if (match == null)
      {
        string processName = Startup.CmdExe;
        // processName is always cmd.exe here, so the condition always holds. /k is added only when
        // parameters exist, so an empty run opens a plain interactive shell.
        if (processName.Equals(Startup.CmdExe, StringComparison.OrdinalIgnoreCase) ||
            processName.Equals(Path.GetFileNameWithoutExtension(Startup.CmdExe), StringComparison.OrdinalIgnoreCase))
        {
          if (!string.IsNullOrEmpty(parameters))
          {
            parameters = Util.AddCmdRunModifierIf(parameters, "/k");
          }
        }
        return new Startup(processName, "", parameters, trigger, null);
      }

      // When a startup file matches but no parameters were given, null is returned rather than a
      // Startup. The caller must treat null as "run the startup file as configured".
      if (!hasArguments)
      {
        return null;
      }
      // The title is taken from the first shortcut's file name when one exists, otherwise it is
      // null.
      return new Startup(match.FullPath, "", parameters, trigger, match.Shortcuts.Count > 0 ? match.Shortcuts[0].Filename : null);
    }
  }
}
