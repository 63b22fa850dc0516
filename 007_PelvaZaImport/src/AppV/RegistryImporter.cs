using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Braretro.Common.Utility;
using PelvaZa.Config;

namespace PelvaZa.Import.AppV
{
  public class RegistryImporter
  {
    private static readonly String AppVRegistryRootBase = "Braretro-App-V-";
    /// <summary>
    /// Strips the temporary mount root, a fixed prefix plus a GUID as made by
    /// CreateRegistryRootName, so only the path below the loaded hive remains.
    /// </summary>
    private static readonly Regex AppVRegistryRootRegex =
        new Regex (
            "HKEY_LOCAL_MACHINE\\\\" + AppVRegistryRootBase + "[a-f0-9]{8}-[a-f0-9]{4}-[a-f0-9]{4}-[a-f0-9]{4}-[a-f0-9]{12}",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);
    public static readonly String AppVRegistryRootHKLM = @"REGISTRY\MACHINE";
    public static readonly String AppVRegistryRootHKU = @"REGISTRY\USER";
    public static readonly String AppVRegistryRootHKCU = @"REGISTRY\USER\[{AppVCurrentUserSID}]";
    public static readonly String AppVRegistryRootHKCUClasses = @"REGISTRY\USER\[{AppVCurrentUserSID}]_Classes";

