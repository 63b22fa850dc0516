/*
 * Builds a layer's file associations from its virtual registry. Discover collects the subkeys
 * under the HKLM and HKCU Classes keys, and Import turns them into Extension and ProgId objects
 * added to the layer. Import then reads each RegisteredApplications entry into a DefaultProgram
 * with its file and URL associations. Discover must run before Import, because Import walks only
 * the node list that Discover filled. Verb commands are resolved to files in the layer's virtual
 * filesystem and registered as startup files, while icons come from DefaultIcon, CLSID or the
 * default verb's executable, with icon strings passed through the caller's path converter.
 * Indirect "@" strings are resolved by SHLoadIndirectString against the real source path of the
 * referenced file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

using Braretro.Common.Utility;
using PelvaZa.Config;
using PelvaZa.Core.Images.Icon;

namespace PelvaZa.Import
{
    /// <summary>
    /// Keeps the discovered Classes subkeys between Discover and Import; each instance works on one
    /// layer, one progress sink and one path converter.
    /// </summary>
    class FileAssociationImporter
    {
        /// <summary>
        /// Gets StartObject with each Classes subkey name as Import reaches it.
        /// </summary>
        private readonly Progress _progress;
        /// <summary>
        /// Applied to icon strings (ApplicationIcon values and DefaultIcon defaults) before they
        /// are parsed into a ResourceIcon.
        /// </summary>
        private Func<string, string> _pathConverter;
        /// <summary>
        /// Both source and sink: its Registry and Filesystem are read, and its Extensions, ProgIds,
        /// DefaultPrograms and Config.StartupFiles are added to.
        /// </summary>
        private Layer _layer;

        public FileAssociationImporter(Layer layer, Progress progress, Func<string,string> pathConverter)
        {
            _progress = progress;
            _pathConverter = pathConverter;
            _layer = layer;
        }

        /// <summary>
        /// Supplies the four Software roots (HKLM and HKCU, each with and without Wow6432Node) used
        /// to locate registered applications.
        /// </summary>
        private readonly RegistryPaths _registryPaths = new RegistryPaths();
        /// <summary>
        /// HKLM subkeys come first, then HKCU ones. Import relies on that order: a name seen again
        /// updates the earlier object, so HKCU values override HKLM values where they are set.
        /// </summary>
        private List<VirtualContainerNode> _classesNodes = new List<VirtualContainerNode>();

        /// <summary>
        /// Counts nodes from both hives, so a name present under both HKLM and HKCU counts twice.
        /// </summary>
        public int DiscoveredCount
        {
            get { return _classesNodes.Count; }
        }

        public void Discover()
        {
            // A new list rather than an appended one, so a second Discover call drops the previous
            // results.
            _classesNodes = new List<VirtualContainerNode>();

            // A hive with no Classes key is skipped; only subkeys are taken, and plain values
            // directly under Classes are ignored.
            var key = this._layer.Registry.GetKey(@"@HKLM@\Software\Classes");
            if (key != null)
                _classesNodes.AddRange(key.Containers);

            key = this._layer.Registry.GetKey(@"@HKCU@\Software\Classes");
            if (key != null)
                _classesNodes.AddRange(key.Containers);
        }

        /// <summary>
        /// Classes data comes only from the nodes Discover collected; registered applications are
        /// read fresh from the registry here.
        /// </summary>
        public void Import()
        {
            this._CreateFileAssociations();
        }

        /// <summary>
        /// Works in two passes. First it builds Extensions and ProgIds from the Classes nodes,
        /// merging duplicates by name. Then it builds one DefaultProgram per registered
        /// application, whose file associations can create or overwrite the Extensions from the
        /// first pass.
        /// </summary>
        private void _CreateFileAssociations()
        {
            try
            {
                // Keyed by name so a name met a second time, for example .txt under both hives,
                // updates the object already in the layer instead of adding a duplicate.
                var lExtensions = new LookupDictionary<Extension>();
                var lProgIds = new LookupDictionary<ProgId>();

                /* Create Extensions and ProgIds */
                foreach (VirtualKeyNode node in _classesNodes)
                {
                    // Reported before any checks, so names that end up skipped are reported too.
                    _progress.StartObject(node.Name);

                    /* These keys define the file extensions, and associated prog IDs. */
                    if (node.Name.StartsWith("."))
                    {
                        // Only a name that imported successfully is in the lookup, so the later
                        // occurrence is merged into it.
                        if (lExtensions.ContainsKey(node.Name))
                            _UpdateExtIf(node, lExtensions[node.Name]);
                        else
                        {
                            // Fails when no ProgId is found or the name is .exe or .dll. The name
                            // is then not recorded, so a later occurrence is tried as a fresh
                            // import.
                            if (_ImportExtIf(node, out var ext))
                            {
                                _layer.Extensions.Add(ext);
                                lExtensions.Add(ext.Name, ext);
                            }
                        }
                    }
                    else
                    {
                        if (lProgIds.ContainsKey(node.Name))
                            _UpdateProgIdIf(node, lProgIds[node.Name]);
                        else
                        {
                            // Succeeds only for a permitted name with a shell subkey and at least
                            // one verb whose command resolves to a virtual file.
                            if (_ImportProgIdIf(node, out var progId))
                            {
                                _layer.ProgIds.Add(progId);
                                lProgIds.Add(progId.Name, progId);
                                // Runs only after the first successful import of a name; the
                                // update path above leaves the later node's Command values in
                                // place.
                                _ClearCommandNodes(node);
                            }
                        }
                    }
                }

                /* Create Applications */
                foreach(var registered in _GetRegisteredApplications(_layer))
                {
                    // One DefaultProgram per registered application; it is added to the layer even
                    // when it ends up with no associations.
                    var defaultProgram = new DefaultProgram(_layer);

                    foreach (var subValue in registered.Node.Items)
                    {
                        if (subValue is VirtualValueNode)
                        {
                            string sValue = ((VirtualValueNode)subValue).ValueText;
                            switch (subValue.Name)
                            {
                                case "ApplicationName":
                                    // A leading '@' marks an indirect resource string. If
                                    // resolution fails it yields null, and the name then falls
                                    // back to the registration name below.
                                    if (!string.IsNullOrEmpty(sValue) && sValue[0] == '@')
                                        defaultProgram.Name = _LoadVirtualIndirectString(sValue);
                                    else
                                        defaultProgram.Name = sValue;
                                    break;
                                case "ApplicationDescription":
                                    // As with the name, a failed indirect lookup leaves the
                                    // description null; there is no fallback here.
                                    if (!string.IsNullOrEmpty(sValue) && sValue[0] == '@')
                                        defaultProgram.Description = _LoadVirtualIndirectString(sValue);
                                    else
                                        defaultProgram.Description = sValue;
                                    break;
                                case "ApplicationIcon":
                                    // Converted first, then parsed as an icon resource string.
                                    string sIconPath = _pathConverter(sValue);
                                    defaultProgram.ResourceIcon = ResourceIcon.ResourceFromRegistryString(sIconPath);
                                    break;
                                case "Hidden":
                                    // Only an exact value of 1 hides the program; 0, 2 or any
                                    // other value gives false.
                                    defaultProgram.Hidden = (((VirtualValueNode)subValue).UInt32Value == 1);
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                    // Falls back to the value name under RegisteredApplications, for example
                    // "MyEditor" when ApplicationName is missing or could not be resolved.
                    if (string.IsNullOrEmpty(defaultProgram.Name))
                        defaultProgram.Name = registered.Name;

                    // The "as" cast gives null both when the subkey is missing and when the node
                    // is not a container, and both cases skip the block.
                    var fileAssociations = registered.Node.GetNode("FileAssociations") as VirtualContainerNode;
                    if (fileAssociations != null)
                    {
                        foreach(var assoc in fileAssociations.Items)
                        {
                            if (assoc is VirtualValueNode)
                            {
                                var assocValue = ((VirtualValueNode)assoc).ValueText;
                                // Each value name is an extension and its data a ProgId. Entries
                                // with empty data, or names without a leading dot, are skipped:
                                // "txt" is rejected, while ".TXT" passes and ".DLL" is rejected.
                                if (!string.IsNullOrEmpty(assocValue) && _IsValidExtension(assoc.Name))
                                {
                                    // Create or update each of the extensions we find in this app
                                    if (lExtensions.ContainsKey(assoc.Name))
                                        lExtensions[assoc.Name].ProgId = assocValue;
                                    else
                                    {
                                        // Extensions created here have only a name and a ProgId,
                                        // with no MIME type.
                                        var ext = new Extension(_layer);
                                        ext.Name = assoc.Name;
                                        ext.ProgId = assocValue;
                                        _layer.Extensions.Add(ext);
                                        lExtensions.Add(ext.Name, ext);
                                    }

                                    // Associate this extension with this app
                                    var extension = new DefaultExtension(_layer);
                                    extension.Name = assoc.Name;
                                    extension.ProgId = assocValue;

                                    defaultProgram.Extensions.Add(extension);
                                }
                            }
                        }
                    }

                    var urlAssociations = registered.Node.GetNode("URLAssociations") as VirtualContainerNode;
                    if (urlAssociations != null)
                    {
                        foreach (var assoc in urlAssociations.Items)
                        {
                            if (assoc is VirtualValueNode)
                            {
                                var assocValue = ((VirtualValueNode)assoc).ValueText;
                                // Protocol names are not validated; only a non-empty ProgId is
                                // required.
                                if (!string.IsNullOrEmpty(assocValue))
                                {
                                    // Associate each of these protocols with this app
                                    var protocol = new DefaultProtocol(_layer);
                                    protocol.Name = assoc.Name;
                                    protocol.ProgId = assocValue;

                                    defaultProgram.Protocols.Add(protocol);
                                }
                            }
                        }
                    }

                    // Added after all of its values and associations are filled in.
                    _layer.DefaultPrograms.Add(defaultProgram);
                }
            }
            catch (Exception e)
            {
                // Logged and rethrown. Anything already added to the layer before the failure
                // stays there.
                Trace.WriteLine(String.Format("Exception while updating msi behaviors: {0}", e));
                throw e;
            }
        }

        /// <summary>
        /// Finds the file path inside an indirect resource string and resolves it in the layer's
        /// virtual filesystem. On success it returns the file's real SourcePath, plus the position
        /// and length of the path text within the input so the caller can splice in the
        /// replacement.
        /// </summary>
        internal static bool _GetIndirectStringPathIf(Layer layer, string inputString, out string outputPath, out int startIndex, out int length)
        {
            // Matches "@path,-id", optionally followed by "@x,y" or ";text"; the path may not
            // start with '{'. Group 1 is greedy, so "@C:\a,b.dll,-101" captures "C:\a,b.dll" and
            // only the last ",-101" is taken as the id.
            Regex StringIndirectRegex = new Regex(@"^@([^{].+),-?\d+(?:(?:@.+,.+)|(?:;.+))?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            // Matches the "@{...?...}" form; group 1 runs up to the last '?', so "@{A?B}" captures
            // "A".
            Regex EnvironmentVariableRegex = new Regex(@"^@{(.+)\?.+}$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

            if (!string.IsNullOrEmpty(inputString))
            {
                var match = StringIndirectRegex.Match(inputString);

                if (!match.Success)
                    match = EnvironmentVariableRegex.Match(inputString);

                if (match.Success)
                {
                    var filePath = match.Groups[1].Value;

                    // Remove quotes
                    filePath = filePath.Trim().Trim(new char[] { '"' });

                    // If the path is not a file in the virtual filesystem, the method reports
                    // failure and the caller passes the string on unchanged.
                    var file = layer.Filesystem.GetFile(filePath);
                    if (file != null)
                    {
                        // Character offset of group 1 in the input, which is 1 for the first
                        // pattern because of the leading '@'.
                        startIndex = match.Groups[1].Index;
                        length = match.Groups[1].Length;
                        outputPath = file.SourcePath;
                        return true;
                    }
                }
            }

            // Failure values: null path, with -1 for both index and length.
            outputPath = null;
            startIndex = -1;
            length = -1;
            return false;
        }

        /// <summary>
        /// Rewrites any virtual file path in the indirect string to the file's real location, then
        /// asks the shell to load the resource text. It returns null on any failure, including a
        /// nonzero result, and callers treat that null as an unresolved string.
        /// </summary>
        private string _LoadVirtualIndirectString(string inputString)
        {
            try
            {
                // The temporary file is used only when the source path contains '@', and is
                // disposed when the using block ends, after the shell call has read it.
                using (var tempFile = new TempFile())
                {
                    if (_GetIndirectStringPathIf(_layer, inputString, out string source, out int index, out int length))
                    {   // Indirect string references an actual file. We cannot give the virtualized path, so we will copy that file.
                        // The copy gets the temporary file's path, which is then used in place of
                        // the source path.
                        if (source.Contains('@'))
                        {  //SHLoadIndirectString does not support filenames containing '@' not quoted and followed by ','. See MSDN.
                            System.IO.File.Copy(source, tempFile.FilePath, true);
                            source = tempFile.FilePath;
                        }
                        // Swaps the captured path text, including any quotes, for the real path.
                        // For example, "@\"C:\\v\\r.dll\",-5" becomes "@" followed by the source
                        // path and ",-5".
                        inputString = inputString.Replace(inputString.Substring(index, length), source);
                    }

                    // Output buffer of 1024 characters; its capacity is passed as the buffer
                    // length in characters.
                    var resultBuffer = new StringBuilder(1024);
                    // The return value is an HRESULT, and zero means the text was loaded into the
                    // buffer.
                    int result = SHLoadIndirectString(inputString, resultBuffer, resultBuffer.Capacity, IntPtr.Zero);
                    if (result == 0)
                        return resultBuffer.ToString();
                    else
                        throw new Exception(string.Format("SHLoadIndirectString returned error: {0}", result));
                }
            }
            catch (Exception e)
            {
                // Logs the string as rewritten so far, which may already contain the real path.
                Trace.WriteLine(string.Format("Error while attempting to load indirect string '{0}': {1}", inputString, e));
                return null;
            }
        }

        /// <summary>
        /// Unicode entry point of the shell string loader, called only from
        /// _LoadVirtualIndirectString.
        /// </summary>
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int SHLoadIndirectString(string pszSource, StringBuilder pszOutBuf, int cchOutBuf, IntPtr ppvReserved);


        /// <summary>
        /// Reads the RegisteredApplications values under each of the four Software roots. Each
        /// value's text is a key path, which is resolved against the Software roots of the same
        /// hive with the first existing key winning. An application listed under both plain
        /// Software and Wow6432Node is returned once per listing.
        /// </summary>
        private IEnumerable<RegisteredApplication> _GetRegisteredApplications(Layer layer)
        {
            var registeredApplications = new List<RegisteredApplication>();

            foreach(var softwarePath in _registryPaths.Software)
            {
                var registeredAppPath = _registryPaths.GetRegisteredApplications(softwarePath);
                var registeredAppKey = layer.Registry.GetKey(registeredAppPath);
                if (registeredAppKey != null)
                {
                    // Only value nodes count; each value name becomes the application's
                    // registration name.
                    var valueNodesSoftwarePath = registeredAppKey.Items.OfType<VirtualValueNode>();
                    foreach (var valueNode in valueNodesSoftwarePath)
                    {
                        VirtualContainerNode key = null;
                        // Text before the first backslash, for example "@HKLM@", so lookups stay
                        // within the hive that registered the application.
                        var softwarePathRoot = softwarePath.Substring(0, softwarePath.IndexOf('\\'));
                        // For a value "Software\Foo\App" found in HKLM, this tries
                        // "@HKLM@\Software\Foo\App" and then
                        // "@HKLM@\Software\Wow6432Node\Foo\App", following the order of the roots
                        // list.
                        foreach (var possiblePath in _registryPaths.Software.Where(path => path.Substring(0, path.IndexOf('\\')).Equals(softwarePathRoot)))
                        {
                            var absolutePath = _registryPaths.GetAbsoluteRegisteredApplication(possiblePath, valueNode.ValueText);
                            key = layer.Registry.GetKey(absolutePath);
                            if (key != null)
                            {
                                break;
                            }
                        }

                        if (key != null)
                        {
                            registeredApplications.Add(new RegisteredApplication()
                            {
                                Name = valueNode.Name,
                                Node = key
                            });
                        }
                        else
                        {
                            // Unresolvable registrations are logged and left out rather than
                            // failing the import.
                            Trace.WriteLine(string.Format("Could not find registered application key: {0}", valueNode.GetFullPath()));
                        }
                    }
                }
            }

            return registeredApplications;
        }

        /* True if ext has a valid extension we want to import. Not .exe or .dll (used by Class) */
        private static bool _IsValidExtension(string ext)
        {
            // Needs a leading dot, and the .exe and .dll comparison ignores case, so "txt" and
            // ".DLL" are both rejected.
            return ext.StartsWith(".") && !".exe".Equals(ext, StringComparison.InvariantCultureIgnoreCase) && !".dll".Equals(ext, StringComparison.InvariantCultureIgnoreCase);
        }

        /* Removes the command value of each verb that has a Command node, as it causes conflicts */
        private static void _ClearCommandNodes(VirtualKeyNode nodeProgId)
        {
            // A ProgId without a shell key has no verbs, so there is nothing to clear.
            var nodeShell = nodeProgId.GetKey("shell");
            if (nodeShell == null)
                return;

            // Every verb subkey under shell is visited, and verbs without a Command subkey are
            // left alone.
            foreach (VirtualKeyNode nodeVerb in nodeShell.Containers)
            {
                var nodeCommand = nodeVerb.GetKey("Command");
                if (nodeCommand != null)
                {
                    // The value looked up is named "command" inside the Command subkey, separate from
                    // the default value that holds the real command line.
                    var strCommand = nodeCommand.GetValue("command");
                    if (strCommand != null)
                        strCommand.RemoveSelf();
                }
            }
        }

        /// <summary>
        /// Merges a later node into an existing Extension. The node is imported again, and only its
        /// non-empty ProgId and MimeType are copied, so an HKCU entry without a Content Type keeps
        /// the HKLM one.
        /// </summary>
        private void _UpdateExtIf(VirtualKeyNode nodeExtUpdate, Extension ext)
        {
            if (_ImportExtIf(nodeExtUpdate, out var extUpdating))
            {
                if (!string.IsNullOrEmpty(extUpdating.ProgId)) { ext.ProgId = extUpdating.ProgId; }
                if (!string.IsNullOrEmpty(extUpdating.MimeType)) { ext.MimeType = extUpdating.MimeType; }
            }
        }

        private bool _ImportExtIf(VirtualKeyNode nodeExt, out Extension ext)
        {
            // Null unless every check passes.
            ext = null;

            if (!_GetProgIdForExtension(nodeExt, out var strProgId))
            {
                Trace.WriteLine(String.Format(@"Extension found with no ProgId: {0}", nodeExt.Name));
                return false;
            }

            // Don't accept .exe or .dll files as the extension
            if (string.Compare(nodeExt.Name, ".exe", true) == 0 || string.Compare(nodeExt.Name, ".dll", true) == 0)
                return false;

            // Built only after both checks pass.
            ext = new Extension(_layer);
            ext.Name = nodeExt.Name;
            ext.ProgId = strProgId;

            // Taken from the Content Type value of the extension key.
            ext.MimeType = nodeExt.GetStringValue("Content Type");

            return true;
        }

        /* Gets the ProgId for the given node. First checks the default value, then looks at the OpenWithProgIds key. */
        private bool _GetProgIdForExtension(VirtualKeyNode nodeExt, out string progId)
        {
            // The default value is the usual source, for example "txtfile" for .txt.
            progId = nodeExt.GetDefaultValue();
            if (!string.IsNullOrEmpty(progId))
                return true;

            /* Could not find the prog id at default, try in OpenWithProgIds listing */
            var nodeProgIds = nodeExt.GetKey("OpenWithProgIds");
            // Fallback: the value names under OpenWithProgIds are ProgIds, and their data is
            // ignored.
            if (nodeProgIds != null && nodeProgIds.Items.Count > 0)
            {
                foreach (VirtualValueNode subValue in nodeProgIds.Items)
                {
                    // The first non-empty name wins, which skips the unnamed default value.
                    if (!string.IsNullOrEmpty(subValue.Name))
                    {
                        progId = subValue.Name;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Merges a later node into an existing ProgId by importing it again. The icon and
        /// description are copied only when present, but UrlProtocol is always overwritten, so a
        /// later entry without "URL Protocol" clears the flag.
        /// </summary>
        private void _UpdateProgIdIf(VirtualKeyNode nodeProgId, ProgId progId)
        {
            if (_ImportProgIdIf(nodeProgId, out var progIdSource))
            {
                // Only update these defaults if they are not-null
                if (progIdSource.ResourceIcon != null) progId.ResourceIcon = progIdSource.ResourceIcon;
                if (!string.IsNullOrEmpty(progIdSource.Description)) progId.Description = progIdSource.Description;
                progId.UrlProtocol = progIdSource.UrlProtocol;

                /* Update the verbs */
                foreach (var verb in progIdSource.Verbs)
                {
                    // Verbs are matched by name against the existing ProgId.
                    var verbTarget = progId.GetVerbByName(verb.Name);
                    if (verbTarget != null)
                    {
                        // This verb already exists, update the properties it newly declares
                        if (!string.IsNullOrEmpty(verb.CommandName)) verbTarget.CommandName = verb.CommandName;
                        // Like CommandName, Target and Arguments are copied only when non-empty,
                        // so older values survive a partial redefinition.
                        if (!string.IsNullOrEmpty(verb.Target)) verbTarget.Target = verb.Target;
                        if (!string.IsNullOrEmpty(verb.Arguments)) verbTarget.Arguments = verb.Arguments;
                    }
                    else
                    {
                        // This verb does not exist, create it
                        progId.Verbs.Add(verb);
                        // Needed because the verb was built with the discarded source ProgId as
                        // its parent.
                        verb.Parent = progId;
                    }
                }
            }
        }

        private bool _ImportProgIdIf(VirtualKeyNode nodeProgId, out ProgId progId)
        {
            progId = null;
            // Names that are empty, start with '.', or are in the ignore list are not ProgIds
            // here.
            if (!_IsValidProgIdName(nodeProgId.Name)) { return false; }

            var nodeShell = nodeProgId.GetKey("shell");
            // Without a shell key there can be no verbs, so the node is not treated as a ProgId.
            if (nodeShell == null)
                return false;

            progId = new ProgId(_layer);

            progId.Name = nodeProgId.Name;

            // The default value of a ProgId key is its description, for example "Text Document".
            progId.Description = nodeProgId.GetDefaultValue();
            progId.ResourceIcon = _GetIcon(_layer.Registry, nodeProgId);
            // Only the value's presence matters; an empty "URL Protocol" value still sets the
            // flag.
            progId.UrlProtocol = nodeProgId.GetValue("URL Protocol") != null;

            bool bVerbAdded = false;

            // Names the default verb. If it is empty or matches no verb, no verb is marked
            // default.
            string strDefaultVerb = nodeShell.GetDefaultValue();

            foreach (VirtualKeyNode nodeVerb in nodeShell.Containers)
            {
                // Verbs whose command does not resolve to a virtual file are skipped without
                // stopping the others.
                if (_ParseVerbNode(nodeVerb, out VirtualFileNode targetNode, out string strArgs))
                {
                    Verb verb = new Verb(_layer, progId);
                    verb.Name = nodeVerb.Name;
                    // For example, a default of "Open" marks the verb "open" as default.
                    verb.Default = nodeVerb.Name.Equals(strDefaultVerb, StringComparison.OrdinalIgnoreCase);

                    // The verb's display text, which may be an indirect "@" string.
                    string commandName = nodeVerb.GetDefaultValue();
                    if (!string.IsNullOrEmpty(commandName) && commandName[0] == '@')
                        verb.CommandName = _LoadVirtualIndirectString(commandName);
                    else
                        verb.CommandName = commandName;

                    // Looked up by virtual path, so several verbs or ProgIds launching the same
                    // file share one startup file entry.
                    var startupFilePath = targetNode.GetFullPath();
                    var startupFileInstance = _layer.Config.StartupFiles.GetStartupFileFromPath(startupFilePath);
                    if (startupFileInstance == null)
                    {
                        // Tagged with the file name without its extension, made unique; for
                        // example, "app" comes from "...\app.exe".
                        startupFileInstance = new StartupFile(_layer.Config, startupFilePath,
                                    _layer.Config.StartupFiles.CreateUniqueTag(Path.GetFileNameWithoutExtension(startupFilePath)), null, false);
                        _layer.Config.StartupFiles.Add(startupFileInstance);
                    }

                    // Verbs point at the startup file's path rather than the raw command text.
                    verb.Target = startupFileInstance.FullPath;
                    verb.Arguments = strArgs;

                    progId.Verbs.Add(verb);

                    bVerbAdded = true;
                }
            }

            // If no verb resolved, the half-built ProgId is dropped, so callers never add a ProgId
            // without verbs.
            if (!bVerbAdded)
                progId = null;

            return bVerbAdded;
        }

        /* Returns true if the given name is a valid ProgId name, given Microsoft's ignored conventions and our ignore rules. */
        private static bool _IsValidProgIdName(string progId)
        {
            // The ignore list compares ignoring case, so "FOLDER" is rejected like "Folder".
            return !string.IsNullOrEmpty(progId) && !progId.StartsWith(@".") && !_IgnoredProgIds.Contains(progId);
        }

        /* ProgId names we do not want to import. Most are names reserved by Microsoft: http://msdn.microsoft.com/en-us/library/windows/desktop/cc144175(v=vs.85).aspx
         * The others are custom from our perspective (e.g., we don't want to touch mailto)
         */
        private static readonly HashSet<string> _IgnoredProgIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase) 
        {
            "*", "exefile", "dllfile", "mailto", "AllFileSystemObjects", "Directory", "Folder", "Drive", "Network", "NetShare", 
            "NetServer", "Printers", "AudioCD", "DVD"
        };

        /// <summary>
        /// Splits a verb's command line into a file in the virtual filesystem and the argument text
        /// after it. Unquoted paths with spaces are handled by joining tokens until a file is
        /// found. It returns false when there is no command, no tokens, or no file match.
        /// </summary>
        private bool _ParseVerbNode(VirtualKeyNode verbNode, out VirtualFileNode targetNode, out string args)
        {
            targetNode = null;
            args = null;

            var nodeCommand = verbNode.GetKey("command");
            if (nodeCommand == null)
                return false;

            // The empty name selects the default value, which holds the command line.
            var valCommand = nodeCommand.GetValue("");
            if (valCommand == null)
                return false;

            var strCommand = valCommand.ValueText;
            if (string.IsNullOrEmpty(strCommand))
                return false;

            // Parse the command string in a way that mimics CreateProcess()
            var strTokens = Util.CommandLineToArgs(strCommand);
            // Null when the command line yields no tokens.
            var strExeTest = strTokens.FirstOrDefault();
            if (strExeTest == null)
                return false;

            // The first token alone is tried first; this is what matches quoted paths.
            targetNode = _layer.Filesystem.GetFile(strExeTest);

            // If an executable contains spaces and is not in quotes, it's possible (but improper) to call it without quotes.
            // To find out which tokens actually belong to the path, we need to evolve the tokens until at least get a hit on a valid path.
            int v;
            int indexOfExe = -1;
            // Each pass checks the current candidate before extending it. For "C:\Program
            // Files\App\app.exe %1", "C:\Program" misses, the join "C:\Program Files\App\app.exe"
            // hits on the next pass, and indexOfExe becomes 2. A match on the last join leaves
            // indexOfExe at -1.
            for (v = 1; v < strTokens.Length; v++)
            {
                if (targetNode != null)
                {
                    indexOfExe = v;
                    break;
                }

                strExeTest = strExeTest + ' ' + strTokens[v];
                targetNode = _layer.Filesystem.GetFile(strExeTest);
            }

            if (targetNode != null)
            {
                // Arguments are taken only when the loop recorded a match. A single-token command,
                // or one matched only after joining every token, gets null arguments.
                if (indexOfExe > 0 && indexOfExe < strTokens.Length)
                {
                    // Finds where the file text ends in the raw command. For "\"C:\a b\app.exe\"
                    // %1" this is the closing quote, which the next step skips, leaving "%1" after
                    // the trim.
                    var startOfArgs = strCommand.IndexOf(strExeTest) + strExeTest.Length;
                    if (strCommand[startOfArgs] == '"')
                        startOfArgs++;
                    // Guards the range, so a file name ending the command leaves the arguments
                    // null.
                    if (startOfArgs > 0 && startOfArgs < strCommand.Length)
                        args = strCommand.Substring(startOfArgs).Trim();
                }

                return true;
            }
            else
            {
                // Verb key, then shell, then the ProgId key; its name is used only in the log
                // message.
                var nodeProgId = verbNode.Parent.Parent;
                Trace.WriteLine(string.Format(@"Could not find corresponding virtual filesystem node for potential ProgID '{0}' with verb '{1}' with command '{2}'",
                    nodeProgId.Name, verbNode.Name, strCommand));
                return false;
            }
        }

        /* Get the icon for the given node in the given registry */
        private ResourceIcon _GetIcon(VirtualRegistry registry, VirtualKeyNode progIdNode)
        {
            // Tries, in order: the ProgId's DefaultIcon, the DefaultIcon of its CLSID in the
            // virtual HKCU and then HKLM, the same key in the host's real registry, and finally
            // the executable of the default verb. It returns null if none of these gives an icon.
            VirtualKeyNode defaultIconKey = progIdNode.GetKey("DefaultIcon");
            if (defaultIconKey != null)
            {
                ResourceIcon icon = _GetIconFromDefaultValue(defaultIconKey);
                if (icon != null)
                    return icon;
            }

            var nodeCLSID = progIdNode.GetKey("CLSID");
            if (nodeCLSID != null)
            {
                var valueCLSID = nodeCLSID.GetValue("");
                if (valueCLSID != null)
                {
                    // Used as-is in the key path, for example as "{...}" inside
                    // "CLSID\{...}\DefaultIcon".
                    var strCLSID = valueCLSID.AnyStringValue;

                    /* Try looking in the virtual registry HKCU */
                    defaultIconKey = registry.GetKey(string.Format(@"@HKCU@\SOFTWARE\Classes\CLSID\{0}\DefaultIcon", strCLSID));
                    ResourceIcon icon;
                    if (defaultIconKey != null)
                    {
                        icon = _GetIconFromDefaultValue(defaultIconKey);
                        if (icon != null)
                            return icon;
                    }

                    /* Try looking in the virtual registry HKLM */
                    defaultIconKey = registry.GetKey(string.Format(@"@HKLM@\SOFTWARE\Classes\CLSID\{0}\DefaultIcon", strCLSID));
                    if (defaultIconKey != null)
                    {
                        icon = _GetIconFromDefaultValue(defaultIconKey);
                        if (icon != null)
                            return icon;
                    }

                    /* Try accessing it the normal registry */
                    string strIconPath = string.Format(@"SOFTWARE\Classes\CLSID\{0}\DefaultIcon", strCLSID);
                    // Reads the real registry of the machine running the import, current user
                    // before local machine.
                    var normalKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(strIconPath);
                    if (normalKey == null)
                        normalKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(strIconPath);
                    if (normalKey != null)
                    {
                        // A null or non-string default value gives no icon.
                        string strIcon = normalKey.GetValue("") as string;
                        icon = (strIcon != null) ? _GetIconFromDefaultValue(strIcon) : null;
                        if (icon != null)
                            return icon;
                    }
                }
            }

            var shellKey = progIdNode.GetKey("shell");
            if (shellKey != null && shellKey.Containers.Any())
            {
                string verbName = shellKey.GetDefaultValue(); //value to identify default verb
                if (string.IsNullOrEmpty(verbName))
                    verbName = "open"; //open is the default Windows if there is no verb listed
                // An empty shell default means "open". If that verb is missing, the first verb key
                // is used instead.
                var openKey = shellKey.GetKey(verbName);
                if (openKey == null)
                    openKey = (VirtualKeyNode)shellKey.Containers.First();

                var commandKey = openKey.GetKey("command");
                if (commandKey != null)
                {
                    string strCommand = commandKey.GetDefaultValue();
                    if (!string.IsNullOrEmpty(strCommand))
                    {
                        // Only the first token, the program path, is used as the icon source.
                        string[] tokens = Util.CommandLineToArgs(strCommand);
                        ResourceIcon icon = _GetIconFromDefaultValue(tokens.First());
                        if (icon != null)
                            return icon;
                    }
                }
            }

            return null;
        }


        /// <summary>
        /// Reads the key's unnamed default value; a key without one gives no icon.
        /// </summary>
        private ResourceIcon _GetIconFromDefaultValue(VirtualKeyNode nodeKey)
        {
            var valueNode = nodeKey.GetValue(string.Empty);
            if (valueNode != null)
                return _GetIconFromDefaultValue(valueNode.AnyStringValue);

            return null;
        }

        private ResourceIcon _GetIconFromDefaultValue(string sValue)
        {
            // The path is converted first and its environment variables expanded afterwards, so
            // "%SystemRoot%" left by the converter is still expanded.
            return ResourceIcon.ResourceFromRegistryString(Environment.ExpandEnvironmentVariables(_pathConverter(sValue)));
        }

        /// <summary>
        /// Builds the registry path strings for the two hives used by the importer.
        /// </summary>
        private class RegistryPaths
        {
            private readonly string[] _classes;
            private readonly string[] _software;

            public RegistryPaths()
            {
                var roots = new string[] { @"@HKLM@\Software", @"@HKCU@\Software" };
                // Gives, in order, HKLM\Software, HKCU\Software, HKLM\Software\Wow6432Node and
                // HKCU\Software\Wow6432Node.
                _software = roots.Concat(
                    roots.Select((rootPath) => { return Path.Combine(rootPath, @"Wow6432Node"); })
                ).ToArray();

                // "@HKLM@\Software\Classes" and "@HKCU@\Software\Classes".
                _classes = roots.Select((rootPath) => { return Path.Combine(rootPath, @"Classes"); }).ToArray();
            }

            public IEnumerable<string> Software { get { return _software; } }
            public IEnumerable<string> Classes { get { return _classes; } }

            public string GetRegisteredApplications(string softwarePath)
            {
                // For example, "@HKCU@\Software" gives "@HKCU@\Software\RegisteredApplications".
                return Path.Combine(softwarePath, @"RegisteredApplications");
            }

            public string GetAbsoluteRegisteredApplication(string softwarePath, string relativePath)
            {
                string test = relativePath;
                if (test.StartsWith(@"Software\", StringComparison.OrdinalIgnoreCase))
                {
                    test = test.Substring(@"Software\".Length);
                }
                return Path.Combine(softwarePath, test);
            }
        }

        /// <summary>
        /// Pairs a registration's value name with the resolved application key that Import reads
        /// values and associations from.
        /// </summary>
        private struct RegisteredApplication
        {
            public string Name;
            public VirtualContainerNode Node;
        }
    }
}
