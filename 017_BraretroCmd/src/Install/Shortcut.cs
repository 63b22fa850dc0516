using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using PelvaZa.Config;
using Braretro.Common.Utility;

using System.ComponentModel;
using Braretro.Common.Logging;

namespace Braretro.Cmd.Install
{
    /// <summary>
    /// Describes a Windows program or document shortcut.
    /// </summary>
    [DataContract]
    public class Shortcut
    {
        /// <summary>
        /// Full path to the shortcut file location.
        /// </summary>
        [DataMember(Name = "filePath")]
        public string FilePath;

        /// <summary>
        /// Path to target executable or document.
        /// </summary>
        [DataMember(Name = "targetPath")]
        public string TargetPath;

        /// <summary>
        /// Command-line arguments for target (optional).
        /// </summary>
        [DataMember(Name = "targetParams")]
        public string[] TargetParameters;

        /// <summary>
        /// Full path to icon file, or null if resource is used for icon image.
        /// </summary>
        [DataMember(Name = "iconPath")]
        public string IconPath;

        /// <summary>
        /// Desired Window state of target (SW_SHOWNORMAL or SW_SHOWMINNOACTIVE).
        /// </summary>
        [DataMember(Name = "style")]
        public int WindowStyle;

        /// <summary>
        /// Tooltip description for the shortcut.
        /// </summary>
        [DataMember(Name = "desc")]
        public string Description;

        /// <summary>
        /// Icon taken from the installer data; it is not serialized, so it is lost once the
        /// shortcut is reloaded from a manifest unless SaveIcon has written it to IconPath first.
        /// </summary>
        private PelvaZa.Core.Images.Icon.ResourceIcon _resourceIcon;

        /// <summary>
        /// True when an icon is available either as an unsaved resource or as a saved file path.
        /// </summary>
        public bool HasIcon()
        {
            return _resourceIcon != null || (!string.IsNullOrEmpty(IconPath));
        }

        public Shortcut()
        {
        }

        /// <summary>
        /// Creates a Shortcut data value.
        /// </summary>
        /// <param name="filePath">Path to the shortcut file to create</param>
        public Shortcut(string filePath)
        {
            this.FilePath = filePath;
        }

        /// <summary>
        /// Creates a Shortcut data value based on a Config.MsiShortcut instance.
        /// </summary>
        public static Shortcut Create(MsiShortcut s, bool allUsers)
        {
            var result = new Shortcut();
            // The installer path starts with a root key such as "Shortcuts\Desktop"; appending
            // ".lnk" before mapping yields the final shortcut file name under the real folder.
            result.FilePath = _MapShortcutPath(s.GetFullPath() + ".lnk", allUsers);
            // An unmapped or unknown root folder gives no shortcut at all, so callers must skip
            // null.
            if (string.IsNullOrEmpty(result.FilePath)) return null;
            result.WindowStyle = s.ShowCmd;
            result.Description = s.Description;
            string args = s.Arguments;
            if (s.Target != null)
            {
                result.TargetPath = s.Target.FullPath;
                if (string.IsNullOrEmpty(args))
                {
                    // The target's own command line is used only when the installer entry gives no
                    // explicit arguments.
                    args = s.Target.CommandLine;
                }
            }
            // Never leaves TargetParameters null; an empty array means no arguments.
            result.TargetParameters = string.IsNullOrEmpty(args) ? new string[0] : Braretro.Common.Utility.Util.CommandLineToArgs(args);
            result._resourceIcon = s.ResourceIcon;
            return result;
        }

        /// <summary>
        /// Maps a path such as "Shortcuts\Desktop\App.lnk" to "&lt;desktop dir&gt;\App.lnk".
        /// Returns null when the root is unknown or has no folder, for example SendTo for all
        /// users.
        /// </summary>
        private static string _MapShortcutPath(string shortcutPath, bool allUsers)
        {
            var rootFolderMapping = new Dictionary<string, string>()
            {
                { "Shortcuts\\Desktop", Shortcuts.GetDesktopDir(allUsers) },
                { "Shortcuts\\Programs Menu", Shortcuts.GetProgramsDir(allUsers) },
                { "Shortcuts\\SendTo", Shortcuts.GetSendToDir(allUsers) }
            };
            foreach (var pair in rootFolderMapping)
            {
                if (shortcutPath.StartsWith(pair.Key, StringComparison.OrdinalIgnoreCase))
                {
                    if (string.IsNullOrEmpty(pair.Value))
                    {
                        LogManager.Current.Trace(LogManager.TraceLevel.Verbose, "Shortcut root folder '{0}' not mapped for '{1}'", pair.Key, shortcutPath);
                        return null;
                    }
                    // The remainder keeps its leading backslash, so plain concatenation gives a
                    // well-formed path.
                    return pair.Value + shortcutPath.Substring(pair.Key.Length);
                }
            }
            LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Unknown shortcut root folder for '{0}'", shortcutPath);
            return null;
        }

        /// <summary>
        /// Writes the resource icon to disk and records the path, so the icon survives
        /// serialization. It does nothing when there is no resource icon.
        /// </summary>
        public void SaveIcon(string path)
        {
            if (_resourceIcon == null) return;
            _resourceIcon.CreateIcoFile(path);
            IconPath = path;
        }
    }
}