    /// <summary>
    /// Maps App-V hive roots to virtual root tokens; the lookup ignores case, and the HKCU entries
    /// are longer than and start with the HKU entry.
    /// </summary>
    private static Dictionary<String, String> RegistryRoots =
        new Dictionary<String, String>(new EqualityCompareNoCase())
      {
          { @"\" + RegistryImporter.AppVRegistryRootHKLM, @"@HKLM@" },
          { @"\" + RegistryImporter.AppVRegistryRootHKU, @"@HKU@" },
          { @"\" + RegistryImporter.AppVRegistryRootHKCU, @"@HKCU@" },
          { @"\" + RegistryImporter.AppVRegistryRootHKCUClasses, @"@HKCU@\SOFTWARE\Classes" },
      };

    /// <summary>
    /// Copies one key, its values and then all subkeys recursively into the virtual registry; a
    /// null key is a no-op.
    /// </summary>
    public static void Import(
      VirtualRegistry registry,
      RegistryKey key,
      VirtualNodeIsolation isolation,
      Progress status)
    {
      if (key == null)
      {
        return;
      }

      String keyName = key.Name;

      status.StartObject(keyName); //Important to do it before we create the key so we report the key name and not the value name

      // A null node means the key was already logged as unknown or unsupported, so its values and
      // subkeys are skipped too.
      VirtualKeyNode vkey = RegistryImporter.SetRegistryKey(registry, keyName, isolation);
      if (vkey == null)
      {
        return;
      }

      foreach (String valueName in key.GetValueNames())
      {
        RegistryValueKind kind;
        Object value;
        RegistryImporter.GetRegistryValue(key, valueName, out kind, out value);

        RegistryImporter.SetRegistryValue(vkey, valueName, kind, value);
      }

      foreach (String subkeyPath in key.GetSubKeyNames())
      {
        // Each subkey handle is disposed once its subtree is imported; a subkey that cannot be
        // opened comes back null and is skipped by the check at the top.
        using (RegistryKey subkey = key.OpenSubKey(subkeyPath))
        {
          RegistryImporter.Import(registry, subkey, isolation, status);
        }
      }
    }

    /// <summary>
    /// On any failure the kind stays Unknown and the value null, and the error is only logged, so
    /// callers never see an exception from here.
    /// </summary>
    public static void GetRegistryValue(RegistryKey key, String valueName, out RegistryValueKind valueKind, out Object value)
    {
      valueKind = RegistryValueKind.Unknown;
      value = null;

      try
      {
        valueKind = key.GetValueKind(valueName);
        value = key.GetValue(valueName);

        // Test for custom registry type
        int customKind;
        StringBuilder customValue;
        // Only values the managed API cannot type are re-read natively, since a custom type tag
        // makes RegistryValueKind report Unknown.
        if (valueKind == RegistryValueKind.Unknown //No standard type handles the data
            && RegistryInterop.QueryValueEx(key.Handle, valueName, out customKind, out customValue))
        {
          ImportLog.LogInfo("Found registry key {0} with value {1} and custom value kind 0x{2:X}", key.Name, valueName, customKind);

          const int REG_RESTORE_KEY = 0xF;
          // The low four bits of the custom type carry the standard kind, e.g. 0x10004 & 0xF = 4
          // (DWord).
          int kindBits = (customKind & REG_RESTORE_KEY);
          valueKind = (RegistryValueKind)kindBits;  //Force value kind to backup value kind

          String restoreValue = customValue.ToString();
          if (valueKind == RegistryValueKind.DWord)
          {
            // The native data comes back as decimal text; unchecked casting keeps values above
            // Int32.MaxValue, e.g. "4294967295" becomes -1, which SetRegistryValue casts back to
            // 0xFFFFFFFF.
            value = unchecked((Int32)UInt32.Parse(restoreValue));
          }
          else if (valueKind == RegistryValueKind.QWord)
          {
            value = unchecked((Int64)UInt64.Parse(restoreValue));
          }
          else if (valueKind == RegistryValueKind.MultiString)
          {
            // Trailing NULs are trimmed first so the split yields no empty final entries, e.g.
            // "a\0b\0\0" gives ["a", "b"].
            value = restoreValue.TrimEnd('\0').Split('\0'); //Split string into component pieces
          }
          else if (valueKind == RegistryValueKind.Binary)
          {
            // The data was read as wide characters; each character gives back its two bytes.
            value = restoreValue.SelectMany(c => BitConverter.GetBytes(c)).ToArray();
          }
          else
          {
            value = restoreValue;
          }
        }
      }
      catch (Exception ex)
      {
        ImportLog.LogError("An error ocurred while reading registry key {0} value {1}: {2}", key.Name, valueName, ex.Message);
      }
    }

    /// <summary>
    /// Sets up the parent ('directory') for a given registry key ('file').
    /// Since the tree only exists in memory it is our responsibility to
    /// create the required nodes.
    /// </summary>
    public static VirtualKeyNode SetRegistryKey(VirtualRegistry registry,
                                                String keyName,
                                                VirtualNodeIsolation isolation)
    {
      try
      {
        // Must run before GetKey so the lookup uses the virtual root; the result only picks which
        // warning is logged on failure.
        Boolean replacedRegistryRoot = RegistryImporter._ReplaceRegistryRoot(ref keyName);
        //We import to the local machine root to avoid absolute path conflicts
        VirtualKeyNode node = registry.GetKey(keyName, true, isolation);
        if (node == null)
        {
          if(replacedRegistryRoot)
          {
            ImportLog.LogWarning(ImportResources.UnknownRegistryNodeFormat, keyName);
          }
          else
          {
            ImportLog.LogWarning(ImportResources.UnsupportedRegistryNodeFormat, keyName);
          }

          return null;
        }

        return node;
      }
      catch (Exception ex)
      {
        ImportLog.LogError("An error ocurred while importing registry key {0}: {1}", keyName, ex.Message);
        return null;
      }
    }

    /// <summary>
    /// Sets up the specified named registry value under the specified registry key and populates it with
    /// the given value of the specified type.
    /// </summary>
    /// <param name="key">The registry key under which the value should be set</param>
    /// <param name="valueName">The name of the value to set</param>
    /// <param name="valueKind">The data type of the value to set</param>
    /// <param name="value">The value to set</param>
    public static void SetRegistryValue(VirtualKeyNode key,
                                        String valueName,
                                        RegistryValueKind valueKind,
                                        Object value)
    {
      try
      {
        String bareValueName = Pathing.ReplacePathTokens(valueName);
        // Value names get the same path-token replacement as key names, and the value node is
        // created if absent.
        VirtualValueNode valueNode = key.GetValue(bareValueName, true);

        switch (valueKind)
        {
          case RegistryValueKind.Binary:
            valueNode.BlobValue = (value != null) ? (Byte[])value : new Byte[0];
            break;

          case RegistryValueKind.DWord:
            // Inverts the unchecked signed cast from GetRegistryValue, so -1 is stored as
            // 4294967295.
            valueNode.UInt32Value = (value != null) ? (UInt32)(Int32)value : 0;
            break;

          case RegistryValueKind.QWord:
            valueNode.UInt64Value = (value != null) ? (UInt64)(Int64)value : 0;
            break;

          case RegistryValueKind.String:
            String valueString = (value != null) ? (String)value : String.Empty;
            valueNode.StringValue = Pathing.ReplacePathTokens(valueString);
            //Default tuple has a data field of 0, so we ignore it to speed up conversion
            //This way we avoid stepping through the whole string a second time and checking for {n} tokens, just because we can't be bothered with making the conversion more efficient
            valueNode.PathInformationTuples = new Int32[] { 0, 0, valueNode.StringValue.Length };
            break;

          case RegistryValueKind.ExpandString:
            String expandValueString = (value != null) ? (String)value : String.Empty;
            valueNode.ExpandStringValue = Pathing.ReplacePathTokens(expandValueString);
            //Default tuple has a data field of 0, so we ignore it to speed up conversion
            //This way we avoid stepping through the whole string a second time and checking for {n} tokens, just because we can't be bothered with making the conversion more efficient
            valueNode.PathInformationTuples = new Int32[] { 0, 0, valueNode.ExpandStringValue.Length };
            break;

          case RegistryValueKind.MultiString:
            // The same array is rewritten in place, so the caller's value array is modified too.
            String[] valueStrings = (value != null) ? (String[])value : new String[0];
            Int32[][] valueTuples = new Int32[valueStrings.Length][];
            for (int index = 0; index < valueStrings.Length; ++index)
            {
              valueStrings[index] = Pathing.ReplacePathTokens(valueStrings[index]);
              //Default tuple has a data field of 0, so we ignore it to speed up conversion
              //This way we avoid stepping through the whole string a second time and checking for {n} tokens, just because we can't be bothered with making the conversion more efficient
              valueTuples[index] = new Int32[] { 0, 0, valueStrings[index].Length };
            }
            valueNode.StringArrayValue = valueStrings;
            valueNode.PathInformationTuplesArray = valueTuples;
            break;

          default:
            ImportLog.LogWarning(ImportResources.UnsupportedRegistryNodeFormat3, key.GetFullPath(), valueName, valueKind);
            break;
        }
      }
      catch (Exception ex)
      {
        ImportLog.LogError("An error ocurred while importing registry key {0} with value {1} {2}: {3}", key.GetFullPath(), valueName, valueKind, ex.Message);
      }
    }

    /// <summary>
    /// Matching is case-sensitive; any other spelling, including REG_NONE, maps to Unknown, which
    /// SetRegistryValue logs and skips.
    /// </summary>
    public static RegistryValueKind GetRegistryValueKind(String typeAttr)
    {
      switch (typeAttr)
      {
        case "REG_BINARY":
          return RegistryValueKind.Binary;
        case "REG_DWORD":
          return RegistryValueKind.DWord;
        case "REG_EXPAND_SZ":
          return RegistryValueKind.ExpandString;
        case "REG_MULTI_SZ":
          return RegistryValueKind.MultiString;
        case "REG_SZ":
          return RegistryValueKind.String;
        case "REG_QWORD":
          return RegistryValueKind.QWord;
        default:
          return RegistryValueKind.Unknown;
      }
    }

    public static String CreateRegistryRootName()
    {
      return AppVRegistryRootBase + Guid.NewGuid().ToString();
    }

    ///<summary>Replaces a registry root part of the node name.</summary>
    /// <param name="keyName">The registry node name which root should be replaced.</param>
    ///<return>Returns true if the registry root was replaced with the System one.</return>
    private static Boolean _ReplaceRegistryRoot(ref String keyName)
    {
      String originalKeyName = keyName;

      String bareNode = RegistryImporter.AppVRegistryRootRegex.Replace(originalKeyName, "");
      // Longest prefix first, so the HKCU and HKCU_Classes roots win over the shorter HKU root
      // they start with.
      foreach (String key in RegistryRoots.Keys.OrderByDescending(k => k.Length))
      {
        if (bareNode.StartsWith(key))
        {
          // Replace swaps every occurrence of the root text, not only the leading one.
          keyName = bareNode.Replace(key, RegistryRoots[key]);
          break;
        }
      }
      keyName = Pathing.ReplacePathTokens(keyName);
      // Token replacement alone also counts as replaced, since any change from the input string
      // returns true.
      return !String.Equals(originalKeyName, keyName);
    }
  }
}
