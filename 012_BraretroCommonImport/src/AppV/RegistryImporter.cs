/*
 * Copies a registry key tree, such as the App-V hive that RegistryInterop mounts, into a
 * VirtualRegistry. Import walks the tree depth-first and calls SetRegistryKey once for each key.
 * SetRegistryKey uses _ReplaceRegistryRoot to strip the local mount prefix and swap the App-V root
 * for an @HKLM@-style token. GetRegistryValue reads each value, and when .NET reports the kind as
 * Unknown it falls back to a raw query through RegistryInterop. SetRegistryValue then writes the
 * value into the matching typed slot of the virtual node. The three helpers catch and log their
 * own exceptions, so a bad key or value is reported and the walk carries on.
 */
using System;
using System.Linq;
using System.Text;

using Microsoft.Win32;

using PelvaZa.Config;
using Braretro.Common.Logging;
using Braretro.Common.Utility;

namespace Braretro.Common.Import.AppV
{
	public class RegistryImporter
	{

		#region Special Keys

		public static readonly string AppVRegistryRootHKLM = @"REGISTRY\MACHINE";
		public static readonly string AppVRegistryRootHKU = @"REGISTRY\USER";
		/// <summary>
		/// The bracketed placeholder is part of the literal text being matched; nothing here
		/// substitutes a SID into it.
		/// </summary>
		public static readonly string AppVRegistryRootHKCU = @"REGISTRY\USER\[{AppVCurrentUserSID}]";
		public static readonly string AppVRegistryRootHKCUClasses = @"REGISTRY\USER\[{AppVCurrentUserSID}]_Classes";
		
		/// <summary>
		/// Matches the path where RegistryInterop.Load mounts the hive, as RegistryKey.Name reports
		/// it. _ReplaceRegistryRoot removes this prefix before it matches a root.
		/// </summary>
		private static readonly string LocalAppVRegistryRoot = @"HKEY_LOCAL_MACHINE\Braretro-App-V";

