using System;
using System.Collections.Generic;
using System.IO;
using Braretro.Common.Utility;
using TelvoVex.Common.Properties;
using PelvaZa.Config;
using PelvaZa.Core;
using PelvaZa.Build.Msi;
using PelvaZa.Core.Images.Icon;

namespace TelvoVex.Common.Msi {
	using Msi = PelvaZa.Core.Images.Win32.Msi;

	public class MsiBuilder {
		private const string c_sComponent     = "C__F2B0D22B7585408992FA29FB3EFB871D";
		/// <summary>
		/// In Windows Installer formatted text, "[#key]" resolves to the installed path of the File
		/// row with that key. This key has to match a file in the setup template.
		/// </summary>
		private const string c_sAppPathVariable = "[#_F2B0D22B7585408992FA29FB3EFB871D]";
		private const string c_sIconComponent = "C__1C0DDC7921F345A4815D6F74EB49394A";
		private const string c_sFeature = "DefaultFeature";

		public const int PhaseCount = 5;

		public static void Package(Configuration config, Progress status) {
			if (config == null) throw new ArgumentNullException("config");
			if (status == null) throw new ArgumentNullException("status");
			// A fresh UpgradeCode is used when previous versions are not to be upgraded, so the
			// package shares no upgrade family with earlier builds and never removes them.
			if (!config.Msi.UpgradePreviousVersion)
				config.Msi.UpgradeCode = Guid.NewGuid();

			Configuration.RollbackChanges(
				config,
				delegate(Configuration c, Stream s, string workingDir) {
					PelvaZa.Build.VirtualMachineLink.PrebuildConfigChanges(c);

					string sOutputMsiPath = !string.IsNullOrEmpty(c.Msi.OutputMsiPath) ? c.Msi.OutputMsiPath : Path.ChangeExtension(c.CalculatedOutputFilePath, ".msi");
					_Package(c.Msi, sOutputMsiPath, c.CalculatedOutputFilePath, c.CreateLiteralSandboxPath(), c.Layers.DefaultLayer.GetAllShortcuts(), c.Layers.DefaultLayer.ProgIds,
						c.Layers.DefaultLayer.Extensions, c.Layers.DefaultLayer.DefaultPrograms, c.GetResourceIcon(), status);
				}
			);
		}

