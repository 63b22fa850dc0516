/*
 * Loads an App-V user configuration XML file into a Configuration. Load checks that the root
 * element and its default namespace identify a user configuration, then passes the root to Import.
 * Import turns cached application entries into startup files and sends each enabled subsystem to
 * the extension, registry or environment importers; anything else is logged and skipped. The
 * application and icon caches are only read here.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using PelvaZa.Config;
using PelvaZa.Core.Images.Icon;

namespace PelvaZa.Import.AppV
{
  public class UserConfigurationImporter
  {
    public static Boolean Load(
      String xmlPath,
      Configuration config,
      VirtualNodeIsolation isolation,
      Dictionary<String, Application> appCache,
      Dictionary<String, ResourceIcon> iconCache)
    {
      XElement root = XElement.Load(xmlPath);

      XNamespace ns = root.GetDefaultNamespace();

      // Both checks ignore case; on a mismatch the method returns false without logging or
      // importing anything.
      if (!String.Equals(root.Name.LocalName, "UserConfiguration", StringComparison.OrdinalIgnoreCase)
        || !String.Equals(ns.NamespaceName, "http://schemas.microsoft.com/appv/2010/userconfiguration", StringComparison.OrdinalIgnoreCase))
      {
        return false;
      }

      ImportLog.LogInfo(ImportResources.ImportUserConfigurationFormat, xmlPath);
      UserConfigurationImporter.Import(root, ns, config, isolation, appCache, iconCache);
      return true;
    }

    public static void Import(
      XElement xml,
      XNamespace ns,
      Configuration config,
      VirtualNodeIsolation isolation,
      Dictionary<String, Application> appCache,
      Dictionary<String, ResourceIcon> iconCache)
    {
      // Top-level children are matched by local name only, but the elements beneath them are
      // looked up in the root's default namespace.
      foreach (XElement child in xml.Elements())
      {
        String childName = child.Name.LocalName;
        if (childName == "Applications")
        {
          foreach (XElement application in child.Elements(ns + "Application"))
          {
            String appId;
            XmlUtil.TryGetXElementAttribute(application, "Id", out appId);
            Application appEntry;
            // An Id with no cached entry leaves appEntry null, and that application is skipped.
            appCache.TryGetValue(appId, out appEntry);
            if (appEntry != null)
            {
              // Only entries with a non-empty Target become startup files, with path tokens
              // replaced and the architecture fixed at x86.
              if (!String.IsNullOrEmpty(appEntry.Target))
              {
                StartupFile startup = new StartupFile(config, Pathing.ReplacePathTokens(appEntry.Target), appEntry.Name, null, false, TargetArchitecture.x86);
                config.StartupFiles.Add(startup);
              }
            }
          }
        }
        else if (childName == "Subsystems")
        {
          foreach (XElement subsyst in child.Elements())
          {
            // A subsystem with no Enabled attribute is imported. One whose value is not "true" (in
            // any case) is skipped, because a failed TryParse leaves isEnabled false; for example,
            // Enabled="yes" skips it.
            XAttribute enabledAttribute = subsyst.Attribute("Enabled");
            if (enabledAttribute != null)
            {
              Boolean isEnabled;
              Boolean.TryParse(enabledAttribute.Value, out isEnabled);
              if (!isEnabled)
              {
                continue;
              }
            }

            String subsystName = subsyst.Name.LocalName;
            switch (subsystName)
            {
              // Both subsystems import only their Extensions child; a missing Extensions element
              // imports nothing.
              case "Shortcuts":
              case "FileTypeAssociations":
                XElement extensions = subsyst.Element(ns + "Extensions");
                if (extensions != null)
                {
                  ConfigurationImporter.ImportExtensions(extensions, config, iconCache);
                }
                break;

              case "Registry":
                DynamicConfigurationImporter.ImportRegistryUpdates(subsyst, ns, config, isolation);
                break;

              case "EnvironmentVariables":
                DynamicConfigurationImporter.ImportEnvironmentVariableUpdates(subsyst, ns, config);
                break;

              default:
                ImportLog.LogInfo("Skipping user configuration subsystem: {0}", subsystName);
                break;
            }
          }
        }
        else
        {
          ImportLog.LogInfo("Skipping user configuration: {0}", childName);
        }
      }
    }
  }
}
