/*
 * Turns the children of an extensions element into default-layer configuration entries. Each
 * child's Category attribute selects a shortcut branch, a file-type-association branch, or a
 * logged skip. Paths in the XML go through Pathing.ReplacePathTokens, so Pathing.LoadPathTokens
 * must run first or bracketed tokens stay in place. Shortcut targets and ProgId default icons are
 * resolved against the default layer's files folder, and their icons are pulled through
 * _GetOrExtractIcon. That method's dictionary is owned by the caller and shared across calls. A
 * failure in one child is logged and does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using PelvaZa.Config;
using PelvaZa.Core.Images.Icon;

namespace PelvaZa.Import.AppV
{
  public class ConfigurationImporter
  {
    /// <summary>
    /// Child element names are looked up in the namespace of each extension element, not of xml
    /// itself. Any exception inside a child, including one raised by a missing Category attribute,
    /// is caught below and logged before the loop moves on.
    /// </summary>
    public static void ImportExtensions(XElement xml, Configuration config, Dictionary<string, ResourceIcon> iconCache)
    {
      foreach(XElement extensionXml in xml.Elements())
      {
        XAttribute category = extensionXml.Attribute("Category");
        XNamespace ns = extensionXml.Name.Namespace;
        try
        {
          switch(category.Value)
          {
            case "AppV.Shortcut":
            {
              // A missing Shortcut element just leaves the switch, and nothing is created for this
              // child.
              XElement shortcutXml = extensionXml.Element(ns + "Shortcut");
              if(shortcutXml == null)
              {
                break;
              }
              string file;
              if(!XmlUtil.TryGetXElementValue(shortcutXml, ns, "File", out file))
              {
                ImportLog.LogInfo("Skipping shortcut with missing File value");
                // Unlike break, continue leaves the switch and moves straight to the next
                // extension element.
                continue;
              }
              string shortcutPath = Pathing.ReplacePathTokens(file);
              Shortcut shortcut = config.Layers.DefaultLayer.Shortcuts.GetNodeFromPath(shortcutPath, true);
              // When no node comes back, the shortcut ends here with no properties set.
              if(shortcut == null)
              {
                break;
              }
              shortcut.Folder = false;
              // Example: "[{Programs}]\Tool\App.lnk" becomes "@APPDATA@\Microsoft\Windows\Start
              // Menu\Programs\Tool\App.lnk" after token replacement, so Filename is "App".
              shortcut.Filename = Path.GetFileNameWithoutExtension(shortcutPath);
              string target;
              if(XmlUtil.TryGetXElementValue(shortcutXml, ns, "Target", out target))
              {
                string targetPath = Pathing.ReplacePathTokens(target);
                // An existing startup file for the same path is reused. Otherwise one is created
                // below for any CPU, named after the shortcut's file name, and added to the
                // configuration, so later shortcuts to the same target share it.
                shortcut.Target = config.StartupFiles.GetStartupFileFromPath(targetPath);
                if(shortcut.Target == null)
                {
                  StartupFile startupFile = new StartupFile(config, Pathing.ReplacePathTokens(targetPath), shortcut.Filename, null, false, TargetArchitecture.AnyCpu);
                  config.StartupFiles.Add(startupFile);
                  shortcut.Target = startupFile;
                }
                // The icon source is the target path under the default layer's files folder, and
                // that full path is also the cache key. A second shortcut to the same file
                // therefore reads the cached icon. If no icon is found, the shortcut keeps
                // whatever icon it already had.
                ResourceIcon icon = _GetOrExtractIcon(Path.Combine(config.GetFilesPathForLayer(config.Layers.DefaultLayer.Name), shortcut.Target.FullPath), iconCache);
                if(icon != null)
                {
                  shortcut.ResourceIcon = icon;
                }
              }
              string arguments;
              if(XmlUtil.TryGetXElementValue(shortcutXml, ns, "Arguments", out arguments))
              {
                shortcut.Arguments = arguments;
              }
              XElement showCommandXml = shortcutXml.Element(ns + "ShowCommand");
              short showCommand;
              // A ShowCommand that is not a valid short, such as "abc" or "70000", is ignored, and
              // ShowCmd keeps its value.
              if(showCommandXml != null && short.TryParse(showCommandXml.Value, out showCommand))
              {
                shortcut.ShowCmd = showCommand;
              }
              string description;
              if(XmlUtil.TryGetXElementValue(shortcutXml, ns, "Description", out description))
              {
                shortcut.Description = description;
              }
              string workingDirectory;
              if(XmlUtil.TryGetXElementValue(shortcutXml, ns, "WorkingDirectory", out workingDirectory))
              {
                shortcut.WorkingDirectory = workingDirectory;
              }
              break;
            }
            case "AppV.FileTypeAssociation":
            {
              XElement associationXml = extensionXml.Element(ns + "FileTypeAssociation");
              if(associationXml == null)
              {
                break;
              }
              XElement fileExtensionXml = associationXml.Element(ns + "FileExtension");
              if(fileExtensionXml != null)
              {
                // The extension is added even when Name, ProgId or ContentType are absent, leaving
                // those properties as the constructor set them.
                Extension extension = new Extension(config.Layers.DefaultLayer);
                string extensionName;
                if(XmlUtil.TryGetXElementValue(fileExtensionXml, ns, "Name", out extensionName))
                {
                  extension.Name = extensionName;
                }
                string extensionProgId;
                if(XmlUtil.TryGetXElementValue(fileExtensionXml, ns, "ProgId", out extensionProgId))
                {
                  extension.ProgId = extensionProgId;
                }
                string contentType;
                if(XmlUtil.TryGetXElementValue(fileExtensionXml, ns, "ContentType", out contentType))
                {
                  extension.MimeType = contentType;
                }
                config.Layers.DefaultLayer.Extensions.Add(extension);
              }
              XElement progIdXml = associationXml.Element(ns + "ProgId");
              if(progIdXml == null)
              {
                // An association with no ProgId element still keeps the extension added above.
                break;
              }
              ProgId progId = new ProgId(config.Layers.DefaultLayer);
              progId.UrlProtocol = null;
              string progIdName;
              if(XmlUtil.TryGetXElementValue(progIdXml, ns, "Name", out progIdName))
              {
                progId.Name = progIdName;
              }
              string progIdDescription;
              if(XmlUtil.TryGetXElementValue(progIdXml, ns, "Description", out progIdDescription))
              {
                progId.Description = progIdDescription;
              }
              string defaultIcon;
              if(XmlUtil.TryGetXElementValue(progIdXml, ns, "DefaultIcon", out defaultIcon))
              {
                // The DefaultIcon value has its tokens replaced and is joined to the layer files
                // folder before extraction, the same way shortcut icons are located.
                ResourceIcon icon = _GetOrExtractIcon(Path.Combine(config.GetFilesPathForLayer(config.Layers.DefaultLayer.Name), Pathing.ReplacePathTokens(defaultIcon)), iconCache);
                if(icon != null)
                {
                  progId.ResourceIcon = icon;
                }
              }
              XElement shellCommandsXml = progIdXml.Element(ns + "ShellCommands");
              if(shellCommandsXml != null)
              {
                // Every child of ShellCommands becomes a verb, whatever its element name.
                // ApplicationId and CommandLine get token replacement, but Name does not.
                foreach(XElement commandXml in shellCommandsXml.Elements())
                {
                  Verb verb = new Verb(config.Layers.DefaultLayer, progId);
                  string applicationId;
                  if(XmlUtil.TryGetXElementValue(commandXml, ns, "ApplicationId", out applicationId))
                  {
                    verb.Target = Pathing.ReplacePathTokens(applicationId);
                  }
                  string verbName;
                  if(XmlUtil.TryGetXElementValue(commandXml, ns, "Name", out verbName))
                  {
                    verb.Name = verbName;
                  }
                  string commandLine;
                  if(XmlUtil.TryGetXElementValue(commandXml, ns, "CommandLine", out commandLine))
                  {
                    verb.Arguments = Pathing.ReplacePathTokens(commandLine);
                  }
                  progId.Verbs.Add(verb);
                }
              }
              config.Layers.DefaultLayer.ProgIds.Add(progId);
              break;
            }
            default:
              ImportLog.LogInfo("Skipping extension with category: {0}", category.Value);
              break;
          }
        }
        catch(Exception ex)
        {
          ImportLog.LogError("An error ocurred while importing extension {0}: {1}", category, ex.Message);
        }
      }
    }

    /// <summary>
    /// Returns the cached icon for sourcePath on a hit. On a miss it extracts every icon from the
    /// file and keeps only the first. When the file yields no icons, null is returned and nothing
    /// is cached, so a later call with the same path extracts again.
    /// </summary>
    private static ResourceIcon _GetOrExtractIcon(string sourcePath, Dictionary<string, ResourceIcon> iconCache)
    {
      ResourceIcon icon;
      if(!iconCache.TryGetValue(sourcePath, out icon))
      {
        var icons = ResourceIcon.ExtractAllIcons(sourcePath);
        if(icons.Count > 0)
        {
          icon = icons[0];
          iconCache.Add(sourcePath, icon);
        }
      }
      return icon;
    }
  }
}