		private static System.Collections.Generic.Dictionary<string, string> RegistryRoots = new System.Collections.Generic.Dictionary<string, string>(new EqualityCompareNoCase())
		{
			{@"\" + AppVRegistryRootHKLM, @"@HKLM@"},
			{@"\" + AppVRegistryRootHKU, @"@HKU@"},
			{@"\" + AppVRegistryRootHKCU, @"@HKCU@"},
			{@"\" + AppVRegistryRootHKCUClasses, @"@HKCU@\SOFTWARE\Classes"},
		};

		#endregion


		#region Methods

		/// <summary>
		/// Handles a key in order: report progress, map the key, copy its values, then recurse into
		/// its children. A null key, which can be a child that OpenSubKey could not open, is
		/// skipped silently. If the key cannot be mapped, its whole subtree is skipped.
		/// </summary>
		public static void Import(VirtualRegistry registry, RegistryKey key, VirtualNodeIsolation isolation, Progress status)
		{
			if (key == null) return;
			var keyName = key.Name;
			status.StartObject(keyName);
			var outputKey = SetRegistryKey(registry, keyName, isolation);
			if (outputKey == null) return;

			var valueNames = key.GetValueNames();
			foreach (var valueName in valueNames)
			{
				RegistryValueKind valueKind;
				object value;
				// This call never throws. On failure the kind stays Unknown and the value stays
				// null, so SetRegistryValue takes its default branch and logs a warning.
				GetRegistryValue(key, valueName, out valueKind, out value);

				SetRegistryValue(outputKey, valueName, valueKind, value);
			}

			var childKeyNames = key.GetSubKeyNames();
			foreach (var childKeyName in childKeyNames)
			{
				// The using block closes each child handle once its subtree has been imported, so
				// only the handles along the current path stay open.
				using (var childKey = key.OpenSubKey(childKeyName))
					Import(registry, childKey, isolation, status);
			}
		}

		/// <summary>
		/// Returns the value's kind and data through out parameters, and catches and logs any
		/// exception. Whatever was assigned before an exception is kept, so if GetValueKind
		/// succeeds and GetValue then fails, the caller still gets the real kind with a null value.
		/// </summary>
		public static void GetRegistryValue(RegistryKey key, string valueName, out RegistryValueKind valueKind, out object value)
		{
			valueKind = RegistryValueKind.Unknown;
			value = null;

			try
			{
				// GetValue with no options hands back REG_EXPAND_SZ data with environment
				// variables already expanded.
				valueKind = key.GetValueKind(valueName);
				value = key.GetValue(valueName);

				//Check for custom registry flag
				int valueFlag;
				StringBuilder valueData;
				// The raw fallback runs only when the managed kind is Unknown and the native query
				// succeeds; in every other case the result of GetValue stands.
				if
				(
					(valueKind == RegistryValueKind.Unknown)
					//If the registry kind is unknown, It might be tagged with one of these custom values :
					//REG_DWORD_BIG_ENDIAN	The value is an 32-bit big-endian number (not processed)
					//REG_LINK				The value is a symbolic link
					//REG_RESOURCE_LIST		The value is a device-driver resource list.
					//REG_FULL_RESOURCE_DESCRIPTOR	The value is a resource descriptor. (AppV can store icons here for uninstalled apps)
					//REG_RESOURCE_REQUIREMENTS_LIST The value is a resource requirements list.
					//REG_QWORD				The value is a 64-bit binary number
					&& RegistryInterop.QueryValueEx(key.Handle, valueName, out valueFlag, out valueData)
				)
				{
					ImportLog.LogInfo("Found registry key {0} with value {1} and custom value kind 0x{2:X}", key.Name, valueName, valueFlag);
					// Only the low four bits of the raw type are kept, e.g. 0x10007 & 0x0F = 7,
					// which casts to MultiString.
					const int rUnknownMask = 0x0F;
					int rKind = (valueFlag & rUnknownMask);
					valueKind = (RegistryValueKind)rKind;
					string valueDataStr = valueData.ToString();

					// Numbers come back as decimal text, are parsed as unsigned and then
					// reinterpreted as signed. For example "4294967295" becomes the int -1, and
					// SetRegistryValue casts it back to uint.
					if (valueKind == RegistryValueKind.DWord) value = unchecked((int)UInt32.Parse(valueDataStr));
					else if (valueKind == RegistryValueKind.QWord) value = unchecked((long)UInt64.Parse(valueDataStr));

					else if (valueKind == RegistryValueKind.MultiString)
					{
						// Trailing NULs are trimmed before the split, so "a\0b\0\0" gives
						// ["a","b"]. Data made only of NULs gives a single empty string.
						value = valueDataStr.TrimEnd('\0').Split('\0');
					}
					// The data was read as wide characters; each character gives back its two bytes.
					else if (valueKind == RegistryValueKind.Binary) value = valueDataStr.SelectMany(c => BitConverter.GetBytes(c)).ToArray();
					else
					{
						// Any other kind left after masking keeps the raw text as its value.
						value = valueDataStr;
					}
				}
			}
			catch (Exception ex)
			{
				ImportLog.LogError("An error ocurred while reading registry key {0} value {1}: {2}", key.Name, valueName, ex.Message);
				LogManager.Current.Trace(LogManager.TraceLevel.Error, Util.GetExceptionDetails(ex));
			}
		}

		/// <summary>
		/// Returns the virtual key for keyName, or null after logging when it cannot be mapped or
		/// an exception is thrown. Import relies on that null to skip the subtree.
		/// </summary>
		public static VirtualKeyNode SetRegistryKey(VirtualRegistry registry, string keyName, VirtualNodeIsolation isolation)
		{
			try
			{
				var replaced = _ReplaceRegistryRoot(ref keyName);
				var outputKey = registry.GetKey(keyName, true, isolation);
				if (outputKey == null)
				{
					// "replaced" means the name text changed during mapping. A changed name the
					// registry still rejects is reported as unknown; an unchanged one is reported
					// as unsupported.
					if (replaced) ImportLog.LogWarning(ImportResources.UnknownRegistryNodeFormat, keyName);
					else ImportLog.LogWarning(ImportResources.UnsupportedRegistryNodeFormat, keyName);
					return null;
				}

				return outputKey;
			}
			catch (Exception ex)
			{
				ImportLog.LogError("An error ocurred while importing registry key {0}: {1}", keyName, ex.Message);
				LogManager.Current.Trace(LogManager.TraceLevel.Error, Util.GetExceptionDetails(ex));
				return null;
			}
		}

		/// <summary>
		/// Writes one value into the key's node, with path tokens applied to both the value name
		/// and any string data. A null value becomes the empty default for its kind: an empty
		/// array, 0, or an empty string.
		/// </summary>
		public static void SetRegistryValue(VirtualKeyNode key, string valueName, RegistryValueKind valueKind, object value)
		{
			try
			{
				var replacedName = Pathing.ReplacePathTokens(valueName);
				var valueNode = key.GetValue(replacedName, true, (int[])null);
				switch (valueKind)
				{
					case RegistryValueKind.Binary:
						valueNode.BlobValue = (byte[])(value ?? new byte[0]);
						break;
					case RegistryValueKind.DWord:
						// The unsigned cast undoes the signed reinterpretation done in
						// GetRegistryValue. A null value becomes 0.
						valueNode.UInt32Value = (UInt32)((int?)value ?? 0);
						break;
					case RegistryValueKind.QWord:
						valueNode.UInt64Value = (UInt64)((long?)value ?? 0L);
						break;
					case RegistryValueKind.String:
						string str = (string)(value ?? string.Empty);
						valueNode.StringValue = Pathing.ReplacePathTokens(str);

						// The tuple covers the whole stored string: for an 11-character string
						// after token replacement it is {0, 0, 11}.
						valueNode.PathInformationTuples = new [] { 0, 0, valueNode.StringValue.Length };
						
						break;
					case RegistryValueKind.ExpandString:
						string expand = (string)(value ?? string.Empty);
						valueNode.ExpandStringValue = Pathing.ReplacePathTokens(expand);
						
						valueNode.PathInformationTuples = new [] { 0, 0, valueNode.ExpandStringValue.Length };

						break;
					case RegistryValueKind.MultiString:
						// Token replacement writes into this same array, so the caller's array
						// gets the replaced strings too. Each entry gets its own whole-string
						// tuple.
						string[] multi = (string[]) (value ?? new string[0]);
						int[][] multiInfo = new int[multi.Length][];

						for (int i = 0; i < multi.Length; i++)
						{
							multi[i] = Pathing.ReplacePathTokens(multi[i]);
							multiInfo[i] = new int[] { 0, 0, multi[i].Length };
						}
						valueNode.StringArrayValue = multi;
						
						valueNode.PathInformationTuplesArray = multiInfo;
						break;
					default:
						// Unknown kinds and kinds with no case above, such as None, land here;
						// they are logged and not written.
						ImportLog.LogWarning(ImportResources.UnsupportedRegistryNodeFormat3, key.GetFullPath(), valueName, valueKind);
						break;
				}
			}
			catch (Exception ex)
			{
				ImportLog.LogError("An error ocurred while importing registry key {0} with value {1} {2}: {3}", key.GetFullPath(), valueName, valueKind, ex.Message);
				LogManager.Current.Trace(LogManager.TraceLevel.Error, Util.GetExceptionDetails(ex));
			}
		}

		/// <summary>
		/// Matching is exact and case-sensitive. Null, lower-case names and types such as
		/// REG_DWORD_BIG_ENDIAN all return Unknown.
		/// </summary>
		public static RegistryValueKind GetRegistryValueKind(string typeAttr)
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

		/// <summary>
		/// Rewrites keyName in place and returns true if the text changed at all, whether through
		/// root mapping or through token replacement alone.
		/// </summary>
		private static bool _ReplaceRegistryRoot(ref string keyName)
		{
			var old = keyName;

			//Get rid of local appv root if present
			var move = keyName.Replace(LocalAppVRegistryRoot, "");

			// Roots are tried longest first so the most specific one wins.
			// "\REGISTRY\USER\[{AppVCurrentUserSID}]_Classes" must be checked before
			// "\REGISTRY\USER\[{AppVCurrentUserSID}]", which in turn must come before
			// "\REGISTRY\USER".
			foreach (var root in RegistryRoots.Keys.OrderByDescending(k => k.Length))
			{
				if (move.StartsWith(root))
				{
					// e.g. "HKEY_LOCAL_MACHINE\Braretro-App-V\REGISTRY\MACHINE\SOFTWARE\X" becomes
					// "@HKLM@\SOFTWARE\X".
					keyName = move.Replace(root, RegistryRoots[root]);
					break;
				}
			}

			// Tokens are replaced even when no root matched, so a name that matched no root can
			// still come back changed.
			keyName = Pathing.ReplacePathTokens(keyName);
			return !string.Equals(old, keyName);
		}


		#endregion
	}
}
