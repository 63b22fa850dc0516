/*
 * Holds the path-token table and the entry point that reads a deployment configuration XML file
 * into separate user and machine configurations. LoadPathTokens builds one regex per entry of
 * PathTokens. ReplacePathTokens, which the other importers call, then rewrites "[{Name}]" tokens
 * into "@...@" placeholder paths; until LoadPathTokens runs, paths pass through unchanged.
 * DeploymentConfigurationImporter.Load checks the root element, sends the user section with the
 * application and icon caches to UserConfigurationImporter, and sends the machine section to
 * MachineConfigurationImporter. DynamicConfigurationImporter applies Include and Delete lists of
 * registry keys and environment variables to a configuration's default layer.
 */
using System;
using System.Xml.Linq;
using PelvaZa.Config;

namespace PelvaZa.Import.AppV
{
  /// <summary>
  /// Plain holder for an application's id, name and target strings. Load passes a dictionary of
  /// these through to the user-configuration import untouched.
  /// </summary>
  public class Application
  {
    public string Id;
    public string Name;
    public string Target;

    public Application(string id, string name, string target)
    {
      this.Id = id;
      this.Name = name;
      this.Target = target;
    }
  }

  public class Pathing
  {
    /// <summary>
    /// Pairs the replacement text for one token with the compiled regex that finds that token.
    /// </summary>
    private class BraretroTokenRegex
    {
      public string Token
      {
        get;
        set;
      }

      public System.Text.RegularExpressions.Regex Regex
      {
        get;
        set;
      }

      public BraretroTokenRegex(string token, System.Text.RegularExpressions.Regex regex)
      {
        this.Token = token;
        this.Regex = regex;
      }
    }

