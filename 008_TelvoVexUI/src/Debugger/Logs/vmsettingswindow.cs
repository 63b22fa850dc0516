/*
 * Shows the VM settings flag words as text, modally or not. LogsUtil.ResolveVmFlags splits both
 * words into their flag lists, and each list is printed under its hex header.
 */
namespace TelvoVex.UI.Debugger.Logs
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using PelvaZa.Config;

    public static class VmSettingsWindow
    {
        public static void ShowDialog(Window owner, uint flags, ulong flagsEx)
        {
            TextWindow.ShowDialog(owner, "Virtual Machine Settings", _ResolveFlags(flags, flagsEx));
        }

        public static void Show(Window owner, uint flags, ulong flagsEx)
        {
            TextWindow.Show(owner, "Virtual Machine Settings", _ResolveFlags(flags, flagsEx));
        }

        private static string _ResolveFlags(uint flags, ulong flagsEx)
        {
            List<ConfigStreamerBinary.VmFlag> flagList;
            List<ConfigStreamerBinary.VmFlagEx> flagExList;

            LogsUtil.ResolveVmFlags(flags, flagsEx, out flagList, out flagExList);

            var lines = new List<string>();
            lines.Add(string.Format("VM Settings Flags: 0x{0:X}", flags));
            // Each basic flag is printed as its eight-digit hex value and then its name, for
            // example 00000004 for a value of 4.
            flagList.ForEach(f => lines.Add(string.Format("{0} - {1}", ((uint)f).ToString("X8"), f.ToString())));

            lines.Add(string.Empty);

            // Extended flags use sixteen hex digits to match their 64-bit width, and a blank line
            // separates the two sections.
            lines.Add(string.Format("VM Extended Settings Flags: 0x{0:X}", flagsEx));
            flagExList.ForEach(f => lines.Add(string.Format("{0} - {1}", ((ulong)f).ToString("X16"), f.ToString())));

            return string.Join("\n", lines);
        }
    }
}
