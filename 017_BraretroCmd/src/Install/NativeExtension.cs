/*
 * Describes one native shell extension: its interface id, DLL paths, description, command, icon
 * and extra files. It is serialized as JSON with default-valued members left out. Create fills one
 * from a configuration's ShellExtension and splits that extension's single command string into an
 * executable and the text after it. Equals and GetHashCode cover every serialized field. SvmPath
 * is carried only in memory.
 */
using System;
using System.Linq;
using Braretro.Common.Authentication;
using Braretro.Cmd.Subscriptions;
using Braretro.Common.Logging;
using Braretro.Common.Utility;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using Braretro.Common.Shared;
using System.Runtime.Serialization;
using PelvaZa.Config;

namespace Braretro.Cmd.Install
{
    [DataContract]
    public class NativeExtension
    {
        [DataMember(Name = "iid", EmitDefaultValue = false)]
        public string IID;

        [DataMember(Name = "dllPath", EmitDefaultValue = false)]
        public string DllPath;

        [DataMember(Name = "installedDllPath", EmitDefaultValue = false)]
        public string InstalledDllPath; // This is a path on the host system

        [DataMember(Name = "description", EmitDefaultValue = false)]
        public string Description;

        [DataMember(Name = "commandExec", EmitDefaultValue = false)]
        public string CommandExec;

        [DataMember(Name = "commandParams", EmitDefaultValue = false)]
        public string CommandParams;

        [DataMember(Name = "iconPath", EmitDefaultValue = false)]
        public string IconPath;

        /// <summary>
        /// Has no DataMember, so it is neither written nor read back, and Equals and GetHashCode
        /// ignore it.
        /// </summary>
        public string SvmPath;

        /// <summary>
        /// Instances made through the constructor start with an empty array rather than null.
        /// </summary>
        [DataMember(Name = "additionalFiles", EmitDefaultValue = false)]
        public string[] AdditionalFiles = { };

        public NativeExtension() : base() { }

        /// <summary>
        /// Creates from a ShellExtension taken from a configuration
        /// </summary>
        public static NativeExtension Create(ShellExtension shellex, string svmPath)
        {
            NativeExtension ext = new NativeExtension();

            ext.DllPath = shellex.DllPath;
            // Starts as an empty string. Equals calls it directly, so it is set to a value rather
            // than left null.
            ext.InstalledDllPath = "";
            ext.IID = shellex.IID;
            ext.AdditionalFiles = shellex.AdditionalFiles.ToArray();
            ext.Description = shellex.Description;
            ext.IconPath = shellex.IconPath;

            // CommandExec and CommandParams stay null when the extension has no command.
            if (string.IsNullOrEmpty(shellex.Command) == false)
            {
                string[] splitCommands = Braretro.Common.Utility.Util.CommandLineToArgs(shellex.Command);
                ext.CommandExec = splitCommands[0];
                string commandLine = shellex.Command;
                // For Command "tool.exe /a /b", CommandExec is "tool.exe", cmdStart is 0 and
                // cmdEnd is the space at 8. CommandParams becomes " /a /b", with its leading space
                // kept.
                int cmdStart = commandLine.IndexOf(ext.CommandExec);
                int cmdEnd = commandLine.IndexOf(' ', cmdStart + ext.CommandExec.Length);
                // When no space follows the executable, as in a bare "tool.exe", the parameters
                // are empty.
                ext.CommandParams = cmdEnd < 0 ? string.Empty : commandLine.Substring(cmdEnd);
            }

            ext.SvmPath = svmPath;
            return ext;
        }

        public override bool Equals(object obj)
        {
            NativeExtension ne = obj as NativeExtension;

            if (ne == null)
            {
                return false;
            }
            else
            {
                // String fields are compared with ordinal equality. AdditionalFiles must match
                // element by element in the same order.
                return IID.Equals(ne.IID)
                    && DllPath.Equals(ne.DllPath)
                    && InstalledDllPath.Equals(ne.InstalledDllPath)
                    && Enumerable.SequenceEqual(AdditionalFiles, ne.AdditionalFiles)
                    && Description.Equals(ne.Description)
                    && CommandExec.Equals(ne.CommandExec)
                    && CommandParams.Equals(ne.CommandParams)
                    && IconPath.Equals(ne.IconPath);
            }
        }

        /// <summary>
        /// XOR combines the hashes of the same fields Equals compares, skipping nulls, so equal
        /// objects hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            int result = 0;

            if (IID != null) { result ^= IID.GetHashCode(); }
            if (DllPath != null) { result ^= DllPath.GetHashCode(); }
            if (InstalledDllPath != null) { result ^= InstalledDllPath.GetHashCode(); }
            if (AdditionalFiles != null)
            {
                foreach (string item in AdditionalFiles)
                {
                    result ^= item.GetHashCode();
                }
            }
            if (Description != null) { result ^= Description.GetHashCode(); }
            if (CommandExec != null) { result ^= CommandExec.GetHashCode(); }
            if (CommandParams != null) { result ^= CommandParams.GetHashCode(); }
            if (IconPath != null) { result ^= IconPath.GetHashCode(); }

            return result;
        }
    }
}