    /// <summary>
    /// Maps token names found inside "[{...}]" to replacement path text built from "@...@"
    /// placeholders. Key matching follows the comparer passed to the constructor. Several names
    /// share one value, for example ProgramFilesX64 and ProgramFiles. The table is public, static
    /// and mutable: LoadPathTokens overwrites the AppVPackageRoot entry, and that change stays in
    /// place for every later load.
    /// </summary>
    public static System.Collections.Generic.Dictionary<string, string> PathTokens = new System.Collections.Generic.Dictionary<string, string>(new Braretro.Common.Utility.EqualityCompareNoCase())
    {
            {
                "AccountPictures",
                "@APPDATA@\\Microsoft\\Windows\\AccountPictures"
            },
            {
                "Administrative Tools",
                "@APPDATA@\\Microsoft\\Windows\\Start Menu\\Programs\\Administrative Tools"
            },
            {
                "AppData",
                "@APPDATA@"
            },
            {
                "AppVAllUsersDir",
                "@PROFILECOMMON@"
            },
            {
                "AppVPackageDrive",
                "@SYSDRIVE@"
            },
            {
                "AppVPackageRoot",
                "@APPDIR@"
            },
            {
                "AppVSystem32Catroot",
                "@SYSTEM@\\catroot"
            },
            {
                "AppVSystem32Catroot2",
                "@SYSTEM@\\catroot2"
            },
            {
                "AppVSystem32DriversEtc",
                "@SYSTEM@\\drivers\\etc"
            },
            {
                "AppVSystem32Driverstore",
                "@SYSTEM@\\driverstore"
            },
            {
                "AppVSystem32Logfiles",
                "@SYSTEM@\\logfiles"
            },
            {
                "AppVSystem32Spool",
                "@SYSTEM@\\spool"
            },
            {
                "Application Shortcuts",
                "@APPDATALOCAL@\\Microsoft\\Windows\\Application Shortcuts"
            },
            {
                "CD Burning",
                "@APPDATALOCAL@\\Microsoft\\Windows\\Burn\\Burn"
            },
            {
                "Cache",
                "@APPDATALOCAL@\\Microsoft\\Windows\\Temporary Internet Files"
            },
            {
                "Common Administrative Tools",
                "@APPDATACOMMON@\\Microsoft\\Windows\\Start Menu\\Programs\\Administrative Tools"
            },
            {
                "Common AppData",
                "@APPDATACOMMON@"
            },
            {
                "Common Desktop",
                "@DESKTOPCOMMON@"
            },
            {
                "Common Documents",
                "@DOCUMENTSCOMMON@"
            },
            {
                "Common Favorites",
                "@FAVORITESCOMMON@"
            },
            {
                "Common Programs",
                "@PROGRAMSCOMMON@"
            },
            {
                "Common Start Menu",
                "@STARTMENUCOMMON@"
            },
            {
                "Common Startup",
                "@STARTUPCOMMON@"
            },
            {
                "Common Templates",
                "@TEMPLATESCOMMON@"
            },
            {
                "CommonDownloads",
                "@PROFILECOMMON@\\Downloads"
            },
            {
                "CommonMusic",
                "@MUSICCOMMON@"
            },
            {
                "CommonPictures",
                "@PICTURESCOMMON@"
            },
            {
                "CommonRingtones",
                "@APPDATACOMMON@\\Microsoft\\Windows\\Ringtones"
            },
            {
                "CommonVideo",
                "@PROFILECOMMON@\\Videos"
            },
            {
                "Contacts",
                "@PROFILE@\\Contacts"
            },
            {
                "Cookies",
                "@APPDATA@\\Microsoft\\Windows\\Cookies"
            },
            {
                "CredentialManager",
                "@APPDATA@\\Microsoft\\Credentials"
            },
            {
                "CryptoKeys",
                "@APPDATA@\\Microsoft\\Crypto"
            },
            {
                "Desktop",
                "@DESKTOP@"
            },
            {
                "Device Metadata Store",
                "@APPDATACOMMON@\\Microsoft\\Windows\\DeviceMetadataStore"
            },
            {
                "DocumentsLibrary",
                "@APPDATA@\\Microsoft\\Windows\\Libraries\\Documents.library-ms"
            },
            {
                "Downloads",
                "@DOWNLOADS@"
            },
            {
                "DpapiKeys",
                "@APPDATA@\\Microsoft\\Protect"
            },
            {
                "Favorites",
                "@FAVORITES@"
            },
            {
                "Fonts",
                "@WINDIR@\\Fonts"
            },
            {
                "GameTasks",
                "@APPDATALOCAL@\\Microsoft\\Windows\\GameExplorer"
            },
            {
                "History",
                "@APPDATALOCAL@\\Microsoft\\Windows\\History"
            },
            {
                "ImplicitAppShortcuts",
                "@APPDATA@\\Microsoft\\Internet Explorer\\Quick Launch\\User Pinned\\ImplicitAppShortcuts"
            },
            {
                "Libraries",
                "@APPDATA@\\Microsoft\\Windows\\Libraries"
            },
            {
                "Links",
                "@PROFILE@\\Links"
            },
            {
                "Local AppData",
                "@APPDATALOCAL@"
            },
            {
                "LocalAppDataLow",
                "@APPDATALOCALLOW@"
            },
            {
                "MusicLibrary",
                "@APPDATA@\\Microsoft\\Windows\\Libraries\\Music.library-ms"
            },
            {
                "My Music",
                "@MUSIC@"
            },
            {
                "My Pictures",
                "@PICTURES@"
            },
            {
                "My Video",
                "@VIDEOS@"
            },
            {
                "NetHood",
                "@APPDATA@\\Microsoft\\Windows\\Network Shortcuts"
            },
            {
                "Personal",
                "@DOCUMENTS@"
            },
            {
                "PicturesLibrary",
                "@APPDATA@\\Microsoft\\Windows\\Libraries\\Pictures.library-ms"
            },
            {
                "Podcast Library",
                "@APPDATA@\\Microsoft\\Windows\\Libraries\\Podcasts.library-ms"
            },
            {
                "Podcasts",
                "@PROFILE@\\Podcasts"
            },
            {
                "PrintHood",
                "@APPDATA@\\Microsoft\\Windows\\Printer Shortcuts"
            },
            {
                "Profile",
                "@PROFILE@"
            },
            {
                "ProgramFiles",
                "@PROGRAMFILES@"
            },
            {
                "ProgramFilesCommon",
                "@PROGRAMFILESCOMMON@"
            },
            {
                "ProgramFilesCommonX64",
                "@PROGRAMFILESCOMMON@"
            },
            {
                "ProgramFilesCommonX86",
                "@PROGRAMFILESCOMMONX86@"
            },
            {
                "ProgramFilesX64",
                "@PROGRAMFILES@"
            },
            {
                "ProgramFilesX86",
                "@PROGRAMFILESX86@"
            },
            {
                "Programs",
                "@APPDATA@\\Microsoft\\Windows\\Start Menu\\Programs"
            },
            {
                "Public",
                "@PROFILECOMMON@"
            },
            {
                "PublicAccountPictures",
                "@PROFILECOMMON@\\AccountPictures"
            },
            {
                "PublicGameTasks",
                "@APPDATACOMMON@\\Microsoft\\Windows\\GameExplorer"
            },
            {
                "PublicLibraries",
                "@PROFILECOMMON@\\Libraries"
            },
            {
                "Quick Launch",
                "@APPDATA@\\Microsoft\\Internet Explorer\\Quick Launch"
            },
            {
                "Recent",
                "@APPDATA@\\Microsoft\\Windows\\Recent"
            },
            {
                "RecordedTVLibrary",
                "@PROFILECOMMON@\\Libraries\\RecordedTV.library-ms"
            },
            {
                "ResourceDir",
                "@WINDIR@\\resources"
            },
            {
                "Ringtones",
                "@APPDATALOCAL@\\Microsoft\\Windows\\Ringtones"
            },
            {
                "Roamed Tile Images",
                "@APPDATALOCAL@\\Microsoft\\Windows\\RoamedTileImages"
            },
            {
                "Roaming Tiles",
                "@APPDATALOCAL@\\Microsoft\\Windows\\RoamingTiles"
            },
            {
                "SavedGames",
                "@PROFILE@\\Saved Games"
            },
            {
                "Searches",
                "@PROFILE@\\Searches"
            },
            {
                "SendTo",
                "@APPDATA@\\Microsoft\\Windows\\SendTo"
            },
            {
                "Start Menu",
                "@APPDATA@\\Microsoft\\Windows\\Start Menu"
            },
            {
                "Startup",
                "@APPDATA@\\Microsoft\\Windows\\Start Menu\\Programs\\Startup"
            },
            {
                "System",
                "@SYSTEM@"
            },
            {
                "SystemCertificates",
                "@APPDATA@\\Microsoft\\SystemCertificates"
            },
            {
                "SystemX86",
                "@SYSWOW64@"
            },
            {
                "Templates",
                "@APPDATA@\\Microsoft\\Windows\\Templates"
            },
            {
                "User Pinned",
                "@APPDATA@\\Microsoft\\Internet Explorer\\Quick Launch\\User Pinned"
            },
            {
                "UserProfiles",
                "@SYSDRIVE@\\Users"
            },
            {
                "VideosLibrary",
                "@APPDATA@\\Microsoft\\Windows\\Libraries\\Videos.library-ms"
            },
            {
                "Windows",
                "@WINDIR@"
            }
        };

