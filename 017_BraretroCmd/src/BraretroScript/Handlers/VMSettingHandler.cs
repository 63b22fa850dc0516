/*
 * Changes a VM setting on the engine for enable, disable or force-disable commands. The engine
 * keeps three collections of VmSettings values, and after changing them the handler copies their
 * contents, as name strings, into the matching metadata arrays. The property text is parsed into a
 * VmSettings value first, and an unknown name returns a failure without touching any state.
 */
using System;
using System.Linq;
using Braretro.Cmd.Output;
using PelvaZa;

namespace Braretro.Cmd.BraretroScript.Handlers
{
    public class VMSettingHandler
    {
        private readonly LineOutput _lineOutput;
        private readonly ScriptFeedBack _feedback;

        public enum Setting
        {
            Enable,
            Disable,
            ForceDisable,
        }

        public VMSettingHandler(LineOutput lineOutput, ScriptFeedBack feedback)
        {
            _lineOutput = lineOutput;
            _feedback = feedback;
        }

        public Return<CommandResult> Handle(BraretroScriptEngine context, string property, Setting setting)
        {
            VmSettings vmSetting;
            // Parsing ignores case, so "foo" and "FOO" name the same value; Enum.TryParse also
            // accepts numeric text.
            if (!Enum.TryParse(property, true, out vmSetting))
                return Return.Failed(Properties.Resources.Build_Command_Error_NoOption);

            switch (setting)
            {
                // Enable clears the setting from both disabled collections, so it also undoes an
                // earlier force-disable.
                case Setting.Enable:
                    // Local
                    context.EnabledSettings.Add(vmSetting);
                    context.DisabledSettings.Remove(vmSetting);
                    context.ForceDisabledSettings.Remove(vmSetting);
                    // Meta
                    context.Meta.EnabledVmSettings = context.EnabledSettings.Select(s => s.ToString()).ToArray();
                    context.Meta.DisabledVmSettings = context.DisabledSettings.Select(s => s.ToString()).ToArray();
                    context.Meta.ForceDisabledVmSettings = context.ForceDisabledSettings.Select(s => s.ToString()).ToArray();
                    break;
                // Disable leaves the force-disabled collection and its metadata array as they are,
                // so a force-disabled setting stays force-disabled.
                case Setting.Disable:
                    // Local
                    context.EnabledSettings.Remove(vmSetting);
                    context.DisabledSettings.Add(vmSetting);
                    // Meta
                    context.Meta.EnabledVmSettings = context.EnabledSettings.Select(s => s.ToString()).ToArray();
                    context.Meta.DisabledVmSettings = context.DisabledSettings.Select(s => s.ToString()).ToArray();
                    break;
                // Force-disable also adds the setting to the plain disabled collection.
                case Setting.ForceDisable:
                    // Local
                    context.EnabledSettings.Remove(vmSetting);
                    context.DisabledSettings.Add(vmSetting);
                    context.ForceDisabledSettings.Add(vmSetting);
                    // Meta
                    context.Meta.EnabledVmSettings = context.EnabledSettings.Select(s => s.ToString()).ToArray();
                    context.Meta.DisabledVmSettings = context.DisabledSettings.Select(s => s.ToString()).ToArray();
                    context.Meta.ForceDisabledVmSettings = context.ForceDisabledSettings.Select(s => s.ToString()).ToArray();
                    break;
            }

            // Prints the property text as the user wrote it, not the enum name, and only in
            // interactive mode.
            OutputResult(property, setting);

            return Return.Success<CommandResult>(null);
        }

        public void OutputResult(string property, Setting setting)
        {
            if (_feedback == ScriptFeedBack.InteractiveFeedback)
            {
                switch (setting)
                {
                    case Setting.Enable:
                        _lineOutput.OutputLine(Properties.Resources.VMSetting_Enable_Succeeded1, property);
                        break;
                    case Setting.Disable:
                        _lineOutput.OutputLine(Properties.Resources.VMSetting_Disable_Succeeded1, property);
                        break;
                    case Setting.ForceDisable:
                        _lineOutput.OutputLine(Properties.Resources.VMSetting_ForceDisable_Succeeded1, property);
                        break;
                }
            }
        }
    }
}
