/*
 * Imports an MSIX package into a Configuration and saves it as an .xappl file in the output
 * folder. DoImport runs a fixed sequence: it extracts the ZIP into a .tmp folder, copies its files
 * into the default layer's virtual filesystem, and reads AppxManifest.xml for metadata and startup
 * files. It then mounts registry.dat as a temporary hive, imports it, loads services, saves and
 * deletes the temp folder. The file, manifest and registry steps log their own errors and let the
 * import go on. Extraction has no handler of its own, so its failures, like any exception reaching
 * DoImport, make it return false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

using Microsoft.Win32;

using Braretro.Common.Utility;
using PelvaZa.Config;
using PelvaZa.Import.AppV;
using static PelvaZa.Import.AppV.Pathing;

namespace PelvaZa.Import
{
	public class ImportMsix
	{
		/// <summary>
		/// Quick synchronous pre-validation check: verifies the MSIX ZIP package exists and
		/// contains an AppxManifest.xml entry.
		/// </summary>
		public static bool Verify(string packagePath)
		{
			// Any failure, whether a missing file, a non-ZIP file or an unreadable archive, is
			// caught and reported as false, so Verify does not throw.
			try
			{
				using (var archive = ZipFile.OpenRead(packagePath))
				{
					// Only an entry at the archive root counts; a manifest nested in a subfolder
					// does not.
					return archive.GetEntry("AppxManifest.xml") != null;
				}
			}
			catch
			{
				return false;
			}
		}

		public static bool DoImport(Configuration config, string packagePath, string outputFolder, Progress status)
		{
			// Resetting first keeps errors and the summary from a previous import out of this
			// one's log.
			ImportLog.Reset();
			Progress.EnsureNonNull(ref status);

			try
			{
				string fileName = LongFile.GetFileName(packagePath);
				// The output folder serves as both configuration root and output location, and it
				// also receives the temp extraction folder and the .xappl file.
				config.SetConfigurationRootDirPath(outputFolder);
				config.OutputLocation = outputFolder;

				ImportUtil.SetImporterMetadata(config);

				// extractPath becomes "<package name>.tmp" inside outputFolder; every later step
				// reads from it.
				_ExtractPackage(packagePath, outputFolder, out var extractPath, status);
				_ReadFiles(config, extractPath, VirtualNodeIsolation.Merge, status);
				_ReadPackage(config, extractPath, status);

				// registry.dat is optional; without it the registry step is skipped and only
				// logged.
				string registryDat = Path.Combine(extractPath, "registry.dat");
				if (LongFile.FileExists(registryDat))
				{
					_ReadRegistry(config.Layers.DefaultLayer.Registry, registryDat, VirtualNodeIsolation.Merge, status);
				}
				else
				{
					ImportLog.LogInfo("No registry.dat found in package; skipping registry import.");
				}
				status.StartPhase(ImportResources.VirtualServicesProcessing, 0);
				// This runs after the registry import because services are loaded from the default
				// layer's registry, which _ReadRegistry has just filled.
				config.Layers.DefaultLayer.Services.LoadFromRegistry();
				status.StartPhase(ImportResources.FinalConfigProcessing, 1);

				// For example, a package "Tool.msix" is saved as "Tool.xappl" in outputFolder.
				string xapplFileName = Path.GetFileNameWithoutExtension(fileName) + ".xappl";
				string xapplFilePath = Path.Combine(outputFolder, xapplFileName);
				status.StartObject(ImportResources.ConfigurationSave);
				config.Save(xapplFilePath);
				ImportLog.LogSummary(ImportResources.ImportAppVToXapplFormat3, fileName, ImportResources.PackageText, xapplFileName);
				// Delete temp files
				status.StartPhase(ImportResources.DeleteTempFiles, 0);

				// The temp folder is removed only when every earlier step returns normally; if an
				// exception reaches the catch, the extracted files stay in outputFolder.
				if (LongFile.DirectoryExists(extractPath))
				{
					LongFile.DeleteDirectory(extractPath, recursive: true);
				}

				return true;
			}
			catch (Exception ex)
			{
				// Only the message is logged; the exception is not rethrown, and the caller sees
				// false.
				ImportLog.LogError(ImportResources.ExceptionFormat, ex.Message);
				return false;
			}
		}

		private static void _ExtractPackage(string packagePath, string outputFolder, out string destinationPath, Progress status)
		{
			ImportLog.LogInfo(ImportResources.ExtractStartFormat, packagePath);
			status.StartPhase(ImportResources.ExtractStart);

			// An existing folder of the same name is deleted first, so files from an earlier run
			// can't mix with this package.
			string destinationName = Path.GetFileNameWithoutExtension(packagePath) + ".tmp";
			destinationPath = Path.Combine(outputFolder, destinationName);
			if (LongFile.DirectoryExists(destinationPath))
			{
				LongFile.DeleteDirectory(destinationPath, recursive: true);
			}
			// The full path gets exactly one trailing separator, so the prefix test below rejects
			// a sibling folder such as "App.tmpX" that shares the name as a prefix.
			string destinationRoot = LongFile.GetFullPath(destinationPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			using (var archive = ZipFile.OpenRead(packagePath))
			{
				foreach (var entry in archive.Entries)
				{
					using (var source = entry.Open())
					{
						// Entry names are percent-decoded, so "My%20File.txt" becomes "My
						// File.txt", and forward slashes become the platform separator.
						string relativePath = Uri.UnescapeDataString(entry.FullName).Replace('/', Path.DirectorySeparatorChar);
						string targetPath = LongFile.GetFullPath(Path.Combine(destinationPath, relativePath));
						// After full-path resolution, a name with ".." segments or a rooted name
						// can land outside the extraction folder; such entries are skipped with a
						// warning.
						if (!targetPath.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
						{
							ImportLog.LogWarning("Skipping package entry '{0}' outside the extraction folder.", entry.FullName);
							continue;
						}
						string targetDirectory = LongFile.GetDirectoryName(targetPath);
						if (!LongFile.DirectoryExists(targetDirectory))
						{
							LongFile.CreateDirectory(targetDirectory, true);
						}
						// FileMode.Create overwrites, so if two entries map to the same path, the
						// last one's content remains.
						using (var destination = LongFile.Open(targetPath, FileMode.Create))
						{
							Util.CopyStream(source, destination);
						}
					}
				}
			}
		}

		/// <summary>
		/// AppxManifest.xml is the MSIX equivalent of the AppV PackageManifest.xml; it identifies
		/// the application name/version, its publisher, and the executable entrypoints which the
		/// virtualized runtime should launch.
		/// </summary>
		private static void _ReadPackage(Configuration config, string extractPath, Progress status)
		{
			try
			{
				ImportLog.LogInfo(ImportResources.PackageStartFormat, extractPath);
				status.StartPhase(ImportResources.PackageStart);
				string manifestPath = Path.Combine(extractPath, "AppxManifest.xml");
				// Load throws if the manifest is missing or malformed; the catch below logs it,
				// and the import continues without metadata or startup files.
				XElement package = XElement.Load(manifestPath);

				// Properties
				var properties = package.Element(_manifestNs + "Properties");
				if (properties != null)
				{
					string title = properties.Element(_manifestNs + "DisplayName")?.Value;
					// Values starting with "ms-resource:" are resource references, not literal
					// text, so they are left unset.
					if (!string.IsNullOrEmpty(title) && !title.StartsWith("ms-resource:"))
					{
						config.StandardMetadata.Title = title;
					}
					string publisher = properties.Element(_manifestNs + "PublisherDisplayName")?.Value;
					if (!string.IsNullOrEmpty(publisher) && !publisher.StartsWith("ms-resource:"))
					{
						config.StandardMetadata.Publisher = publisher;
					}
					string packageDescription = properties.Element(_manifestNs + "Description")?.Value;
					if (!string.IsNullOrEmpty(packageDescription) && !packageDescription.StartsWith("ms-resource:"))
					{
						config.StandardMetadata.Description = packageDescription;
					}
				}

				// Identity Version
				var identity = package.Element(_manifestNs + "Identity");
				if (identity != null)
				{
					string version = identity.Attribute("Version")?.Value;
					if (!string.IsNullOrEmpty(version))
					{
						// The manifest version only fills an empty version or one equal to
						// "@INHERIT@"; any other version already in the configuration is kept.
						if (string.IsNullOrEmpty(config.StandardMetadata.Version) || config.StandardMetadata.Version == "@INHERIT@")
						{
							config.StandardMetadata.Version = version;
						}
					}
				}

				// Application entrypoints
				var applications = package.Element(_manifestNs + "Applications");
				if (applications != null)
				{
					foreach (var app in applications.Elements(_manifestNs + "Application"))
					{
						string exe = app.Attribute("Executable")?.Value;
						if (!string.IsNullOrEmpty(exe))
						{
							// For example, Executable "bin/App.exe" becomes
							// "@APPDIR@\bin\App.exe", which matches where _ReadFiles places
							// non-VFS content.
							string commandLine = "@APPDIR@\\" + exe.Replace("/", "\\");
							string description = null;
							var visualElements = app.Element(_uapNs + "VisualElements");
							if (visualElements != null)
							{
								string dn = visualElements.Attribute("DisplayName")?.Value;
								if (!string.IsNullOrEmpty(dn) && !dn.StartsWith("ms-resource:"))
								{
									description = dn;
								}
							}
							// Applications without an Executable attribute are skipped; the
							// description stays null unless VisualElements has a literal
							// DisplayName.
							var sf = new StartupFile(config, commandLine, description, null, false);
							config.StartupFiles.Add(sf);
						}
					}
					// The count covers all of config.StartupFiles, not just those added here, and
					// only a lone entry is marked default; with several, none is chosen.
					if (config.StartupFiles.Count == 1)
					{
						config.StartupFiles[0].Default = true;
					}
				}
			}
			catch (Exception ex)
			{
				ImportLog.LogError("An error occurred while reading the package manifest: {0}", ex.Message);
			}
		}

		/// <summary>
		/// MSIX maps directly to the virtual filesystem: package-relative top-level
		/// folders like VFS\ProgramFilesX64 correspond to the same vroot tokens that AppV
		/// paths already use, while @APPDIR@ holds the application's own content.
		/// </summary>
		private static void _ReadFiles(Configuration config, string extractPath, VirtualNodeIsolation defaultIsolation, Progress status)
		{
			try
			{
				ImportLog.LogInfo(ImportResources.ImportFilesystem);
				status.StartPhase(ImportResources.ImportFilesystem);
				var layer = config.Layers.DefaultLayer;
				// The physical folder for a virtual directory is this root combined with the
				// directory's GetFullPath.
				string filesRootPath = config.GetFilesPathForLayer(layer.Name);
				var fs = layer.Filesystem;

				string vfsPath = Path.Combine(extractPath, "VFS");
				if (LongFile.DirectoryExists(vfsPath))
				{
					foreach (string directoryPath in LongFile.GetDirectories(vfsPath))
					{
						string dirName = LongFile.GetFileName(directoryPath);
						// Pathing's PathTokens maps VFS folder names to vroot tokens; unmatched
						// folders and their files are not imported.
						if (PathTokens.TryGetValue(dirName, out var vrootToken))
						{
							_ReadFilesRecurse(fs, directoryPath, filesRootPath, vrootToken, defaultIsolation, status);
						}
						else
						{
							ImportLog.LogWarning("Unrecognized MSIX VFS folder '{0}'; skipping.", dirName);
						}
					}
				}
				// @APPDIR@ is created even when the package root has no application files.
				var appDir = fs.GetDir("@APPDIR@", true, defaultIsolation);
				string appDirTargetPath = Path.Combine(filesRootPath, appDir.GetFullPath());
				LongFile.CreateDirectory(appDirTargetPath, true);
				// Root-level files go directly into @APPDIR@, except the metadata files listed in
				// _packageMetadataFiles.
				foreach (string filePath in LongFile.GetFiles(extractPath))
				{
					string fileName = LongFile.GetFileName(filePath);
					if (_packageMetadataFiles.Contains(fileName))
					{
						continue;
					}
					status.StartObject(filePath);
					string targetPath = Path.Combine(appDirTargetPath, fileName);
					LongFile.CopyFile(filePath, targetPath, overwrite: true);
					appDir.GetFile(fileName, true).SetSourcePath(targetPath);
				}
				foreach (string directoryPath in LongFile.GetDirectories(extractPath))
				{
					string dirName = LongFile.GetFileName(directoryPath);
					// VFS was mapped above, so it is skipped here; every other top-level folder
					// goes under @APPDIR@ with the same name.
					if (string.Equals(dirName, "VFS", StringComparison.OrdinalIgnoreCase))
					{
						continue;
					}
					string configPath = Path.Combine("@APPDIR@", dirName);
					_ReadFilesRecurse(fs, directoryPath, filesRootPath, configPath, defaultIsolation, status);
				}
			}
			catch (Exception e)
			{
				ImportLog.LogError("An error occurred while importing the package filesystem: {0}", e.Message);
			}
		}

		/// <summary>
		/// Mirrors sourcePath into the virtual directory configPath and its physical folder, depth
		/// first. Each call has its own catch, so an error stops the rest of that folder's files
		/// and subfolders, while the caller's remaining siblings are still processed.
		/// </summary>
		private static void _ReadFilesRecurse(VirtualFilesystem fs, string sourcePath, string layerFilesRootPath, string configPath, VirtualNodeIsolation defaultIsolation, Progress status)
		{
			try
			{
				var dir = fs.GetDir(configPath, true, defaultIsolation);
				string targetPath = Path.Combine(layerFilesRootPath, dir.GetFullPath());
				LongFile.CreateDirectory(targetPath, true);
				foreach (string filePath in LongFile.GetFiles(sourcePath))
				{
					status.StartObject(filePath);
					string fileName = LongFile.GetFileName(filePath);
					string fileTargetPath = Path.Combine(targetPath, fileName);
					LongFile.CopyFile(filePath, fileTargetPath, overwrite: true);
					dir.GetFile(fileName, true).SetSourcePath(fileTargetPath);
				}
				foreach (string directoryPath in LongFile.GetDirectories(sourcePath))
				{
					string dirName = LongFile.GetFileName(directoryPath);
					_ReadFilesRecurse(fs, directoryPath, layerFilesRootPath, Path.Combine(configPath, dirName), defaultIsolation, status);
				}
			}
			catch (Exception e)
			{
				ImportLog.LogError("An error occurred while importing the package filesystem: {0}", e.Message);
			}
		}

		private static void _ReadRegistry(VirtualRegistry registry, string registryDatFile, VirtualNodeIsolation isolation, Progress status)
		{
			// The hive is mounted under HKLM with this generated subkey name, and the same name is
			// used to unload it.
			string rootKeyName = RegistryImporter.CreateRegistryRootName();
			bool loaded = false;
			try
			{
				string statusName = string.Format(ImportResources.RegistryStartFormat, registryDatFile);
				ImportLog.LogInfo(statusName);
				status.StartPhase(statusName, 0);
				// loaded is set only after Load succeeds, so the finally block unloads only a hive
				// that was actually mounted, even when an import below throws.
				if (RegistryInterop.Load(rootKeyName, registryDatFile))
				{
					loaded = true;
					// The four roots are imported in this order into the same virtual registry,
					// and each using block closes its key before finally unloads the hive.
					using (RegistryKey root = Registry.LocalMachine.OpenSubKey(rootKeyName + "\\" + RegistryImporter.AppVRegistryRootHKLM))
					{
						RegistryImporter.Import(registry, root, isolation, status);
					}
					using (RegistryKey root = Registry.LocalMachine.OpenSubKey(rootKeyName + "\\" + RegistryImporter.AppVRegistryRootHKU))
					{
						RegistryImporter.Import(registry, root, isolation, status);
					}
					using (RegistryKey root = Registry.LocalMachine.OpenSubKey(rootKeyName + "\\" + RegistryImporter.AppVRegistryRootHKCU))
					{
						RegistryImporter.Import(registry, root, isolation, status);
					}
					using (RegistryKey root = Registry.LocalMachine.OpenSubKey(rootKeyName + "\\" + RegistryImporter.AppVRegistryRootHKCUClasses))
					{
						RegistryImporter.Import(registry, root, isolation, status);
					}
				}
			}
			catch (Exception e)
			{
				ImportLog.LogError("An error occurred while importing the package registry: {0}", e.Message);
			}
			finally
			{
				if (loaded)
				{
					RegistryInterop.Unload(rootKeyName);
				}
			}
		}

		/// <summary>
		/// Manifest elements are matched by qualified name, so elements under any other namespace
		/// are not found and are left out.
		/// </summary>
		private static readonly XNamespace _manifestNs = "http://schemas.microsoft.com/appx/manifest/foundation/windows10";
		private static readonly XNamespace _uapNs = "http://schemas.microsoft.com/appx/manifest/uap/windows10";

		/// <summary>
		/// Package metadata files at the package root: the manifest, the block map, the content
		/// types list and the raw registry hive (imported directly from <c>registry.dat</c>).
		/// None of these are part of the application's own file tree.
		/// </summary>
		private static readonly HashSet<string> _packageMetadataFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"AppxManifest.xml",
			"AppxBlockMap.xml",
			"[Content_Types].xml",
			"registry.dat",
		};
	}
}