    /// <summary>
    /// This list is filled only by LoadPathTokens, so until then ReplacePathTokens returns its
    /// input unchanged. Each load rebuilds the list with one entry per table key.
    /// </summary>
    private static System.Collections.Generic.List<BraretroTokenRegex> PathTokenRegExs = new System.Collections.Generic.List<BraretroTokenRegex>();
    /// <summary>
    /// Rebuilds the regex list from the current table. A non-empty rootVFSPath replaces the
    /// AppVPackageRoot value permanently. An empty or null one keeps whatever value the entry
    /// already holds, which may be a root set by an earlier call.
    /// </summary>
    public static void LoadPathTokens(string rootVFSPath)
    {
      if (!string.IsNullOrEmpty(rootVFSPath))
      {
        PathTokens["AppVPackageRoot"] = rootVFSPath;
      }
      // Clearing first keeps exactly one regex per table key instead of piling up duplicates
      // across repeated loads.
      PathTokenRegExs.Clear();
      foreach(System.Collections.Generic.KeyValuePair<string, string> token in PathTokens)
      {
        // Each key goes into the pattern as it stands. For example, "ProgramFilesX86" yields a
        // pattern that matches the literal text "[{ProgramFilesX86}]" in any letter case.
        System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("\\[{" + token.Key + "}\\]", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
        PathTokenRegExs.Add(new BraretroTokenRegex(token.Value, regex));
      }
    }

    public static string ReplacePathTokens(string source)
    {
      foreach(BraretroTokenRegex tokenRegex in PathTokenRegExs)
      {
        // Regex.Replace reads the token text as a replacement pattern, in which "$" sequences act
        // as substitutions.
        source = tokenRegex.Regex.Replace(source, tokenRegex.Token);
      }
      return source;
    }
  }

