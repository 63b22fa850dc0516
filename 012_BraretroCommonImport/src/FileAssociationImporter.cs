/*
 * Discover gathers the child keys of the layer's machine and user Software\Classes keys, and
 * Import turns them into MsiExtension and MsiProgId entries added straight to the layer. Keys
 * whose names start with "." become extensions, and the rest become ProgIds only if they pass
 * validation. A repeated name merges into the entry already made, with non-empty later values
 * winning. Import then reads each RegisteredApplications list and uses every listed application's
 * FileAssociations values to set or create extension ProgIds. ProgId icons come from DefaultIcon,
 * then CLSID DefaultIcon keys (layer, then host registry), then the default verb's executable.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using PelvaZa.Config;
using Braretro.Common.Utility;
using Braretro.Common.Logging;
using PelvaZa.Core.Images.Icon;

namespace Braretro.Common.Import
{
    /// <summary>
    /// Turns the captured Software\Classes keys into package extensions and ProgIds; Discover must
    /// run before Import, or Import sees an empty list.
    /// </summary>
    class FileAssociationImporter
    {
        /// <summary>
        /// Receives one StartObject call per classes key during Import.
        /// </summary>
        private readonly Progress _progress;

        /// <summary>
        /// Maps a registry path string to a usable path before environment variables are expanded;
        /// used only when resolving icon strings.
        /// </summary>
        private Func<string, string> _pathConverter;
        private LogManager _logger;

        private Layer _layer;
        /// <summary>
        /// Filled by Discover and replaced on each call. Machine keys come before user keys, so on
        /// a name clash the user key is handled second and its non-empty values overwrite.
        /// </summary>
        private List<VirtualContainerNode> _classesNodes = new List<VirtualContainerNode>();

        /// <summary>
        /// Counts raw classes keys, including ones Import later skips, so it can be larger than the
        /// number of entries created.
        /// </summary>
        public int DiscoveredCount { get { return _classesNodes.Count; } }
        private readonly RegistryPaths _registryPaths = new RegistryPaths();

        public FileAssociationImporter(Layer layer, LogManager logger, Progress progress, 
            Func<string, string> pathConverter)
        {
            _progress = progress;

            _logger = logger;
            _pathConverter = pathConverter;

            _layer = layer;
        }

        public void Discover()
        {
            // discover class nodes that are valid for import
            _classesNodes = new List<VirtualContainerNode>();

            // A missing hive key is skipped, so Discover can end with an empty list and Import
            // does nothing.
            var classesNodeHklm = _layer.Registry.GetKey("@HKLM@\\Software\\Classes");
            if (classesNodeHklm != null)
            { _classesNodes.AddRange(classesNodeHklm.Containers); }

            var classesNodeHkcu = _layer.Registry.GetKey("@HKCU@\\Software\\Classes");
            if (classesNodeHkcu != null)
            { _classesNodes.AddRange(classesNodeHkcu.Containers); }
        }

        public void Import()
        {
            _CreateFileAssociations();
        }

        private void _CreateFileAssociations()
        {
            try
            {
                // These name indexes hold only the entries this run creates, so a second Import
                // call would add duplicates to the layer.
                var dictExts = new LookupDictionary<MsiExtension>();
                var dictProgIds = new LookupDictionary<MsiProgId>();

                foreach (VirtualKeyNode classesNode in _classesNodes)
                {
                    _progress.StartObject(classesNode.Name);

                    // /////////////////////////////////////////////
                    // extensions
                    if (classesNode.Name.StartsWith("."))
                    {
                        // A second key with the same extension name (for example ".txt" under both
                        // hives) updates the first entry instead of adding another.
                        if (dictExts.ContainsKey(classesNode.Name))
                        {
                            _UpdateExtIf(classesNode, dictExts[classesNode.Name]);
                        }
                        else
                        {
                            MsiExtension ext;
                            if (_ImportExtIf(classesNode, out ext))
                            {
                                _layer.MsiExtensions.Add(ext);
                                dictExts.Add(ext.Name, ext);
                            }
                        }

                        // Extension keys never fall through to ProgId handling.
                        continue;
                    }

                    // /////////////////////////////////////////////
                    // proginds
                    if(dictProgIds.ContainsKey(classesNode.Name))
                    {
                        _UpdateProgIdIf(classesNode, dictProgIds[classesNode.Name]);
                    }
                    else
                    {
                        // skip classes nodes that lack a 'shell' key
                        MsiProgId progId;
                        if (_ImportProgIdIf(classesNode, out progId))
                        {
                            _layer.MsiProgIds.Add(progId);
                            dictProgIds.Add(progId.ProgIdName, progId);

                            // Command values are removed only when a ProgId is first imported;
                            // keys merged through _UpdateProgIdIf keep theirs.
                            _ClearCommandNodes(classesNode);
                        }
                    }
                    
                } // for each classes node

                // Resolves up to four roots (machine and user Software, each plain and under
                // Wow6432Node); paths with no container node are dropped by OfType.
                var softwareNodes = _registryPaths.Software.Select(path => _layer.Registry.GetNode(path)).OfType<VirtualContainerNode>().ToArray();
                // Each RegisteredApplications key lists applications as values whose text is a
                // registry path to that application's capability data.
                foreach (var appsNode in _registryPaths.Software.Select(swPath => _layer.Registry.GetKey(_registryPaths.GetRegisteredApplications(swPath))).Where(regAppNode => regAppNode != null))
                {
                    foreach (var node in appsNode.Items)
                    {
                        if (node is VirtualValueNode)
                        {
                            var val = ((VirtualValueNode)node).ValueText;
                            // Values with empty text point to nothing and are skipped.
                            if (!string.IsNullOrEmpty(val))
                            {
                                foreach (var appsNodes in softwareNodes)
                                {
                                    // The value text is looked up from the root of each software
                                    // node's tree, so the same application path is tried once per
                                    // resolved software root and can be applied more than once.
                                    var appNode = (appsNodes.GetRootNode() as VirtualContainerNode).GetNode(val) as VirtualContainerNode;
                                    if (appNode != null)
                                    {
                                        var extsNode = appNode.GetNode("FileAssociations") as VirtualContainerNode;
                                        if (extsNode != null)
                                        {
                                            foreach (var ext in extsNode.Items)
                                            {
                                                if (ext is VirtualValueNode)
                                                {
                                                    var progId = ((VirtualValueNode)ext).ValueText;
                                                    // Only names starting with "." other than .exe and
                                                    // .dll are accepted, the same exclusion _ImportExtIf
                                                    // applies to classes keys.
                                                    if (!string.IsNullOrEmpty(progId) && _IsValidExtension(ext.Name))
                                                    {
                                                        if (dictExts.ContainsKey(ext.Name))
                                                        {
                                                            // An application's association replaces the ProgId
                                                            // taken from the classes key, but leaves its MIME
                                                            // type alone.
                                                            dictExts[ext.Name].ProgId = progId;
                                                        }
                                                        else
                                                        {
                                                            // An extension named only by an application gets no
                                                            // MIME type.
                                                            var msiExt = new MsiExtension(_layer.Config);
                                                            msiExt.Name = ext.Name;
                                                            msiExt.ProgId = progId;
                                                            _layer.MsiExtensions.Add(msiExt);
                                                            dictExts.Add(msiExt.Name, msiExt);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Entries already added to the layer before the failure stay there; the exception
                // is logged at verbose level and thrown on to the caller.
                _logger.Trace(LogManager.TraceLevel.Verbose, "Exception while updating msi behaviors: {0}", e);
                throw e;
            }
        }

        /// <summary>
        /// Builds absolute application key paths from each RegisteredApplications list, keeping
        /// only keys that exist in the layer.
        /// </summary>
        private IEnumerable<VirtualContainerNode> _GetRegisteredApplications(Layer layer)
        {
            var retval = new List<VirtualContainerNode>();
            foreach (var swPath in _registryPaths.Software)
            {
                string regAppPath = _registryPaths.GetRegisteredApplications(swPath);

                var regAppNode = layer.Registry.GetKey(regAppPath);
                if (regAppNode != null)
                {
                    foreach(var appEntry in regAppNode.Items.OfType<VirtualValueNode>())
                    {
                        // Text such as "Software\X\Capabilities" under "@HKCU@\Software" becomes
                        // "@HKCU@\Software\X\Capabilities".
                        var sAppPath = _registryPaths.GetAbsoluteRegisteredApplication(swPath, appEntry.ValueText);

                        var appNode = layer.Registry.GetKey(sAppPath);
                        if (appNode != null)
                        {
                            retval.Add(appNode);
                        }
                    }
                }
            }

            return retval;
        }

        /// <summary>
        /// Case-insensitive for the two excluded names but not for the leading dot check.
        /// </summary>
        private static bool _IsValidExtension(string ext)
        {
            return ext.StartsWith(".")
                && !".exe".Equals(ext, StringComparison.InvariantCultureIgnoreCase)
                && !".dll".Equals(ext, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Only the value named "command" inside the verb's Command subkey is removed; the subkey
        /// and its default value are kept.
        /// </summary>
        private static void _ClearCommandNodes(VirtualKeyNode nodeProgId)
        {
            var nodeShell = nodeProgId.GetKey("shell");
            if (nodeShell == null)
            { return; }

            foreach (VirtualKeyNode verb in nodeShell.Containers)
            {
                var nodeCommand = verb.GetKey("Command");
                if (nodeCommand != null)
                {
                    var nodeCommandValue = nodeCommand.GetValue("command");
                    if (nodeCommandValue != null)
                    {
                        nodeCommandValue.RemoveSelf();
                    }
                }
            }
        }

        /// <summary>
        /// Merges a repeated extension key: the incoming key is parsed the same way as a new one,
        /// and only its non-empty ProgId and MIME type overwrite the existing entry.
        /// </summary>
        private void _UpdateExtIf(VirtualKeyNode nodeExtUpdate, MsiExtension ext)
        {
            MsiExtension nextExt;
            if (_ImportExtIf(nodeExtUpdate, out nextExt))
            {
                if (!string.IsNullOrEmpty(nextExt.ProgId))
                {
                    ext.ProgId = nextExt.ProgId;
                }

                if (!string.IsNullOrEmpty(nextExt.MimeType))
                {
                    ext.MimeType = nextExt.MimeType;
                }
            }
        }

        /// <summary>
        /// Returns false, leaving ext null, when no ProgId is found (logged as a warning) or the
        /// name is .exe or .dll in any case.
        /// </summary>
        private bool _ImportExtIf(VirtualKeyNode nodeExt, out MsiExtension ext)
        {
            ext = null;

            string sProgId;
            if (!_GetProgIdForExtension(nodeExt, out sProgId))
            {
                _logger.Trace(LogManager.TraceLevel.Warning, "Extension found with no ProgId: {0}", nodeExt.Name);
                return false;
            }
            
            if (string.Compare(nodeExt.Name, ".exe", true) == 0
                || string.Compare(nodeExt.Name, ".dll", true) == 0)
            {
                return false;
            }

            ext = new MsiExtension(_layer.Config);
            ext.Name = nodeExt.Name;
            ext.ProgId = sProgId;
            // The "Content Type" value becomes the MIME type.
            ext.MimeType = nodeExt.GetStringValue("Content Type");
            return true;
        }

        /// <summary>
        /// Prefers the key's default value; otherwise takes the name of the first value under
        /// OpenWithProgIds with a non-empty name.
        /// </summary>
        private bool _GetProgIdForExtension(VirtualKeyNode nodeExt, out string progId)
        {
            progId = nodeExt.GetDefaultValue();
            if(!string.IsNullOrEmpty(progId))
            {
                return true;
            }
                
            var nodeProgIds = nodeExt.GetKey("OpenWithProgIds");
            if (nodeProgIds != null && nodeProgIds.Items.Count > 0)
            {
                // Items are cast to value nodes, so this relies on OpenWithProgIds holding only
                // values.
                foreach (VirtualValueNode valueProgId in nodeProgIds.Items)
                {
                    if (!string.IsNullOrEmpty(valueProgId.Name))
                    {
                        progId = valueProgId.Name;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Merges a repeated ProgId key: a non-null icon and non-empty description replace the old
        /// ones, and verbs are matched by name.
        /// </summary>
        private void _UpdateProgIdIf(VirtualKeyNode nodeProgId, MsiProgId progId)
        {
            MsiProgId nextProgId;
            if (_ImportProgIdIf(nodeProgId, out nextProgId))
            {
                // /////////////////////////////
                // update icon
                if (nextProgId.ResourceIcon != null)
                {
                    progId.ResourceIcon = nextProgId.ResourceIcon;
                }

                // /////////////////////////////
                // update description
                if (!string.IsNullOrEmpty(nextProgId.Description))
                {
                    progId.Description = nextProgId.Description;
                }

                // /////////////////////////////
                // update verbs
                foreach (var verb in nextProgId.Verbs)
                {
                    var existingVerb = progId.GetVerbByName(verb.Name);
                    if (existingVerb != null)
                    {
                        if (!string.IsNullOrEmpty(verb.CommandName))
                        {
                            // An existing verb keeps its Default flag; only a non-empty command
                            // name is copied.
                            existingVerb.CommandName = verb.CommandName;
                        }
                    }
                    else
                    {
                        progId.Verbs.Add(verb);
                        // The verb was created with the incoming ProgId as parent, so it is
                        // re-pointed at the entry it now belongs to.
                        verb.Parent = progId;
                    }
                }
            }
        }

        /// <summary>
        /// Succeeds only for keys that pass _IsValidProgIdNode and have a shell key; the
        /// description is the key's default value.
        /// </summary>
        private bool _ImportProgIdIf(VirtualKeyNode nodeProgId, out MsiProgId progId)
        {
            progId = null;

            if (!_IsValidProgIdNode(nodeProgId))
            {
                return false;
            }

            var nodeShell = nodeProgId.GetKey("shell");
            if (nodeShell == null)
            { 
                return false; 
            }

            progId = new MsiProgId(_layer.Config);
            progId.ProgIdName = nodeProgId.Name;
            progId.Description = nodeProgId.GetDefaultValue();
            progId.ResourceIcon = _GetIcon(_layer.Registry, nodeProgId);

            // determine the command to open with
            var openVerb = nodeShell.GetDefaultValue();
            foreach (VirtualKeyNode verbNode in nodeShell.Containers)
            {
                // commands are specified with multiple verbs
                var verb = new MsiVerb(_layer.Config, progId);
                verb.Name = verbNode.Name;
                verb.Default = verbNode.Name.Equals(openVerb, StringComparison.OrdinalIgnoreCase);

                // The verb key's own default value becomes the command name; target and arguments
                // are left null here.
                verb.CommandName = verbNode.GetDefaultValue();
                verb.Target = null;
                verb.Arguments = null;

                progId.Verbs.Add(verb);
            }

            return true;
        }
        
        /// <summary>
        /// A ProgId is accepted when its name passes _IsValidProgIdName and at least one verb's
        /// command default value starts with a path that exists in the layer's file system.
        /// </summary>
        private bool _IsValidProgIdNode(VirtualContainerNode progIdNode)
        {
            // skip ignored nodes
            if (!_IsValidProgIdName(progIdNode.Name)) { return false; }
                
            var shellNode = progIdNode.GetNode("shell") as VirtualContainerNode;
            if (shellNode == null) { return false; }

            // make sure the command executes something valid
            foreach(var verbNode in shellNode.Containers.OfType<VirtualContainerNode>())
            {
                var commandNode = verbNode.GetNode("command") as VirtualContainerNode;
                if (commandNode != null)
                {
                    // The empty name selects the command key's default value.
                    var verb = commandNode.GetNode("") as VirtualValueNode;
                    if (verb != null)
                    {
                        var command = verb.ValueText;
                        if (!string.IsNullOrEmpty(command))
                        {
                            // Only the first parsed argument is checked; for a command such as
                            // "C:\App\a.exe" "%1" that is the executable path.
                            var commandExec = Util.CommandLineToArgs(command).FirstOrDefault();
                            if (commandExec != null)
                            {
                                if(_layer.Filesystem.GetNode(commandExec) != null)
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Rejects empty names, extension-like names starting with "." and any name in
        /// _IgnoredProgIds.
        /// </summary>
        private bool _IsValidProgIdName(string progId)
        {
            return (!string.IsNullOrEmpty(progId))
                && !progId.StartsWith(".")
                && !_IgnoredProgIds.Contains(progId);
        }

        // all progIds that should not be imported
        private static readonly HashSet<string> _IgnoredProgIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // dynamically generated from file extension
            "*", "exefile", "dllfile",

            // dynamically generated depending on what mail reader is defined
            "mailto",

            // special shell objects that should not be touched
            "AllFileSystemObjects", "Directory", "Folder", "Drive", "Network", "NetShare", "NetServer", "Printers", "AudioCD", "DVD"
        };

        /// <summary>
        /// Tries icon sources in a fixed order and returns the first that yields an icon, or null
        /// when none does.
        /// </summary>
        private ResourceIcon _GetIcon(VirtualRegistry registry, VirtualKeyNode progIdNode)
        {
            #region DefaultIcon key

            // attempt to fetch from a DefaultIcon key
            var nodeIcon = progIdNode.GetKey("DefaultIcon");
            if (nodeIcon != null)
            {
                var icon = _GetIconFromDefaultValue(nodeIcon);
                if (icon != null)
                {
                    return icon;
                }
            }

            #endregion

            #region CLSID Default Icon

            var nodeClsId = progIdNode.GetKey("CLSID");
            if (nodeClsId != null)
            {
                // the clsid should be specified as a default string
                var nodeClsIdValue = nodeClsId.GetValue("");
                if (nodeClsIdValue != null)
                {
                    // The CLSID text is placed directly into the lookup paths.
                    var clsId = nodeClsIdValue.AnyStringValue;

                    // look in the user and computer hives.
                    nodeIcon = registry.GetKey(string.Format(@"@HKCU@\SOFTWARE\Classes\CLSID\{0}\DefaultIcon", clsId));
                    if (nodeIcon != null)
                    {
                        var icon = _GetIconFromDefaultValue(nodeIcon);
                        if (icon != null)
                        {
                            return icon;
                        }
                    }

                    nodeIcon = registry.GetKey(string.Format(@"@HKLM@\SOFTWARE\Classes\CLSID\{0}\DefaultIcon", clsId));
                    if (nodeIcon != null)
                    {
                        var icon = _GetIconFromDefaultValue(nodeIcon);
                        if (icon != null)
                        {
                            return icon;
                        }
                    }

                    // we cannot find a config for the icon, so attempt to use the native method
                    var basePath = string.Format(@"SOFTWARE\Classes\CLSID\{0}\DefaultIcon", clsId);

                    // Reads the machine running this code rather than the layer, user hive first,
                    // then machine hive.
                    var klm = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(basePath);
                    if (klm == null)
                    {
                        klm = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(basePath);
                    }

                    if (klm != null)
                    {
                        // Only a string default value is used; other value types are ignored.
                        var iconValue = klm.GetValue("") as string;
                        var iconNative = iconValue != null ? _GetIconFromDefaultValue(iconValue) : null;
                        if (iconNative != null)
                        {
                            return iconNative;
                        }
                    }
                }
            }

            #endregion

            #region Command Executable

            // attempt to fetch from the command executable
            var nodeVerbs = progIdNode.GetKey("shell");
            if (nodeVerbs != null && nodeVerbs.Containers.Any())
            {
                // Picks the shell's default verb, then "open", then the first verb key if the
                // named one is absent.
                var verbName = nodeVerbs.GetDefaultValue();
                if (string.IsNullOrEmpty(verbName))
                {
                    verbName = "open";
                }

                var nodeVerb = nodeVerbs.GetKey(verbName);
                if (nodeVerb == null)
                {
                    nodeVerb = (VirtualKeyNode)nodeVerbs.Containers.First();
                }

                var nodeCommand = nodeVerb.GetKey("command");
                if (nodeCommand != null)
                {
                    // use the first file from the command in order to resolve any associated icon
                    var sCommand = nodeCommand.GetDefaultValue();
                    if (!string.IsNullOrEmpty(sCommand))
                    {
                        // The first parsed token is the executable path used as the icon source.
                        var args = CommandLineParser.Parse(sCommand);
                        var icon = _GetIconFromDefaultValue(args.First());
                        if(icon != null)
                        {
                            return icon;
                        }
                    }
                }
            }

            #endregion

            return null;
        }

        /// <summary>
        /// Reads the key's default value as a string and resolves it; a key with no default value
        /// gives null.
        /// </summary>
        private ResourceIcon _GetIconFromDefaultValue(VirtualKeyNode nodeKey)
        {
            var valueIcon = nodeKey.GetValue(string.Empty);
            if (valueIcon != null)
            {
                return _GetIconFromDefaultValue(valueIcon.AnyStringValue);
            }

            return null;
        }

        private ResourceIcon _GetIconFromDefaultValue(string sValue)
        {
            // The converter runs before environment variables are expanded, so it sees the raw
            // text, for example "%SystemRoot%\a.dll,1", with its variables still unexpanded.
            return ResourceIcon.ResourceFromRegistryString(Environment.ExpandEnvironmentVariables(_pathConverter(sValue)));
        }

        /// <summary>
        /// Builds registry path strings with Path.Combine, so parts are joined with a backslash.
        /// </summary>
        private class RegistryPaths
        {
            private readonly string[] _classes;
            private readonly string[] _software;

            public RegistryPaths()
            {
                var software = new[] { @"@HKLM@\Software", @"@HKCU@\Software" };
                // Order is machine Software, user Software, then the Wow6432Node form of each.
                _software = software.Concat(software.Select(rootPath => System.IO.Path.Combine(rootPath, "Wow6432Node"))).ToArray();
                _classes = software.Select(rootPath => System.IO.Path.Combine(rootPath, "Classes")).ToArray();
            }

            public IEnumerable<string> Software { get { return _software; } }
            public IEnumerable<string> Classes { get { return _classes; } }

            public string GetRegisteredApplications(string softwarePath)
            {
                return System.IO.Path.Combine(softwarePath, "RegisteredApplications");
            }

            public string GetAbsoluteRegisteredApplication(string softwarePath, string relativePath)
            {
                var trimPath = relativePath;
                // Strips a leading "Software\" (any case) so the relative path is not doubled
                // under softwarePath.
                if (trimPath.StartsWith("Software\\", StringComparison.OrdinalIgnoreCase))
                {
                    trimPath = trimPath.Substring("Software\\".Length);
                }

                return System.IO.Path.Combine(softwarePath, trimPath);
            }
        }
    }
}