		private static void _Package(MsiConfig msiConfig, string sOutputMsiPath, string sApplicationPath, string sSandboxPath, List<Shortcut> alShortcuts, ProgIdCollection alProgIds, ExtensionCollection listExtensions, DefaultProgramCollection listDefaultPrograms, ResourceIcon icon, Progress status) {
			try {
				status.StartMarqueePhase(Resources.MsiProgressOverall);
				status.StartObject(Resources.MsiProgressConfigure);
				//Assert source file exists.
				if (!File.Exists(VirtualPathsEx.SetupTemplatePath))
					throw new Exception(Messages.MissingMsiSourcePackageError + VirtualPathsEx.SetupTemplatePath);
				
				using (MsiPackage setup = new MsiPackage(sOutputMsiPath, sApplicationPath, VirtualPathsEx.SetupTemplatePath, null)) {
					#region File SummaryInformation

					setup.Database.SummaryInfo.SetStringProperty(Msi.SummaryInfo.PropertySet.Title, msiConfig.Title);
					setup.Database.SummaryInfo.SetStringProperty(Msi.SummaryInfo.PropertySet.Subject, msiConfig.Subject);
					setup.Database.SummaryInfo.SetStringProperty(Msi.SummaryInfo.PropertySet.Author, msiConfig.Author);
					setup.Database.SummaryInfo.SetStringProperty(Msi.SummaryInfo.PropertySet.Keywords, msiConfig.Keywords);
					setup.Database.SummaryInfo.SetStringProperty(Msi.SummaryInfo.PropertySet.Comments, msiConfig.Description);
					// The summary RevisionNumber is the package code. A new braced upper-case GUID
					// is used on every build, so no two generated packages share one.
					setup.Database.SummaryInfo.SetStringProperty(Msi.SummaryInfo.PropertySet.RevisionNumber, Guid.NewGuid().ToString("B").ToUpper());

					#endregion
					#region WordCount

					if (msiConfig.IsolatePerUser) {
						/* Word Count flags.
						 * The flag is a bit field that sets the properties of an installer package (.msi file).
						 * The following flags are valid. These flags are additive. Certain flags might be
						 * ignored if the result conflicts with existing settings or properties.
						 * 
						 * Bit	Value	Description
						 * 0	0x1		Source is short filenames
						 * 1	0x2		Package is compressed
						 * 2	0x4		Administrative image
						 * 3	0x8		Install can request elevated privileges
						 */

						//To make the package non-elevatable, we must activate the bit 3 (value at 8) of the flag
						int flags = setup.Database.SummaryInfo.GetIntProperty(Msi.SummaryInfo.PropertySet.WordCount);
						// The OR keeps the template's other word-count bits, such as compression,
						// and only adds 0x8. This applies to per-user packages only.
						setup.Database.SummaryInfo.SetIntProperty(Msi.SummaryInfo.PropertySet.WordCount, flags | (int)WordCountSummaryFlag.NoElevatedPrivileges);
					}

					#endregion
					#region Properties table

					if (msiConfig.IsolatePerUser) {
						setup.Database.Properties["FolderForm_AllUsersVisible"] = "0";
						setup.Database.Properties["FolderForm_AllUsers"] = "ME";
					} else {
						setup.Database.Properties["FolderForm_AllUsersVisible"] = "1";
						setup.Database.Properties["FolderForm_AllUsers"] = "ALL";
					}
					setup.Database.Properties["ProductName"] = msiConfig.ProductName;
					setup.Database.Properties["ProductVersion"] = msiConfig.ProductVersion;
					setup.Database.Properties["Manufacturer"] = msiConfig.Manufacturer;
					setup.Database.Properties["ProductLanguage"] = msiConfig.ProductLanguage;
					// Empty author, description or URL fall back to ProductName, so these
					// Add/Remove Programs fields always get a value.
					setup.Database.Properties["ARPCONTACT"] = string.IsNullOrEmpty(msiConfig.Author) ? msiConfig.ProductName : msiConfig.Author;
					setup.Database.Properties["ARPCOMMENTS"] = string.IsNullOrEmpty(msiConfig.Description) ? msiConfig.ProductName : msiConfig.Description;
					setup.Database.Properties["ARPURLINFO"] = string.IsNullOrEmpty(msiConfig.ManufacturerUrl) ? msiConfig.ProductName : msiConfig.ManufacturerUrl;
					// Only public properties listed here reach the elevated part of the install.
					// PREVIOUSVERSIONSINSTALLED matters only when upgrading.
					setup.Database.Properties["SecureCustomProperties"] = msiConfig.UpgradePreviousVersion ? "PREVIOUSVERSIONSINSTALLED;NEWERPRODUCTFOUND" : "NEWERPRODUCTFOUND";
					setup.Database.Properties["ProductCode"] = msiConfig.ProductCode.ToString("B").ToUpper();
					setup.Database.Properties["UpgradeCode"] = msiConfig.UpgradeCode.ToString("B").ToUpper();

					#endregion
					#region UpgradeTable table

					// The template's Upgrade row is keyed by its own upgrade code. It has to be
					// re-keyed to the configured UpgradeCode, or it would detect the template's
					// product family instead of this one.
					Msi.Upgrade upgrade = setup.Database.Upgrades[new Guid("{ABB3E884-B340-44FC-A750-5716C5E21AC9}")];
					upgrade.VersionMin = msiConfig.ProductVersion;
					setup.Database.Upgrades.ChangeUpgradeCode(upgrade, msiConfig.UpgradeCode);
					Msi.Upgrade uninstallOlderVersionsUpgrade = setup.Database.Upgrades[new Guid("{ABB3E884-B340-44FC-A750-5716C5E21AC9}")];
					uninstallOlderVersionsUpgrade.VersionMax = msiConfig.ProductVersion;
					setup.Database.Upgrades.ChangeUpgradeCode(uninstallOlderVersionsUpgrade, msiConfig.UpgradeCode);
					
					#endregion
					#region Component table

					setup.Database.Components.ChangeComponentId(setup.Database.Components[new Guid("{F9E62ADD-9A58-BCA0-8FC8-2FBDD88AE771}")], msiConfig.ComponentId);

					#endregion
					#region CustomAction table

					// [ProgramFilesFolder] already ends in a backslash, but the expanded
					// [%APPDATA] does not. For a folder named "App" this gives "[%APPDATA]\App" or
					// "[ProgramFilesFolder]App".
					string sTargetDir = (msiConfig.IsolatePerUser ? "[%APPDATA]\\" : "[ProgramFilesFolder]") + msiConfig.ApplicationFolder;
					setup.Database.CustomActions.ChangeTarget(setup.Database.CustomActions["DIRCA_TARGETDIR"], sTargetDir);
					setup.Database.CustomActions.ChangeTarget(setup.Database.CustomActions["DeleteSandbox"], "/XDeleteSandbox=\"" + sSandboxPath + "\"");

					#endregion
					#region Registry tables

					// Main Icon
					if (icon != null) {
						// The icon file exists only inside this using block, so Icons.Add has to
						// consume it before the temporary directory is disposed.
						using (var tempDirectory = new TempDirectory()) {
							var iconFilePath = Path.Combine(tempDirectory.TempPath, "main-icon.ico");
							icon.CreateIcoFile(iconFilePath);
							setup.Database.Icons.Add("main-icon.ico", iconFilePath);
						}
					}
					
					// Shorcuts
					foreach (Shortcut shortcut in alShortcuts) {
						string sIconFilenameWithoutPath = null;
						if (shortcut.ResourceIcon != null) {
							using (var tempDirectory = new TempDirectory()) {
								// Fancy UUID
								sIconFilenameWithoutPath = _NewGuidString() + ".exe";
								var iconFilePath = Path.Combine(tempDirectory.TempPath, sIconFilenameWithoutPath);
								shortcut.ResourceIcon.CreateIcoFile(iconFilePath);
								setup.Database.Icons.Add(sIconFilenameWithoutPath, iconFilePath);
							}
						}
						// Actual msi folder
						Msi.Directory directory = _GetOrCreateDirectory(setup.Database, shortcut.GetMsiPath());
						// Description = displayed rollover	msi
						Msi.Shortcut sc = new Msi.Shortcut(_NewGuidString(), directory.DirectoryId, shortcut.Filename, c_sComponent, c_sFeature, string.Format("/XShellEx=\"{0}\" {1}", shortcut.Target.FullPath, shortcut.Arguments), shortcut.Description, 0, sIconFilenameWithoutPath, 0, shortcut.ShowCmd, null);
						// Each shortcut belongs to c_sComponent and passes its real target as
						// /XShellEx plus its arguments, e.g. /XShellEx="C:\App\a.exe" -x.
						setup.Database.Shortcuts.Add(sc);
					}

					// Extensions registered in MsiConfig
					foreach (Extension extension in listExtensions) {
						Msi.Registry r = _CreateClassesKey(extension.Name, extension.ProgId);

						setup.Database.RegistryKeys.Add(r);
						if (!string.IsNullOrEmpty(extension.MimeType)) {
							Msi.Registry rr = _CreateClassesKey(extension.Name, "Content Type", extension.MimeType);
							setup.Database.RegistryKeys.Add(rr);
						}
					}
					// All ProgIds (we need to build all, since file association or default program can reference any progIds)
					foreach (ProgId progId in alProgIds) {
						_RegisterProgId(progId, progId.Name, setup);
					}
					
					// All DefaultPrograms
					foreach (DefaultProgram defaultProgram in listDefaultPrograms) {
						// For a program named "Foo" this gives
						// Software\Clients\Braretro\Foo\Capabilities. It goes under root 1
						// (current user) when isolated per user, otherwise root 2 (local machine).
						string sCapabilityPath = @"Software\Clients\Braretro\{0}\Capabilities";
						// Starting programs: lists the app in the Default programs applet
						setup.Database.RegistryKeys.Add(
							_CreateKey(
								msiConfig.IsolatePerUser,
								@"Software\RegisteredApplications",
								defaultProgram.Name,
								string.Format(sCapabilityPath, defaultProgram.Name),
								c_sComponent
							)
						);
						// Human Readable name
						setup.Database.RegistryKeys.Add(
							_CreateKey(
								msiConfig.IsolatePerUser,
								string.Format(sCapabilityPath, defaultProgram.Name),
								"ApplicationName",
								defaultProgram.Name,
								c_sComponent
							)
						);
						// Human Readable description in Default observer
						setup.Database.RegistryKeys.Add(
							_CreateKey(
								msiConfig.IsolatePerUser,
								string.Format(sCapabilityPath, defaultProgram.Name),
								"ApplicationDescription",
								defaultProgram.Description,
								c_sComponent
							)
						);
						// Reference the Main Icon, if exists
						string iconFilenameWithoutPath;
						// The ApplicationIcon value is written only when AddIcon reports that an
						// icon was added. [ICONDIR] is resolved at install time.
						if (setup.AddIcon(defaultProgram.ResourceIcon, c_sIconComponent, out iconFilenameWithoutPath)) {
							setup.Database.RegistryKeys.Add(
								_CreateKey(
									msiConfig.IsolatePerUser,
									string.Format(sCapabilityPath, defaultProgram.Name),
									"ApplicationIcon",
									"[ICONDIR]" + iconFilenameWithoutPath,
									c_sIconComponent
								)
							);
						}
						// File Associations
						foreach (DefaultExtension extension in defaultProgram.Extensions) {
							setup.Database.RegistryKeys.Add(
								_CreateKey(
									msiConfig.IsolatePerUser,
									string.Format(sCapabilityPath + @"\FileAssociations", defaultProgram.Name),
									extension.Name,
									extension.ProgId,
									c_sComponent
								)
							);
						}
						// Url Associations
						foreach (var protocol in defaultProgram.Protocols) {
							// protocol.ProgId must name an entry in alProgIds. That ProgId's
							// description, icon and verbs are registered again under the protocol
							// name.
							_RegisterProgId(alProgIds.GetFromName(protocol.ProgId), protocol.Name, setup);
							setup.Database.RegistryKeys.Add(
								_CreateClassesKey(
									protocol.Name,
									"URL Protocol",
									string.Empty
								)
							);
							setup.Database.RegistryKeys.Add(
								_CreateKey(
									msiConfig.IsolatePerUser,
									string.Format(sCapabilityPath + @"\URLAssociations", defaultProgram.Name),
									protocol.Name,
									protocol.ProgId,
									c_sComponent
								)
							);
						}
					}

					#endregion
					#region Generate
					// Call Generate to output the MSI
					setup.Save(status);

					#endregion
				}
			} catch (Exception) {
				// Progress is flagged as failed before the original exception is rethrown
				// unchanged.
				status.Exception = true;
				throw;
			}
		}