  public class DeploymentConfigurationImporter
  {
    /// <summary>
    /// Returns false, without logging, when xmlPath is empty or the root is not a
    /// DeploymentConfiguration element in the expected namespace, so the caller can treat the file
    /// as something else. Exceptions from XElement.Load, such as a missing file or malformed XML,
    /// reach the caller. Once the root matches, it returns true even when neither section is
    /// present.
    /// </summary>
    public static bool Load(string xmlPath, Configuration userConfig, Configuration machineConfig, VirtualNodeIsolation isolation, System.Collections.Generic.Dictionary<string, Application> appCache, System.Collections.Generic.Dictionary<string, Core.Images.Icon.ResourceIcon> iconCache)
    {
      if (string.IsNullOrEmpty(xmlPath))
      {
        return false;
      }
      XElement root = XElement.Load(xmlPath);
      XNamespace ns = root.GetDefaultNamespace();
      // The root is compared by local name ignoring case, and its default namespace must equal the
      // expected URI, also ignoring case.
      if (!string.Equals(root.Name.LocalName, "DeploymentConfiguration", System.StringComparison.OrdinalIgnoreCase) || !string.Equals(ns.NamespaceName, "http://schemas.microsoft.com/appv/2010/deploymentconfiguration", System.StringComparison.OrdinalIgnoreCase))
      {
        return false;
      }
      ImportLog.LogInfo(ImportResources.ImportDeploymentConfigurationFormat, xmlPath);
      XElement userXml = root.Element(ns + "UserConfiguration");
      if (userXml != null)
      {
        // Only the user import receives the application and icon caches; the machine import gets
        // neither.
        UserConfigurationImporter.Import(userXml, ns, userConfig, isolation, appCache, iconCache);
      }
      else
      {
        ImportLog.LogInfo("Deployment configuration does not contain a user configuration section");
      }
      XElement machineXml = root.Element(ns + "MachineConfiguration");
      if (machineXml != null)
      {
        MachineConfigurationImporter.Import(machineXml, ns, machineConfig, isolation);
      }
      else
      {
        ImportLog.LogInfo("Deployment configuration does not contain a machine configuration section");
      }
      return true;
    }
  }

