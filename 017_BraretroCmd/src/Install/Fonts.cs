/*
 * Installs fonts from configuration layers into the per-user or system fonts folder. Each font is
 * registered with GDI and the registry Fonts key and recorded in a JSON manifest at
 * Paths.Current.FontsFile(allUsers). On install, GetFontCandidates maps each configured virtual
 * path to a destination file. The first layer that yields a copy is then registered, and the
 * results are merged into the manifest keyed by file path. On uninstall, the manifest is read and
 * split by a keep predicate; dropped fonts lose their registry value, GDI resource and file, and
 * the manifest is rewritten with the kept ones unless in trial mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Text;

using Newtonsoft.Json;

using Braretro.Common.Logging;
using PelvaZa.Config;

namespace Braretro.Cmd.Install
{
	public class Fonts
	{
		public static readonly string FontFolderUser = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts");
		public static readonly string FontFolderSystem = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);

		[DllImport("gdi32.dll")]
		public static extern int AddFontResource(string lpszFilename);
		[DllImport("gdi32.dll", EntryPoint="RemoveFontResource")]
		public static extern bool RemoveFontResource(string lpFileName);
		[DllImport("user32.dll", EntryPoint="SendNotifyMessage")]
		public static extern int SendNotifyMessage(int hWnd, uint Msg, int wParam, int lParam);

		static public List<CandidateFont> GetFontCandidates(Configuration config, bool allUsers, out string fontsDestinationFolder)
		{
			// The destination is returned through the out parameter so the caller can create the
			// folder only when needed.
			fontsDestinationFolder = (allUsers ? FontFolderSystem : FontFolderUser);
			var candidates = new List<CandidateFont>();
			foreach (string fontCandidate in config.FontCandidates)
			{
				string fontFileName = Path.GetFileName(fontCandidate);
				// Only the file name is kept, so two virtual paths ending in the same file name
				// map to one destination.
				string destinationPath = Path.Combine(fontsDestinationFolder, fontFileName);
				candidates.Add(new CandidateFont { FontFilePath = destinationPath, FontName = fontFileName, VirtualPath = fontCandidate });
			}
			return candidates;
		}

		static public void InstallFonts(IEnumerable<Configuration> configs, bool allUsers, bool ovewriteFonts, List<InstalledFont> fonts, string installId = null)
		{
			foreach (Configuration config in configs)
				_InstallFonts(config, allUsers, ovewriteFonts, fonts);

			if (!string.IsNullOrEmpty(installId))
			{
				// Every entry in the list gets the id, including any the caller added before this
				// call.
				foreach (var font in fonts)
					font.InstallId = installId;
			}

			AddFontsToManfest(fonts, allUsers);
		}

		static public void InstallFonts(Configuration config, bool allUsers, bool ovewriteFonts, List<InstalledFont> fonts)
		{
			// Unlike the overload above, this one does not stamp an install id.
			_InstallFonts(config, allUsers, ovewriteFonts, fonts);

			AddFontsToManfest(fonts, allUsers);
		}

		static private void _InstallFonts(Configuration config, bool allUsers, bool overwriteFonts, List<InstalledFont> fonts)
		{
			// The folder is created at most once, and only when some font is actually copied.
			bool destDirCreated = false;
			string fontsDestinationFolder;
			List<CandidateFont> fontCandidates = GetFontCandidates(config, allUsers, out fontsDestinationFolder);

			foreach (var fontCandidate in fontCandidates)
			{
				// A font is copied when overwriting, or when its destination is missing and, for
				// per-user installs, the system folder has no file of that name. Example: a
				// per-user install of a.ttf that already exists in the system Fonts folder is
				// skipped unless overwriting.
				if (overwriteFonts || (!File.Exists(fontCandidate.FontFilePath) && (allUsers || !File.Exists(Path.Combine(FontFolderSystem, fontCandidate.FontName)))))
				{
					foreach (Layer layer in config.Layers)
					{
						// A null node means this layer lacks the file; that is logged and the next
						// layer is tried.
						var node = layer.Filesystem.GetFile(fontCandidate.VirtualPath, false);
						if (node != null)
						{
							try
							{
								if (!destDirCreated)
								{
									Directory.CreateDirectory(fontsDestinationFolder);
									destDirCreated = true;
								}

								string fontDestination = fontCandidate.FontFilePath;

								using (var src = node.CreateStream())
								using (var dest = new FileStream(fontDestination, FileMode.Create, FileAccess.Write))
									src.CopyTo(dest);

								// A null result means registration failed; the copied file stays
								// in place but is not added to the manifest.
								InstalledFont item = RegisterFont(fontDestination, allUsers);

								if (item != null)
									fonts.Add(item);

								//At the point where you've copied a font into place
								//You can break out of the looping over all the layers
								// To get fonts from the most recent layers first
								break;
							}
							catch (Exception ex)
							{
								// A copy or registration failure in one layer is logged, and the
								// loop falls through to the next layer.
								LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Unable to copy font to destination folder '{0}': {1}", fontCandidate.FontFilePath, ex.Message);
							}
						}
						else LogManager.Current.Trace(LogManager.TraceLevel.Info, "Unable to extract font {0}", fontCandidate.VirtualPath);
					}
				}
			}
		}

		static public void AddFontsToManfest(List<InstalledFont> fonts, bool allUsers)
		{
			if (fonts == null || fonts.Count == 0)
				return;

			// OpenOrCreate creates an empty manifest on first use; the same handle is reused to
			// rewrite it.
			using (FileStream fs = File.Open(Paths.Current.FontsFile(allUsers), FileMode.OpenOrCreate, FileAccess.ReadWrite))
			{
				var manifest = new Dictionary<string, InstalledFont>();

				if (fs.Length > 0)
				{
					try
					{
						// leaveOpen is true so disposing the reader leaves fs open for the rewrite
						// below.
						using (StreamReader sr = new StreamReader(fs, Encoding.UTF8, true, 4096, true))
						{
							var existingFonts = JsonConvert.DeserializeObject<List<InstalledFont>>(sr.ReadToEnd());
							foreach (var font in existingFonts)
								manifest[font.FontFilePath] = font;
						}
					}
					catch (Exception ex)
					{
						// An unparsable manifest is treated as empty, so the rewrite then holds
						// only the fonts passed in.
						LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception while deserializing installed fonts: {0}", ex);
					}
				}

				foreach (var font in fonts)
					manifest[font.FontFilePath] = font;

				fs.Seek(0, SeekOrigin.Begin);
				// Truncating first keeps a shorter JSON from leaving old bytes at the end of the
				// file.
				fs.SetLength(0);
				using (StreamWriter w = new StreamWriter(fs, Encoding.UTF8, 4096, true))
				{
					var json = JsonConvert.SerializeObject(manifest.Values);
					w.Write(json);
				}
			}
		}

		static public List<InstalledFont> UninstallFonts()
		{
			// The predicate keeps nothing, so every manifest entry for the current AllUsers
			// setting is removed.
			return UninstallFonts((InstalledFont f) => false, false, AllUsers.Enabled);
		}

		static public List<InstalledFont> UninstallFontsForInstallId(string installId, bool allUsers)
		{
			// Only entries whose InstallId equals the given id are removed; a null id matches
			// entries stored without one.
			return UninstallFonts((InstalledFont f) => !string.Equals(f.InstallId, installId), false, allUsers);
		}

		static public List<InstalledFont> UninstallExceptForPaths(HashSet<string> fontPaths, bool trial, bool allUsers)
		{
			// Fonts whose paths are in the set stay; with trial true, the caller just gets the
			// list that would be removed.
			return UninstallFonts((InstalledFont f) => fontPaths.Contains(f.FontFilePath), trial, allUsers);
		}

		/// <summary>
		/// Returns the entries chosen for removal, even in trial mode. A missing manifest yields an
		/// empty list and no change. An unparsable one unregisters nothing but, outside trial, is
		/// rewritten as an empty list.
		/// </summary>
		static public List<InstalledFont> UninstallFonts(Func<InstalledFont, bool> keep, bool trial, bool allUsers)
		{
			var toDelete = new List<InstalledFont>();
			var toKeep = new List<InstalledFont>();
			var path = Paths.Current.FontsFile(allUsers);

			try
			{
				if (File.Exists(path))
				{
					using (FileStream fs = File.Open(path, FileMode.Open, FileAccess.ReadWrite))
					{
						List<InstalledFont> allFonts = null;
						if (fs.Length > 0)
						{
							try
							{
								using (StreamReader sr = new StreamReader(fs, Encoding.UTF8, true, 4096, true))
									allFonts = JsonConvert.DeserializeObject<List<InstalledFont>>(sr.ReadToEnd());
							}
							catch (Exception ex)
							{
								LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception while deserializing installed fonts: {0}", ex);
							}
						}

						if (allFonts != null)
						{
							foreach (var font in allFonts)
							{
								if (!keep(font))
									toDelete.Add(font);
								else
									toKeep.Add(font);
							}
						}

						if (!trial)
						{
							// Fonts are unregistered before the manifest is rewritten with only
							// the kept entries.
							UnregisterFonts(toDelete);

							fs.Seek(0, SeekOrigin.Begin);
							fs.SetLength(0);
							using (StreamWriter w = new StreamWriter(fs, Encoding.UTF8, 4096, true))
							{
								var json = JsonConvert.SerializeObject(toKeep);
								w.Write(json);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				LogManager.Current.Trace(LogManager.TraceLevel.Error, "Unable to UninstallFonts:\n{0}", ex);
			}

			return toDelete;
		}

		/// <summary>
		/// The registry value name is the font family name read from the file, falling back to the
		/// file name. The returned entry records the full path and the textual key path that
		/// UnregisterFont later splits into hive and subkey.
		/// </summary>
		static public InstalledFont RegisterFont(string fontDestination, bool allUsers)
		{
			string fontRegKey;
			if (allUsers)
				fontRegKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts";
			else
				fontRegKey = @"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts";

			string destFile = Path.GetFileName(fontDestination);

			try
			{
				var collection = new System.Drawing.Text.PrivateFontCollection();
				collection.AddFontFile(fontDestination);
				string fontName = destFile;
				// A file that yields no family keeps the file name as its registry value name.
				if (collection.Families.Length > 0)
					fontName = collection.Families[0].Name;

				// The return value is ignored; a failed add still writes the registry value.
				AddFontResource(fontDestination);

				//Replacing registry value with destFile only allows system to look in the fonts folder for installed fonts
				//As well as fixing installing 2 fonts with the same name, but different filenames
				//This is sketchy opreation because if the filepath ends with *.fnt and that
				// file extension is associated with MS Word, then the registry will be set
				// to point to bogus font file which will break Word when loaded the font table
				string reg = allUsers ? destFile : fontDestination;

				Microsoft.Win32.Registry.SetValue(fontRegKey, fontName, reg, Microsoft.Win32.RegistryValueKind.String);

				LogManager.Current.Trace(LogManager.TraceLevel.Info, "Installed font '{0}' from file '{1}'", fontName, reg);
				return new InstalledFont()
				{
					FontFilePath = fontDestination,
					FontName = fontName,
					FontRegKey = fontRegKey,
				};
			}
			catch (Exception ex)
			{
				LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Exception registering font from file '{0}'\n{1}", fontDestination, ex.ToString());
				return null;
			}
		}

		static public void UnregisterFonts(List<InstalledFont> fonts)
		{
			if (fonts.Count > 0)
			{
				foreach (var font in fonts)
					UnregisterFont(font);

				// A single broadcast is sent after all removals rather than one per font.
				SendNotifyMessage(0xFFFF, 0x1D, 0, 0);
			}
		}

		static public void UnregisterFont(InstalledFont font)
		{
			// Any key string that does not start with the local-machine hive name is treated as
			// the current-user hive.
			Microsoft.Win32.RegistryKey fontRegKey = font.FontRegKey.StartsWith("HKEY_LOCAL_MACHINE", StringComparison.OrdinalIgnoreCase) ? (Microsoft.Win32.Registry.LocalMachine) : (Microsoft.Win32.Registry.CurrentUser);
			// Example: "HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts"
			// yields "SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts".
			string fontRegKeyPath = font.FontRegKey.Substring(font.FontRegKey.IndexOf('\\') + 1);
			try
			{
				using (var key = fontRegKey.OpenSubKey(fontRegKeyPath, true))
				{
					if (key != null)
					{
						// A missing value makes DeleteValue throw; that is logged, and the
						// resource and file are still removed below.
						key.DeleteValue(font.FontName);
					}
				}
			}
			catch (Exception ex)
			{
				LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Exception deleting font key '{0}': {1}", font.FontFilePath, ex.Message);
			}

			// This runs whether or not the registry value was deleted, and its result is ignored.
			RemoveFontResource(font.FontFilePath);
			try
			{
				File.Delete(font.FontFilePath);
			}
			catch (Exception ex)
			{
				LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Exception deleting font file '{0}': {1}", font.FontFilePath, ex.Message);
				// When the file can't be deleted, it is moved into a Deleted subfolder with an
				// upper-cased name: Fonts\a.ttf becomes Fonts\Deleted\A.TTF. A failed move is only
				// logged as verbose.
				string deletedFontsFolder = Path.Combine(Path.GetDirectoryName(font.FontFilePath), "Deleted");
				if (!Directory.Exists(deletedFontsFolder))
					Directory.CreateDirectory(deletedFontsFolder);

				string deletedFontsFile = Path.Combine(deletedFontsFolder, Path.GetFileName(font.FontFilePath).ToUpper());
				try
				{
					File.Move(font.FontFilePath, deletedFontsFile);
				}
				catch (Exception ex2)
				{
					LogManager.Current.Trace(LogManager.TraceLevel.Verbose, "Exception moving font file to deleted folder: {0}", ex2.Message);
				}
			}
		}
	}

	/// <summary>
	/// Manifest entry; JSON keys come from the DataMember names, and installId is omitted while
	/// null.
	/// </summary>
	[DataContract]
	public class InstalledFont
	{
		[DataMember(Name="fontFilePath")]
		public string FontFilePath;
		[DataMember(Name="fontName")]
		public string FontName;
		[DataMember(Name="fontRegKey")]
		public string FontRegKey;
		[DataMember(Name = "installId", EmitDefaultValue = false)]
		public string InstallId;
	}

	/// <summary>
	/// Install target: FontFilePath is the destination, FontName is the file name rather than the
	/// family name, and VirtualPath is the source path looked up in each layer.
	/// </summary>
	public class CandidateFont
	{
		public string FontFilePath;
		public string FontName;
		public string VirtualPath;

		public override string ToString()
		{
			return FontFilePath;
		}
	}
}