		#region Helper Methods

		//NOTE: Theoretically we should have created this tokenized path at the moment we were inserting these shortcuts or registry files since otherwise we could miss some paths directives, but
		// since the path is always one of the Msi.Installer accepted ones (from source or target), we don't really care at all and can treat all of them in a central place when creating the msi.
		// The only way to break this is if we implement subsystems paths in the virtual files too.
		private static string _ConvertToMsiPathTokens(string sPath) {
			// The trailing backslash is consumed because MSI folder properties already end with
			// one. The x86 and 64-bit tokens map to the same folder, e.g. "@SYSWOW64@\a.dll"
			// becomes "[SystemFolder]a.dll".
			return
				sPath.
					Replace(@"@PROGRAMFILES@\", @"[ProgramFilesFolder]").
					Replace(@"@PROGRAMFILESX86@\", @"[ProgramFilesFolder]").
					Replace(@"@SYSDRIVE@\", @"[WindowsVolume]"). 
					Replace(@"@SYSTEM@\", @"[SystemFolder]").
					Replace(@"@SYSWOW64@\", @"[SystemFolder]").
					Replace(@"@WINDIR@\", @"[WindowsFolder]").
					Replace(@"@PROGRAMFILESCOMMON@\", @"[CommonFiles]").
					Replace(@"@PROGRAMFILESCOMMONX86@\", @"[CommonFiles]")
			;
		}

		private static void _RegisterProgId(ProgId progId, string sName, MsiPackage setup) {
			Msi.Registry r = _CreateClassesKey(sName, progId.Description);
			setup.Database.RegistryKeys.Add(r);
			// Url protocol
			if (progId.UrlProtocol == true) {
				Msi.Registry rUrlProtocol = _CreateClassesKey(sName, "URL Protocol", string.Empty);
				setup.Database.RegistryKeys.Add(rUrlProtocol);
			}

			// Icon
			string iconFilenameWithoutPath;
			if (setup.AddIcon(progId.ResourceIcon, c_sIconComponent, out iconFilenameWithoutPath)) {
				// Root 0 is the classes root. The icon path is resolved from [ICONDIR] at install
				// time.
				Msi.Registry rIcon = _CreateDefaultIconKey(sName, 0, iconFilenameWithoutPath);
				setup.Database.RegistryKeys.Add(rIcon);
			}

			// default verb
			Msi.Registry rDefaultVerbName = _CreateClassesKey(string.Format("{0}\\shell", sName), progId.DefaultVerbName);
			setup.Database.RegistryKeys.Add(rDefaultVerbName);

			// verbs related to progId
			foreach (var verb in progId.Verbs) {
				Msi.Registry rVerb = _CreateClassesKey(string.Format("{0}\\shell\\{1}", sName, verb.Name), verb.CommandName);
				setup.Database.RegistryKeys.Add(rVerb);

				// if no target subverb : we map the progid verb to sub verbs
				string sTargets;
				// With no target, the opened item is passed as %1 together with the verb name, and
				// arguments %2 to %9 are forwarded.
				if (!string.IsNullOrEmpty(verb.Target)) {
					sTargets = string.Format("/XShellEx=\"{0}\" {1}", verb.Target, verb.Arguments);
				} else {
					sTargets = string.Format("/XShellEx=\"%1\" /XShellExVerb=\"{0}\" %2 %3 %4 %5 %6 %7 %8 %9", verb.Name);
				}
				// For verb "open" and a target "x.exe", this gives "[#...]" /XShellEx="x.exe"
				// followed by the verb's arguments, quoted around the application path.
				Msi.Registry rCommand = _CreateClassesKey(string.Format("{0}\\shell\\{1}\\Command", sName, verb.Name), string.Format("\"{0}\" {1}", c_sAppPathVariable, sTargets));
				setup.Database.RegistryKeys.Add(rCommand);
			}
		}

		#region Activerecord

		private static Msi.Registry _CreateDefaultIconKey(string sPath, int iRoot, string sIconFilename) {
			return new Msi.Registry(_NewGuidString(), iRoot, string.Format(@"{0}\DefaultIcon", sPath), null, "[ICONDIR]" + sIconFilename, c_sIconComponent);
		}

		private static Msi.Registry _CreateClassesKey(string sKey, string sValue) {
			return _CreateClassesKey(sKey, null, sValue);
		}

		private static Msi.Registry _CreateClassesKey(string sKey, string sName, string sValue) {
			// 0 : Classes root
			return new Msi.Registry(_NewGuidString(), 0, sKey, sName, string.IsNullOrEmpty(sValue) ? null : sValue, c_sComponent);
		}

		// 1 : Current user, 2 : Local machine
		private static Msi.Registry _CreateKey(bool isolatePerUser, string sKey, string sName, string sValue, string sComponent) {
			return new Msi.Registry(_NewGuidString(), isolatePerUser ? 1 : 2, sKey, sName, string.IsNullOrEmpty(sValue) ? null : sValue, sComponent);
		}

		/// <summary>
		/// The first path segment must be Desktop, Programs Menu or SendTo, otherwise this throws.
		/// The last segment is the shortcut name and is skipped.
		/// </summary>
		private static Msi.Directory _GetOrCreateDirectory(Msi.Database db, string sPath) {
			string[] tokens = sPath.Split('\\');

			// Analyze the first token
			Msi.Directory dir;
			if (tokens[0] == "Desktop")
				dir = db.Directories["DesktopFolder"];
			else if (tokens[0] == "Programs Menu")
				dir = db.Directories["ProgramMenuFolder"];
			else if (tokens[0] == "SendTo")
				dir = db.Directories["SendToFolder"];
			else
				throw new Exception("Invalid base shortcut folder");

			// Browse to find the right directory or create it
			for (int i = 1; i < tokens.Length - 1; i++) {
				// A new Directory row is added on every call. For example, "Programs Menu\Foo\App"
				// adds one Foo row each time it is resolved, even for the same path.
				dir = new Msi.Directory(_NewGuidString(), dir.DirectoryId, tokens[i]);
				db.Directories.Add(dir);
			}

			// A path with no subfolders, e.g. "Desktop\App", returns the base folder itself.
			return dir;
		}

		/// <summary>
		/// Creates an upper-case GUID string without separators, for consistent formatting within the table.
		/// </summary>
		/// <remarks>The format is: 0C5BDDC43C5149E7813A7A2587AB5909</remarks>
		private static string _NewGuidString() {
			return Guid.NewGuid().ToString("N").ToUpper();
		}

		#endregion
		#endregion

		[Flags]
		private enum WordCountSummaryFlag {
			ShortFileNames = 0x1,
			Compressed = 0x2,
			Administrative = 0x4,
			NoElevatedPrivileges = 0x8
		}
	}
}