  public class DynamicConfigurationImporter
  {
    /// <summary>
    /// Include keys are created or updated in the default layer's registry with the given isolation
    /// and then filled with their values. Delete entries are not removed but set to Hide isolation.
    /// Each key runs in its own try block, so a failing key is logged and the rest continue. Values
    /// already written to that key before the failure stay.
    /// </summary>
    public static void ImportRegistryUpdates(XElement registryXml, XNamespace ns, Configuration config, VirtualNodeIsolation isolation)
    {
      VirtualRegistry registry = config.Layers.DefaultLayer.Registry;
      XElement includeXml = registryXml.Element(ns + "Include");
      XElement deleteXml = registryXml.Element(ns + "Delete");
      if (includeXml != null)
      {
        foreach(XElement keyXml in includeXml.Elements(ns + "Key"))
        {
          string keyPath;
          XmlUtil.TryGetXElementAttribute(keyXml, "Path", out keyPath);
          try
          {
            VirtualKeyNode keyNode = RegistryImporter.SetRegistryKey(registry, keyPath, isolation);
            if (keyNode == null)
            {
              // A null key node means nothing could be created, so that key's values are skipped
              // without a log line.
              continue;
            }
            foreach(XElement valueXml in keyXml.Elements(ns + "Value"))
            {
              // Unknown is kept when the Type attribute is absent; otherwise RegistryImporter maps
              // the type name.
              Microsoft.Win32.RegistryValueKind valueKind = Microsoft.Win32.RegistryValueKind.Unknown;
              string typeName;
              if (XmlUtil.TryGetXElementAttribute(valueXml, "Type", out typeName))
              {
                valueKind = RegistryImporter.GetRegistryValueKind(typeName);
              }
              string valueName;
              XmlUtil.TryGetXElementAttribute(valueXml, "Name", out valueName);
              string valueData;
              XmlUtil.TryGetXElementAttribute(valueXml, "Data", out valueData);
              // Values with an empty or missing Name are skipped with a warning, so an unnamed
              // value cannot be set through this path.
              if (!string.IsNullOrEmpty(valueName))
              {
                RegistryImporter.SetRegistryValue(keyNode, valueName, valueKind, valueData);
              }
              else
              {
                ImportLog.LogWarning("Skipping registry key include due to missing Name attribute");
              }
            }
          }
          catch (System.Exception ex)
          {
            ImportLog.LogError("An error ocurred while including registry key {0}: {1}", keyPath, ex.Message);
          }
        }
      }
      if (deleteXml != null)
      {
        // Unlike Include, which takes only Key elements, Delete takes every child element whatever
        // its name.
        foreach(XElement keyXml in deleteXml.Elements())
        {
          string keyPath;
          XmlUtil.TryGetXElementAttribute(keyXml, "Path", out keyPath);
          try
          {
            // The key stays in the layer but with Hide isolation. The warning is logged only when
            // a node came back.
            if (RegistryImporter.SetRegistryKey(registry, keyPath, VirtualNodeIsolation.Hide) != null)
            {
              ImportLog.LogWarning("Setting registry key to Hide isolation: {0}", keyPath);
            }
          }
          catch (System.Exception ex)
          {
            ImportLog.LogError("An error ocurred while deleting registry key {0}: {1}", keyPath, ex.Message);
          }
        }
      }
    }

    /// <summary>
    /// Adds each Include variable that has a non-empty Name and Value to the default layer's
    /// environment variables. Delete entries are only logged as skipped, so the variables they name
    /// remain.
    /// </summary>
    public static void ImportEnvironmentVariableUpdates(XElement envVarsXml, XNamespace ns, Configuration config)
    {
      XElement includeXml = envVarsXml.Element(ns + "Include");
      XElement deleteXml = envVarsXml.Element(ns + "Delete");
      if (includeXml != null)
      {
        foreach(XElement variableXml in includeXml.Elements(ns + "Variable"))
        {
          string name;
          XmlUtil.TryGetXElementAttribute(variableXml, "Name", out name);
          string value;
          XmlUtil.TryGetXElementAttribute(variableXml, "Value", out value);
          // Example: Name="PATH" with Value="" fails this test and falls through to the warning
          // below.
          if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(value))
          {
            try
            {
              EnvironmentVariable variable = new EnvironmentVariable(name, value);
              config.Layers.DefaultLayer.EnvironmentVariables.Add(variable);
              // The continue statements in both branches skip the missing-attribute warning, so
              // that warning runs only for entries that failed the test above.
              continue;
            }
            catch (System.Exception ex)
            {
              ImportLog.LogError("An error ocurred while including environment variable {0} with value {1}: {2}", name, value, ex.Message);
              continue;
            }
          }
          ImportLog.LogWarning("Skipping environment variable include due to missing Name or Value attribute");
        }
      }
      if (deleteXml != null)
      {
        foreach(XElement variableXml in deleteXml.Elements(ns + "Variable"))
        {
          string name;
          XmlUtil.TryGetXElementAttribute(variableXml, "Name", out name);
          // Delete entries without a Name are passed over with no log line.
          if (!string.IsNullOrEmpty(name))
          {
            ImportLog.LogInfo("Skipping environment variable delete: {0}", name);
          }
        }
      }
    }
  }
}
