/*
 * Turns AppV extension XML into shortcut, file extension and ProgId entries on the default layer
 * of a Configuration. ImportExtensions dispatches each child element on its Category attribute.
 * Shortcuts reuse or create a StartupFile for their target, and file type associations yield an
 * MsiExtension plus an MsiProgId with its verbs. Paths go through Pathing.ReplacePathTokens, so
 * Pathing.LoadPathTokens must have run first or bracketed tokens stay unexpanded. Icons come from
 * _GetOrExtractIcon, whose cache the caller owns and can share across calls, so a file that yields
 * an icon is read only once.
 */
using System.Xml.Linq;
using System.Collections.Generic;
using System.IO;

using Microsoft.Win32;

using PelvaZa.Config;
using Braretro.Common.Utility;
using Braretro.Common.Logging;
using PelvaZa.Core.Images.Icon;

namespace Braretro.Common.Import.AppV
{
    public class ConfigurationImporter
    {
        /// <summary>
        /// Each child of xml is one extension, handled in its own try block. A failure, including a
        /// missing Category attribute (which throws when its Value is read), is logged, and the
        /// loop continues with the next child. Entries already added to config before the failure
        /// remain.
        /// </summary>
        public static void ImportExtensions(XElement xml, Configuration config, Dictionary<string, ResourceIcon> iconCache)
        {
            foreach (XElement extXml in xml.Elements())
            {
                XAttribute categoryAttr = extXml.Attribute("Category");
                // Child lookups use the extension element's own namespace, so Shortcut, File and
                // similar names must be in that same namespace to be found.
                XNamespace ns = extXml.Name.Namespace;

                try
                {
                    // Category values are matched exactly and case-sensitively; anything else
                    // reaches the default branch and is only logged.
                    switch (categoryAttr.Value.ToString())
                    {
                        case "AppV.Shortcut":
                            {
                                XElement shortcutXml = extXml.Element(ns + "Shortcut");
                                // A shortcut extension without a Shortcut child is skipped without
                                // logging.
                                if (shortcutXml == null)
                                    break;

                                string path;
                                if (!XmlUtil.TryGetXElementValue(shortcutXml, ns, "File", out path))
                                {
                                    ImportLog.LogInfo("Skipping shortcut with missing File value");
                                    break;
                                }

                                // Example: "[{Common Programs}]\Tool\Tool.lnk" becomes
                                // "@PROGRAMSCOMMON@\Tool\Tool.lnk" before the node lookup.
                                path = Pathing.ReplacePathTokens(path);

                                // The node is looked up by the resolved path with the second
                                // argument true; a null result skips the rest of this shortcut.
                                MsiShortcut node = config.Layers.DefaultLayer.MsiShortcuts.GetNodeFromPath(path, true);
                                if (node == null)
                                    break;

                                node.Folder = false;
                                // For "@PROGRAMSCOMMON@\Tool\Tool.lnk" Filename becomes "Tool",
                                // which is also the name given to a startup file created below.
                                node.Filename = Path.GetFileNameWithoutExtension(path);

                                string target;
                                if (XmlUtil.TryGetXElementValue(shortcutXml, ns, "Target", out target))
                                {
                                    string resolved = Pathing.ReplacePathTokens(target);

                                    // Reusing an existing startup file with the same path lets
                                    // several shortcuts to one executable share a single entry.
                                    // Only when none matches is a new x86 entry created and added
                                    // to config.
                                    node.Target = config.StartupFiles.GetStartupFileFromPath(resolved);
                                    if (node.Target == null)
                                    {
                                        StartupFile startupFile = new StartupFile(config, 
                                            Pathing.ReplacePathTokens(resolved),
                                            node.Filename,
                                            null,
                                            false,
                                            TargetArchitecture.x86);

                                        config.StartupFiles.Add(startupFile);
                                        node.Target = startupFile;
                                    }

                                    // can assume this will always point to an executable
                                    ResourceIcon resIcon = _GetOrExtractIcon(Path.Combine(config.GetFilesPathForLayer(config.Layers.DefaultLayer.Name), node.Target.FullPath), iconCache);
                                    // The icon source is the target's FullPath joined under the
                                    // default layer's files folder; Path.Combine returns FullPath
                                    // unchanged when it is rooted. A null icon leaves the node's
                                    // ResourceIcon as it was.
                                    if (resIcon != null)
                                        node.ResourceIcon = resIcon;
                                }

                                // Arguments, ShowCommand and Description are optional and are read
                                // whether or not a Target was present. Arguments is stored without
                                // token replacement.
                                string arguments;
                                if (XmlUtil.TryGetXElementValue(shortcutXml, ns, "Arguments", out arguments))
                                    node.Arguments = arguments;

                                XElement showCmdXml = shortcutXml.Element(ns + "ShowCommand");
                                short showCmd;
                                // ShowCommand must parse as a short; a non-numeric value, or one
                                // such as "70000", leaves ShowCmd unchanged.
                                if (showCmdXml != null && short.TryParse(showCmdXml.Value, out showCmd))
                                    node.ShowCmd = showCmd;

                                string description;
                                if (XmlUtil.TryGetXElementValue(shortcutXml, ns, "Description", out description))
                                    node.Description = description;

                                break;
                            }
                        case "AppV.FileTypeAssociation":
                            {
                                XElement extTypeXml = extXml.Element(ns + "FileTypeAssociation");
                                if (extTypeXml == null)
                                    break;

                                // MSI extension
                                XElement extXml1 = extTypeXml.Element(ns + "FileExtension");
                                // The FileExtension child is optional; without it only a ProgId is
                                // imported.
                                if (extXml1 != null)
                                {
                                    MsiExtension msiExt = new MsiExtension(config);

                                    string name;
                                    if (XmlUtil.TryGetXElementValue(extXml1, ns, "Name", out name))
                                        msiExt.Name = name;

                                    string progId;
                                    if (XmlUtil.TryGetXElementValue(extXml1, ns, "ProgId", out progId))
                                        msiExt.ProgId = progId;

                                    string contentType;
                                    if (XmlUtil.TryGetXElementValue(extXml1, ns, "ContentType", out contentType))
                                        msiExt.MimeType = contentType;

                                    // The extension is added even if Name, ProgId and ContentType
                                    // were all missing.
                                    config.Layers.DefaultLayer.MsiExtensions.Add(msiExt);
                                }
                                
                                
                                // MSI progid
                                XElement progIdXml = extTypeXml.Element(ns + "ProgId");
                                // Leaving here keeps the extension added above but creates no
                                // ProgId.
                                if (progIdXml == null)
                                    break;

                                MsiProgId msiProgId = new MsiProgId(config);

                                string progIdName;
                                if (XmlUtil.TryGetXElementValue(progIdXml, ns, "Name", out progIdName))
                                    msiProgId.ProgIdName = progIdName;

                                string description;
                                if (XmlUtil.TryGetXElementValue(progIdXml, ns, "Description", out description))
                                    msiProgId.Description = description;

                                string defaultIcon;
                                if (XmlUtil.TryGetXElementValue(progIdXml, ns, "DefaultIcon", out defaultIcon))
                                {
                                    // DefaultIcon is token-expanded and then joined under the
                                    // default layer's files folder; the icon is cached under that
                                    // combined path.
                                    ResourceIcon resIcon = _GetOrExtractIcon(Path.Combine(config.GetFilesPathForLayer(config.Layers.DefaultLayer.Name), Pathing.ReplacePathTokens(defaultIcon)), iconCache);
                                    if (resIcon != null)
                                        msiProgId.ResourceIcon = resIcon;
                                }

                                XElement verbsXml = progIdXml.Element(ns + "ShellCommands");
                                if (verbsXml != null)
                                {
                                    // Every child of ShellCommands becomes a verb, whatever its
                                    // element name. Target and Arguments are token-expanded, while
                                    // Name is taken as written.
                                    foreach (XElement verbXml in verbsXml.Elements())
                                    {
                                        MsiVerb verb = new MsiVerb(config, msiProgId);

                                        string appId;
                                        if (XmlUtil.TryGetXElementValue(verbXml, ns, "ApplicationId", out appId))
                                            verb.Target = Pathing.ReplacePathTokens(appId);

                                        string name;
                                        if (XmlUtil.TryGetXElementValue(verbXml, ns, "Name", out name))
                                            verb.Name = name;

                                        string commandLine;
                                        if (XmlUtil.TryGetXElementValue(verbXml, ns, "CommandLine", out commandLine))
                                            verb.Arguments = Pathing.ReplacePathTokens(commandLine);

                                        msiProgId.Verbs.Add(verb);
                                    }
                                }

                                // The ProgId joins the layer only after its verbs are attached, so
                                // an exception while reading verbs leaves no ProgId in the layer.
                                config.Layers.DefaultLayer.MsiProgIds.Add(msiProgId);
                                
                                break;
                            }
                        default:
                            ImportLog.LogInfo("Skipping extension with category: {0}", categoryAttr.Value);
                            break;
                    }
                }
                catch (System.Exception e)
                {
                    // Only the message goes to the import log; the full exception details go to
                    // the debug trace.
                    ImportLog.LogError("An error ocurred while importing extension {0}: {1}", categoryAttr, e.Message);
                    LogManager.Current.Trace(LogManager.TraceLevel.Debug, Util.GetExceptionDetails(e));
                }
            }
        }

        /// <summary>
        /// Returns the cached icon for sourcePath, or extracts all icons from the file, then caches
        /// and returns the first one. When the file yields none, nothing is cached and null is
        /// returned, so a later call with the same path extracts again. Keys are compared with the
        /// dictionary's own comparer.
        /// </summary>
        private static ResourceIcon _GetOrExtractIcon(string sourcePath, Dictionary<string, ResourceIcon> iconCache)
        {
            ResourceIcon resIcon;
            if (!iconCache.TryGetValue(sourcePath, out resIcon))
            {
                var iconList = ResourceIcon.ExtractAllIcons(sourcePath);
                if (iconList.Count > 0)
                {
                    resIcon = iconList[0];
                    // The lookup above just missed, so Add does not meet an existing key.
                    iconCache.Add(sourcePath, resIcon);
                }
            }

            return resIcon;
        }
    }
   
}
