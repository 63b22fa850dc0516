/*
 * Converts a capture whose startup files sit under a root\Office16 folder to the flat Office16
 * layout, in one fixed order and without showing a page. It runs a filesystem import on the
 * program-files folder and rewrites startup-file and verb-target paths with the same regex. It
 * then adds named-object exceptions, drops disallowed and duplicate startup files, prunes empty
 * shortcut folders, and gives the HKLM Office registry trees write-copy isolation. The dedup pass
 * therefore sees paths that were already rewritten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using TelvoVex.CaptureSuccess.Controls;
using PelvaZa.Config;
using PelvaZa.Import;

namespace TelvoVex.CaptureSuccess.Transforms
{
    public class Office365ImportTransform : ITransform
    {
        /// <summary>
        /// Executable names that, together with the root\Office16 path, make IsNeededForConfig
        /// return true; they are compared case-insensitively against StartupFile.Name.
        /// </summary>
        private readonly HashSet<string> _officeStartupFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "EXCEL.EXE",
            "MSACCESS.EXE",
            "MSPUB.EXE",
            "ONENOTE.EXE",
            "OUTLOOK.EXE",
            "POWERPNT.EXE",
            "PROTOCOLHANDLER.EXE",
            "VISIO.EXE",
            "WINPROJ.EXE",
            "WINWORD.EXE",
        };

        /// <summary>
        /// Startup files with these names are removed in DoTransform, whatever folder they are in.
        /// </summary>
        private readonly HashSet<string> _disallowedStartupFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "AppVLP.exe",
            "DATABASECOMPARE.EXE",
            "iexplore.exe",
            "msoadfsb.exe",
            "msoasb.exe",
            "msoev.exe",
            "MSOXMLED.EXE",
            "notepad.exe",
            "ORGCHART.EXE",
            "SDXHelper.exe",
            "SETLANG.EXE",
            "SKYPESERVER.EXE",
            "SPREADSHEETCOMPARE.EXE",
        };

        private readonly List<string> _namedObjectIsolationExceptions = new List<string>()
        {
            "2bf388d5-6f8c-40a0-a7ee-996d005c4e14_office16",
            "appv-isv-appv-jitv_server",
            "c2rclientapi_server_system16",
            "clicktorun_pipeline16",
            "clicktorun_resumescenario",
            "clicktorun_system_singleinstance_16",
            "f99c425f-9135-43ed-bd7d-396de488dc53_office16",
            "office16.b1e641b5-f92b-4b82-83b7-10dc868435e8",
            "primaryword16sharedmemoryarea",
            "scenario_reset_event",
        };

        public bool IsNeededForConfig(Configuration config)
        {
            foreach (var startupFile in config.StartupFiles)
            {
                // All three checks must pass: the path contains root\Office16, the name is in the
                // list, and the default layer really holds the file once the path has gone through
                // PathReplacer.ReplacePath.
                if (_regexO365Root.IsMatch(startupFile.FullPath) && _officeStartupFiles.Contains(startupFile.Name))
                {
                    var file = config.Layers.DefaultLayer.Filesystem.GetFile(PathReplacer.ReplacePath(startupFile.FullPath));
                    if (file != null)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private const string _regexO365RootReplacement = @"\Microsoft Office\Office16\";
        private static readonly Regex _regexO365Root = new Regex(@"\\Microsoft Office\\root\\Office16\\", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public void DoTransform(Configuration config, out Page page)
        {
            page = null;

            var replacementsFileBasePath = config.FilesRootPath + @"\Default\@PROGRAMFILES@\Microsoft Office";

            // migrate E:\snapshot-path\Files\Default\@PROGRAMFILES@\Microsoft Office to
            // E:\snapshot-path\Files\Default\@PROGRAMFILES@\Microsoft Office\Office16
            ImportAppV.DoImportFromFilesystem(config, replacementsFileBasePath + "\\", null);

            // migrate startup files
            foreach (var startupFile in config.StartupFiles)
            {
                startupFile.FullPath = _regexO365Root.Replace(startupFile.FullPath, _regexO365RootReplacement);
                // Every startup file loses its default flag, not only the rewritten ones.
                startupFile.Default = false;
            }

            // migrate progid paths
            foreach (var progid in config.Layers.DefaultLayer.ProgIds)
            {
                foreach (var verb in progid.Verbs)
                {
                    verb.Target = _regexO365Root.Replace(verb.Target, _regexO365RootReplacement);
                }
            }

            // add isolation exceptions
            foreach(var exception in _namedObjectIsolationExceptions)
            {
                config.NamedObjectIsolation.AddException(new NamedObjectIsolation.RegexException(exception));
            }

            // remove disallowed and duplicate startup files
            var dupStartupFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Matches are collected first and removed afterwards, so config.StartupFiles is not
            // changed while it is being enumerated.
            var removedStartupFiles = new StartupFileCollection(config);
            foreach (var startupFile in config.StartupFiles)
            {
                var name = Path.GetFileName(startupFile.FullPath);
                // The first file with a given name survives, and any later file with that name, in
                // any case or folder, is removed; for example, a second WINWORD.EXE is dropped.
                if (_disallowedStartupFiles.Contains(name) || dupStartupFiles.Contains(name))
                {
                    removedStartupFiles.Add(startupFile);
                    continue;
                }

                dupStartupFiles.Add(name);
            }
            foreach (var startupFile in removedStartupFiles)
            {
                // ClearReferences is called on each removed file only after that file has left the
                // collection.
                if (config.StartupFiles.Contains(startupFile))
                {
                    config.StartupFiles.Remove(startupFile);
                    startupFile.ClearReferences();
                }
            }

            // shortcuts
            foreach(var shortcut in config.Layers.DefaultLayer.Shortcuts)
            {
                RemoveEmptyShortcutDirs(shortcut);
            }

            // Isolation
            _SetOfficeRegistryIso(config.Layers.DefaultLayer.Registry);
        }

        /// <summary>
        /// Prunes nested folders that end up empty, working depth first: children are cleaned
        /// before their own emptiness is checked. For A containing B containing only an empty C, C
        /// is removed from B, then B is removed from A. The folder passed in is never removed
        /// itself, and a non-folder shortcut returns at once.
        /// </summary>
        public static void RemoveEmptyShortcutDirs(Shortcut shortcut)
        {
            if (!shortcut.Folder)
            {
                return;
            }

            //
            // Recursively remove empty dirs
            //

            var outRemove = new List<Shortcut>();
            foreach (var child in shortcut.Children)
            {
                RemoveEmptyShortcutDirs(child);
                if (child.Folder && child.Children.Count == 0)
                {
                    outRemove.Add(child);
                }
            }
            foreach (var remove in outRemove)
            {
                shortcut.Children.Remove(remove);
            }
        }

        /// <summary>
        /// Only the two HKLM Office roots, native and Wow6432Node, are isolated; each whole key
        /// subtree is set to WriteCopy when its root exists.
        /// </summary>
        private static void _SetOfficeRegistryIso(VirtualRegistry reg)
        {
            //
            // HKLM
            //

            var key = reg.GetKey(@"@HKLM@\Software\Microsoft\Office");
            if (key != null)
            {
                _IsolateRecurse(key, VirtualNodeIsolation.WriteCopy);
            }

            key = reg.GetKey(@"@HKLM@\Software\Wow6432Node\Microsoft\Office");
            if (key != null)
            {
                _IsolateRecurse(key, VirtualNodeIsolation.WriteCopy);
            }
        }

        private static void _IsolateRecurse(VirtualContainerNode node, VirtualNodeIsolation isolation)
        {
            if (node == null)
            {
                return;
            }
            node.Isolation = isolation;

            foreach (var child in node.Containers)
            {
                _IsolateRecurse(child, isolation);
            }
        }
    }
}
