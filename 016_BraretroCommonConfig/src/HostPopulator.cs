using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Braretro.Common.Config.XenocodeCustom;
using PelvaZa.Core.Utility;
using PelvaZa.Core.Xml;
using Braretro.Common.Logging;
using Braretro.Common.Utility;
using PelvaZa.Core.Images.PE;

namespace Braretro.Common.Config
{
	/// <summary>
	/// Harvests host files, folders and registry data into virtual nodes, optionally copying files
	/// into a destination project folder as it goes.
	/// </summary>
	public class HostPopulator : IPopulator
	{
		private IHost _host;
		private LogManager _logger;

		[DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		static extern uint GetShortPathName(string longname, StringBuilder shortnamebuff, uint buffersize);

		public HostPopulator(IHost host, LogManager logger)
		{
			_host = host;
			_logger = logger;

			// A null logger falls back to the shared logger so every later trace call has a
			// target.
			if (_logger == null)
				_logger = LogManager.Current;
		}

		/// <summary>
		/// Copies Windows settings from the host to the provided VirtualNode
		/// </summary>
		public bool PopulateFromHost(VirtualNode node, string sDestinationPath,
			CaseInsensativeHashSet hshExceptionPaths,
			Progress progress, int iProgressDepth)
		{
			// The destination path may be null or empty; then files are only recorded from their
			// host location instead of being copied.
			if (node == null || hshExceptionPaths == null || progress == null)
				throw new ArgumentNullException();
			// Note the destination and source nodes can be of any option: file, dir, key, or value

			return _PopulateFromHost(node, sDestinationPath, hshExceptionPaths, progress, iProgressDepth);
		}

		/// <summary>
		/// Gets the value of an environment variable from the host system.
		/// </summary>
		public string GetEnvironmentVariable(string sName)
		{
			// The user-level value wins; the machine-level value is read only when the user value
			// is missing or empty.
			string result = Environment.GetEnvironmentVariable(sName, EnvironmentVariableTarget.User);
			if (String.IsNullOrEmpty(result))
				result = Environment.GetEnvironmentVariable(sName, EnvironmentVariableTarget.Machine);
			return result;
		}

		/// <summary>
		/// Constructs a set of common special folder add'l mappings to scan
		/// </summary>
		public void StoreSnapshotSpecialDirectories(Configuration config)
		{
			SpecialFolder[] rgsFolders = new SpecialFolder[]
			{
				SpecialFolder.Startup,
				SpecialFolder.Programs,
				SpecialFolder.StartMenu,
				SpecialFolder.Desktop,
				SpecialFolder.Templates,
				SpecialFolder.Favorites,
				SpecialFolder.Music,
				SpecialFolder.Pictures,
				SpecialFolder.Documents,
				SpecialFolder.AppDataLocal,
				SpecialFolder.AppDataLocalLow,
				SpecialFolder.AppData,
				SpecialFolder.Profile,
				SpecialFolder.StartupCommon,
				SpecialFolder.ProgramsCommon,
				SpecialFolder.StartMenuCommon,
				SpecialFolder.DesktopCommon,
				SpecialFolder.TemplatesCommon,
				SpecialFolder.FavoritesCommon,
				SpecialFolder.MusicCommon,
				SpecialFolder.PicturesCommon,
				SpecialFolder.DocumentsCommon,
				SpecialFolder.AppDataCommon,
				SpecialFolder.ProgramFilesCommon,
				SpecialFolder.ProgramFiles,
				SpecialFolder.ProgramFilesCommonX86,
				SpecialFolder.ProgramFilesX86,
				SpecialFolder.System,
				SpecialFolder.SysWOW64,
				SpecialFolder.OS,
				SpecialFolder.SysDrive,
			};

			_logger.Trace(LogManager.TraceLevel.Verbose, "Resolving snapshot folders");
			// Queried once so the 64-bit check below is not repeated for every folder.
			EnvironmentStats stats = EnvironmentStats.FromHost();
			foreach (SpecialFolder sFolder in rgsFolders)
			{
				try
				{
					// A folder that does not resolve on this host yields no mapping rather than an
					// empty one.
					string sFolderValue = PathReplacer.GetSpecialFolder(sFolder, false);
					if (String.IsNullOrEmpty(sFolderValue))
						continue;
					switch (sFolder)
					{
						// These three are mapped only on a 64-bit OS; on a 32-bit OS they are
						// skipped entirely.
						case SpecialFolder.System:	// Normally references native system directory
						case SpecialFolder.ProgramFilesCommon:	// Ambiguous (32-bit or 64-bit on 64-bit OS)
						case SpecialFolder.ProgramFiles:	// Ambiguous
							if (stats.IsOS64Bit.Value)
							{
								_logger.Trace(LogManager.TraceLevel.Verbose,
									"Adding snapshot folder map for {0} to '{1}'", sFolder, sFolderValue);
								config.Layers[Configuration.LAYER_DEFAULT].
									SnapshotDirectories.AddSnapshotDirectory(sFolder, sFolderValue);
							}
							break;
						// These are mapped without the extra flag the default branch passes, and
						// without a trace line.
						case SpecialFolder.Music:
						case SpecialFolder.Pictures:
						case SpecialFolder.Documents:
						case SpecialFolder.OS:
						case SpecialFolder.SysDrive:
							config.Layers[Configuration.LAYER_DEFAULT].
								SnapshotDirectories.AddSnapshotDirectory(sFolder, sFolderValue);
							break;
						// Every other folder is mapped with the extra flag set to true.
						default:	// All others can have an ambiguous effect if aliasing won't work
							_logger.Trace(LogManager.TraceLevel.Verbose,
								"Adding snapshot folder map for {0} to '{1}'", sFolder, sFolderValue);
							config.Layers[Configuration.LAYER_DEFAULT].
								SnapshotDirectories.AddSnapshotDirectory(sFolder, sFolderValue, true);
							break;
					}
				}
				catch (Exception ex)
				{	// Absorb all
					// A failure on one folder is logged and the loop carries on with the rest.
					_logger.Trace(LogManager.TraceLevel.Error, "Exception while resolving snapshot folder {0}: {1}",
						sFolder, ex);
				}
			}

		}

		#region Internal/Private Methods

		/// <summary>
		/// Dispatches on the runtime node type; file and dir are tested before value and key, so a
		/// node matching several types takes the first branch.
		/// </summary>
		private bool _PopulateFromHost(VirtualNode node, string sDestinationPath,
			CaseInsensativeHashSet hshExceptionPaths,
			Progress progress, int iProgressDepth)
		{
			if (node is VirtualFileNode)
				return _PopulateFromHost(node as VirtualFileNode, sDestinationPath,
					hshExceptionPaths, progress, iProgressDepth);
			if (node is VirtualDirNode)
				return _PopulateFromHost(node as VirtualDirNode, sDestinationPath,
					hshExceptionPaths, progress, iProgressDepth);
			if (node is VirtualValueNode)
				return _PopulateFromHost(node as VirtualValueNode, hshExceptionPaths);
			if (node is VirtualKeyNode)
				return _PopulateFromHost(node as VirtualKeyNode, hshExceptionPaths, progress);

			// Any other node type is rejected.
			throw new ArgumentException("Unknown node type", "node");
		}

		private bool _PopulateFromHost(VirtualDirNode node, string sDestinationPath,
			CaseInsensativeHashSet hshExceptionPaths,
			Progress progress, int iProgressDepth)
		{
			_logger.Trace(LogManager.TraceLevel.Debug, "Harvesting directory '{0}'", node.GetFullPath());

			// A hidden directory counts as handled, so it returns true without touching the host.
			if (node.Isolation == VirtualNodeIsolation.Hide)
			{
				_logger.Trace(LogManager.TraceLevel.Debug, "Directory hidden, skipping");
				return true;
			}

			// Collect the operative nodes and destination paths
			// If there is no pattern, there is only one virtual node match
			// If there IS a pattern, the parent directory should be scanned for pattern matches,
			// which produece multiple virtual node matches (and then the node itself is deleted)
			Dictionary<VirtualDirNode, string> hshNodeToDestinations = new Dictionary<VirtualDirNode, string>();
			// A plain node maps to itself and the given destination.
			if (!node.IsPatternNode)
			{
				hshNodeToDestinations.Add(node, sDestinationPath);
			}
			else
			{
				string destinationParent = null;
				// Matched directories become siblings of the pattern node, so their destinations
				// sit beside it under the destination's parent folder.
				if (!String.IsNullOrEmpty(sDestinationPath))
					destinationParent = LongFile.GetDirectoryName(sDestinationPath);

				string sParentPhysicalPath = PathReplacer.RevertPath(node.Parent.GetFullPath());
				_logger.Trace(LogManager.TraceLevel.Verbose,
					"Harvesting child directories in '{0}'", sParentPhysicalPath);
				string[] rgsParentSubdirs = _host.GetDirectories(sParentPhysicalPath);
				foreach (string sSubdir in rgsParentSubdirs)
				{
					string sDirName = LongFile.GetFileName(sSubdir);
					if (!node.IsPatternMatch(sDirName))
					{
						_logger.Trace(LogManager.TraceLevel.Debug,
							"Directory '{0}' doesn't match node pattern", sDirName);
						continue;
					}

					// Add (or replace) the isolation pattern
					VirtualDirNode subdirNode = node.Parent.GetDir(sDirName);
					// Each match inherits the pattern node's isolation and flags, overwriting any
					// the existing child had.
					subdirNode.Isolation = node.Isolation;
					subdirNode.Hide = node.Hide;
					subdirNode.NoSync = node.NoSync;
					subdirNode.ReadOnly = node.ReadOnly;

					// Construct the destination path
					string sNewDestination = null;
					// With no destination, matches are recorded without copying.
					if (!String.IsNullOrEmpty(destinationParent))
						sNewDestination = Path.Combine(destinationParent, subdirNode.Name);
					hshNodeToDestinations.Add(subdirNode, sNewDestination);
				}
				// Remove the original pattern node
				node.RemoveSelf();
			}

			// Execute directory additions
			bool bAdded = false;
			foreach (KeyValuePair<VirtualDirNode, string> kvp in hshNodeToDestinations)
			{
				string sPhysicalPath = PathReplacer.RevertPath(kvp.Key.GetFullPath());
				// Only fully isolated directories have their contents harvested; others only get
				// their own attributes and timestamps, plus an empty destination folder.
				if (kvp.Key.Isolation == VirtualNodeIsolation.Full)
				{
					bAdded |= _AddDirectoryContentsToNodeRecurse(
						kvp.Key, sPhysicalPath, kvp.Value,
						iProgressDepth, hshExceptionPaths, progress);
				}
				else
				{
					bAdded |= _CreateDestinationFolder(kvp.Key, sPhysicalPath, kvp.Value);
				}
			}

			// True if at least one directory was added; false when a pattern matched nothing.
			return bAdded;
		}

		private bool _PopulateFromHost(VirtualFileNode node, string sDestinationPath,
			CaseInsensativeHashSet hshExceptionPaths,
			Progress progress, int iProgressDepth)
		{
			// A hidden file counts as handled and is not read.
			if (node.Isolation == VirtualNodeIsolation.Hide)
				return true;

			_logger.Trace(LogManager.TraceLevel.Verbose, "Harvesting file '{0}'", node.GetFullPath());

			string physicalPath = PathReplacer.RevertPath(node.GetFullPath());
			return _AddFileToTargetConfig(node, physicalPath, sDestinationPath, hshExceptionPaths, progress);
		}

		/// <summary>
		/// Returns false when the path is excluded, on another root, missing or failing, and the
		/// caller then removes the node; true only when the whole walk completed.
		/// </summary>
		private bool _AddDirectoryContentsToNodeRecurse(VirtualDirNode node,
			string sPhysicalPath, string sDestinationPath, int iProgressDepth,
			CaseInsensativeHashSet hshExceptionPaths, Progress progress)
		{
			if (hshExceptionPaths.Contains(sPhysicalPath))
			{
				_logger.Trace(LogManager.TraceLevel.Debug, "Excluding harvest path '{0}'", sPhysicalPath);
				return false;
			}

			// If the root drives are mismatched, skip
			VirtualNode rootNode = node.GetRootNode();
			// A physical path on a different root from the node's tree is not harvested.
			if (!PathReplacer.HasSameRoot(sPhysicalPath, node.Config.VirtualMachine.TargetArchitecture, rootNode))
				return false;

			_logger.Trace(LogManager.TraceLevel.Debug, "Adding directory contents for '{0}'", sPhysicalPath);
			// Child destinations are built only when a destination exists, so a null destination
			// stays null all the way down.
			bool bCreateProjectDirs = !String.IsNullOrEmpty(sDestinationPath);

			bool bRtn = false;
			try
			{
				if (_CreateDestinationFolder(node, sPhysicalPath, sDestinationPath))
				{
					// Progress objects are started only down to the requested depth; each
					// recursion lowers the depth by one.
					if (iProgressDepth > 0)
						progress.StartObject(sPhysicalPath);

					// Add files
					_logger.Trace(LogManager.TraceLevel.Verbose, "Adding file contents");
					string[] rgsFiles = _host.GetFiles(sPhysicalPath);
					foreach (string path in rgsFiles)
					{
						string sFilename = LongFile.GetFileName(path);
						VirtualFileNode fileNode = node.GetFile(sFilename);
						if (fileNode.Isolation == VirtualNodeIsolation.Hide)
						{
							_logger.Trace(LogManager.TraceLevel.Debug, "File hidden '{0}'", path);
						}
						else
						{
							string fileDestination = null;
							if (bCreateProjectDirs)
								fileDestination = Path.Combine(sDestinationPath, fileNode.Name);

							// Files that fail or are excluded are removed from the virtual tree
							// rather than left empty.
							if (!_AddFileToTargetConfig(fileNode, path, fileDestination, hshExceptionPaths, progress))
								fileNode.RemoveSelf();
						}
					}

					// Recursively copy subdirs
					_logger.Trace(LogManager.TraceLevel.Verbose, "Adding subdir contents");
					string[] rgsSubdirs = _host.GetDirectories(sPhysicalPath);
					foreach (string path in rgsSubdirs)
					{
						VirtualDirNode subDirNode = node.GetDir(LongFile.GetFileName(path));
						if (subDirNode.Isolation == VirtualNodeIsolation.Hide)
						{
							_logger.Trace(LogManager.TraceLevel.Debug, "Directory hidden '{0}'", path);
						}
						else
						{
							string subDestination = null;
							if (bCreateProjectDirs)
								subDestination = Path.Combine(sDestinationPath, subDirNode.Name);

							// Subdirectories that return false are pruned the same way.
							if (!_AddDirectoryContentsToNodeRecurse(subDirNode, path,
								subDestination, iProgressDepth-1, hshExceptionPaths, progress))
								subDirNode.RemoveSelf();
						}
					} // end subdir iteration

					bRtn = true;
				}
			}
			catch (UserCancelledException ex)
			{	// Don't absorb this one
				// Cancellation must reach the caller; every other error is absorbed for this
				// directory only.
				throw ex;
			}
			catch (Exception ex)
			{	// Absorb all the rest
				_logger.Trace(LogManager.TraceLevel.Error, "Exception while adding subdirs and files for '{0}': {1}",
					sPhysicalPath, ex);
			}

			return bRtn;
		}

		private bool _AddFileToTargetConfig(VirtualFileNode node, string sSourcePath, string sDestinationPath,
			CaseInsensativeHashSet hshExceptionPaths, Progress progress)
		{
			// Returns false for excluded or unreadable files, which the caller treats as a signal
			// to remove the node.
			if (hshExceptionPaths.Contains(sSourcePath))
			{
				_logger.Trace(LogManager.TraceLevel.Debug, "Exclude file '{0}'", sSourcePath);
				return false;
			}

			_logger.Trace(LogManager.TraceLevel.Debug, "Adding contents of file '{0}'", sSourcePath);
			bool bRtn = false;

			progress.StartObject(0, sSourcePath);
			try
			{
				FileAttributes attr;
				DateTime created, lastmodified;

				// Copy the file from the pristine source to the target location
				if (!String.IsNullOrEmpty(sDestinationPath))
				{
					// Create the destination directory if not already done so
					LongFile.CreateDirectory(LongFile.GetDirectoryName(sDestinationPath));

					// Copy the physical file from the host
					HostFile result = _host.CopyFileAndHash(sSourcePath, sDestinationPath);
					// A null copy result is turned into an exception, so the catch below logs it
					// and returns false.
					if (result == null)
						throw new IOException(String.Format("Cannot copy '{0}' to '{1}'", sSourcePath, sDestinationPath));

					// Check whether the copied file is a PE image
					bool bIsPE;
					// The PE check reads the copied file, so it must follow the copy.
					using (LongFileStream sr = LongFile.Open(sDestinationPath, FileMode.Open))
						bIsPE = PE.IsPE(sr);

					// Copy the attributes and times
					attr = result.Info.Attributes;
					created = result.Info.Created;
					lastmodified = result.Info.LastModified;
					// Read-only, hidden and system are stripped from the copy so the project file
					// stays writable and visible; the original attributes are still kept on the
					// node below.
					FileAttributes copyAttr = attr & ~(FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System);
					LongFile.SetAttributes(sDestinationPath, copyAttr);
					// Times are set after attributes, as applying attributes could otherwise
					// disturb them.
					LongFile.SetFileTimes(sDestinationPath, result.Info.Created,
						result.Info.LastAccess, result.Info.LastModified);

					node.SetSourcePath(sDestinationPath, result.Hash, bIsPE);
				}
				else
				{
					// No corresponding destination, just get the information
					// Also open the file to make sure it's not locked (we can't use it)
					using (LongFile.OpenRead(sSourcePath))
					{}
					// Reaching this line means the open above succeeded, so a locked file throws
					// first and is never recorded.
					node.SetSourcePath(sSourcePath);

					attr = LongFile.GetAttributes(sSourcePath);
					DateTime accessed;
					LongFile.GetFileTimes(sSourcePath, out created, out accessed, out lastmodified);
				}

				// Set the file specific attributes and timestamps
				node.ReadOnly = (attr & FileAttributes.ReadOnly) == FileAttributes.ReadOnly;
				node.SystemFile = (attr & FileAttributes.System) == FileAttributes.System;
				node.Created = created;
				node.Modified = lastmodified;

				bRtn = true;
			}
			catch (Exception ex)
			{	// absorb all
				_logger.Trace(LogManager.TraceLevel.Error,
					"Exception while adding file contents '{0}' to '{1}': {2}", sSourcePath, sDestinationPath, ex);
			}
			return bRtn;
		}

		/// <summary>
		/// Returns false only when the host has no info for the source directory; a failed folder
		/// creation throws instead.
		/// </summary>
		private bool _CreateDestinationFolder(VirtualDirNode node, string sSourcePath, string sDestinationPath)
		{
			bool bCreateProjectDirs = !String.IsNullOrEmpty(sDestinationPath);

			// Ensure the virtual node actually exists on the physical host
			HostFileInfo dirInfo = _host.GetDirectoryInfo(sSourcePath);
			if (dirInfo == null)
			{
				// Should not happen as GetDirectories() should prove existance originally
				_logger.Trace(LogManager.TraceLevel.Warning,
					"Failed to get directory info for '{0}'", sSourcePath);
				return false;
			}

			// Set node attributes
			node.ReadOnly = (dirInfo.Attributes & FileAttributes.ReadOnly) != 0;

			// Create the destination folder
			if (bCreateProjectDirs)
			{
				if (!LongFile.DirectoryExists(sDestinationPath))
					if (!LongFile.CreateDirectory(sDestinationPath))
						Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
			}

			// Copy the timestamps
			node.Created = dirInfo.Created;
			node.Modified = dirInfo.LastModified;
			if (bCreateProjectDirs)
			{
				// Timestamps are copied after creation, since creating the folder would set new
				// times.
				LongFile.SetFileTimes(sDestinationPath, dirInfo.Created,
						dirInfo.LastAccess, dirInfo.LastModified);
			}

			return true;
		}

		/// <summary>
		/// Copies registry settings stored in the provided VirtualKeyNode recursively from the host registry.
		/// </summary>
		private bool _PopulateFromHost(VirtualKeyNode node, CaseInsensativeHashSet hshExceptionPaths,
			Progress progress)
		{
			// For reference: the host drivers implement only returning the last subkey in 
			// the provided path.  This means the key must be directly opened to add subkeys
			// and values.  It also allows us to manipulate the name (case etc.).
			if (node.Isolation != VirtualNodeIsolation.Full)
			{
				_logger.Trace(LogManager.TraceLevel.Debug,
					"Skipping key '{0}' because is {1} isolation", node.GetFullPath(), node.Isolation);
				return true;
			}

			_logger.Trace(LogManager.TraceLevel.Debug, "Harvesting key '{0}'", node.GetFullPath());

			List<VirtualKeyNode> keysToAdd = new List<VirtualKeyNode>();
			if (!node.IsPatternNode)
			{
				keysToAdd.Add(node);
			}
			else
			{
				// Pattern keys are matched against the subkeys of the parent on the host,
				// translated to a native host path.
				string sHostPath = _GetUntokenizedRegKeyPath(node.Parent.GetFullPath());
				_logger.Trace(LogManager.TraceLevel.Verbose, "Enumerating subkeys for '{0}'", sHostPath);
				IEnumerable<string> subkeys = _host.GetSubKeyNames(sHostPath);
				if (subkeys != null)
				{
					foreach (string s in subkeys)
					{
						if (!node.IsPatternMatch(s))
						{
							_logger.Trace(LogManager.TraceLevel.Debug,
								"Skipping subkey '{0}', doesn't match pattern", s);
							continue;
						}

						VirtualKeyNode keyNode = node.Parent.GetKey(s);
						// Only isolation is copied onto matched keys, unlike directories, which
						// copy more flags.
						keyNode.Isolation = node.Isolation;
						keysToAdd.Add(keyNode);
					}
				}
				// The pattern node is removed even when the host has no such parent key.
				node.RemoveSelf();
			}

			bool bAdded = false;
			foreach (VirtualKeyNode keyNode in keysToAdd)
			{
				string verbose = _GetUntokenizedRegKeyPath(keyNode.GetFullPath());
				progress.StartObject(PathReplacer.RevertKeyPath(verbose));
				// Only the last key's result is kept, so an earlier success can be masked by a
				// later failure.
				bAdded = _AddRegKeyToNodeRecurse(keyNode, verbose, hshExceptionPaths, progress);
			}
			return bAdded;
		}

		/// <summary>
		/// Copies registry settings from the provided node from the host registry.
		/// </summary>
		private bool _PopulateFromHost(VirtualValueNode node, CaseInsensativeHashSet hshExceptionPaths)
		{
			// A value that is not fully isolated counts as handled.
			if (node.Isolation != VirtualNodeIsolation.Full)
			{
				_logger.Trace(LogManager.TraceLevel.Debug,
					"Excluding path '{0}' because {1} isolation", node.GetFullPath(), node.Isolation);
				return true;
			}

			_logger.Trace(LogManager.TraceLevel.Verbose, "Harvesting value '{0}'", node.GetFullPath());

			bool bRtn = false;
			try
			{
				// Get the parent path and value name
				string parentPath = _GetUntokenizedRegKeyPath(node.Parent.GetFullPath());
				string valueName = PathReplacer.RevertAllPath(node.Name);

				// Value names flagged as short paths are looked up by their short form
				if (node.NamePathInformationTuples.Length != 0 && (node.NamePathInformationTuples[0] & 4) == 4)
				{
					// 260 characters is the classic MAX_PATH limit; a failed lookup keeps the long
					// name.
					StringBuilder shortPath = new StringBuilder(260);
					if (GetShortPathName(valueName, shortPath, (uint)shortPath.Capacity) == 0)
						_logger.Trace(LogManager.TraceLevel.Warning,
							"Error resolving the short path value name of '{0}\\{1}' ({2}), falling back on normal path",
							node.Parent.GetFullPath(), valueName, Marshal.GetLastWin32Error());
					else
						valueName = shortPath.ToString();
				}

				// Note: we don't allow expansion of replacement since the parent path is expanded above,
				// and the value name path shouldn't be expanded.
				HostValue result = _host.GetValue(parentPath, valueName);
				if (result != null)
					bRtn = SetRegKeyValueOnNode(node, parentPath, result, hshExceptionPaths);
			}
			catch (Exception ex)
			{	// Log and rethrow
				_logger.Trace(LogManager.TraceLevel.Error,
					"Exception while harvesting value '{0}': {1}", node.GetFullPath(), ex);
				// Value errors are logged and rethrown to the caller.
				throw;
			}

			return bRtn;
		}

		private bool _AddRegKeyToNodeRecurse(VirtualKeyNode node, string regKeyPath,
			CaseInsensativeHashSet hshExceptionPaths, Progress progress)
		{
			string lookupPath = regKeyPath;
			if (hshExceptionPaths.Contains(lookupPath))
			{
				_logger.Trace(LogManager.TraceLevel.Debug, "Exclude path '{0}'", lookupPath);
				return false;
			}

			_logger.Trace(LogManager.TraceLevel.Debug, "Add contents for key '{0}'", regKeyPath);

			_logger.Trace(LogManager.TraceLevel.Verbose, "Add values");
			bool bAdded = false;
			try
			{
				IEnumerable<HostValue> values = _host.GetValues(regKeyPath);
				if (values != null)
				{
					bAdded = true;
					foreach (HostValue result in values)
					{
						progress.CheckAbort();

						// check for existance because case-sensative names overlap with the
						// sophisticated value name-lookup algorithms in VirtualValueNode
						string valueName = result.Name;
						int[] rgtuple;
						// The value name is tokenized so host-specific paths in names become
						// portable.
						string tokenizedValueName = PathReplacer.ReplacePath(valueName, out rgtuple);
						// A value already present on the node under the tokenized name is skipped,
						// so the first one found wins over case-variant names.
						if (node.Items.Get(tokenizedValueName) != null)
							continue;

						VirtualValueNode valueNode = node.GetValue(tokenizedValueName, true, rgtuple);
						if (valueNode.Isolation == VirtualNodeIsolation.Hide)
						{
							_logger.Trace(LogManager.TraceLevel.Debug, "Excluding value '{0}' as is hidden",
								valueNode.GetFullPath());
						}
						else
						{
							// Values that are unsupported or excluded are removed again.
							if (!SetRegKeyValueOnNode(valueNode, regKeyPath, result, hshExceptionPaths))
								valueNode.RemoveSelf();
						}
					}
				}
			}
			catch (Exception ex)
			{	// Log and rethrow
				_logger.Trace(LogManager.TraceLevel.Error, "Exception while adding values for '{0}': {1}",
					regKeyPath, ex);
				throw;
			}

			_logger.Trace(LogManager.TraceLevel.Verbose, "Add subkeys");
			try
			{
				IEnumerable<string> subkeys = _host.GetSubKeyNames(regKeyPath);
				if (subkeys != null)
				{
					// A key with enumerable subkeys or values counts as added even if every child
					// is pruned.
					bAdded = true;
					foreach (string subkey in subkeys)
					{
						try
						{
							VirtualKeyNode subkeyNode = node.GetKey(subkey);
							if (subkeyNode.Isolation == VirtualNodeIsolation.Hide)
							{
								_logger.Trace(LogManager.TraceLevel.Debug, "Excluding subkey '{0}' as is hidden",
									subkeyNode.GetFullPath());
							}
							else
							{
								// Subkey paths are joined with a single backslash onto the
								// untokenized host path.
								string subkeyPath = regKeyPath + "\\" + subkey;
								if (!_AddRegKeyToNodeRecurse(subkeyNode, subkeyPath, hshExceptionPaths, progress))
									subkeyNode.RemoveSelf();
							}
						}
						catch (UserCancelledException ex)
						{	// Don't absorb this one
							// Cancellation is rethrown; one failing subkey otherwise does not stop
							// its siblings.
							throw ex;
						}
						catch (Exception ex)
						{	// Absorb all the rest
							_logger.Trace(LogManager.TraceLevel.Error, "Exception while adding subkey '{0}': {1}",
								subkey, ex);
						}
					}
				}
			}
			catch (Exception ex)
			{	// Log and rethrow
				_logger.Trace(LogManager.TraceLevel.Error, "Exception while adding subkeys for '{0}': {1}",
					regKeyPath, ex);
				throw;
			}

			return bAdded;
		}

		/// <summary>
		/// Stores the provided host registry value on the specified VirtualValueNode, complete with tokenized
		/// path resolution.
		/// </summary>
		public bool SetRegKeyValueOnNode(VirtualValueNode node, string parentKeyPath, HostValue value,
			CaseInsensativeHashSet hshExceptionPaths)
		{
			// Exclusion matching for values uses "parent\name" in host form.
			string path = parentKeyPath + '\\' + value.Name;
			if (hshExceptionPaths.Contains(path))
			{
				_logger.Trace(LogManager.TraceLevel.Debug, "Excluding value '{0}'", path);
				return false;
			}

			// Returns true for supported types, false for excluded or unsupported ones.
			bool bRtn = true;
			try
			{
				object oValue = value.Value;
				if (oValue is string)
				{
					string s;
					int[] rgTokens;
					s = PathReplacer.ReplacePath((string)oValue, out rgTokens);
					// The expand-string kind is kept apart so variables are expanded at read time
					// instead of stored expanded.
					if (value.Kind == RegistryValueKind.ExpandString)
						node.ExpandStringValue = s;
					else
						node.StringValue = s;
					node.PathInformationTuples = rgTokens;
				}
				else if (oValue is string[])
				{
					string[] rgs = oValue as string[];
					int[][] rgrgTokens = new int[rgs.Length][];
					for (int i = 0; i < rgs.Length; i++)
					{
						rgs[i] = PathReplacer.ReplacePath(rgs[i], out rgrgTokens[i]);
					}
					node.StringArrayValue = rgs;
					node.PathInformationTuplesArray = rgrgTokens;
				}
				else if (oValue is Int32)
				{
					// DWORD and QWORD values are reinterpreted as unsigned, with bits unchanged;
					// for example -1 becomes 4294967295.
					node.UInt32Value = (UInt32)(int)oValue;
				}
				else if (oValue is Int64)
				{
					node.UInt64Value = (UInt64)(Int64)oValue;
				}
				else if (oValue is byte[])
				{
					node.BlobValue = (byte[])oValue;
				}
				else
					bRtn = false;
			}
			catch (Exception ex)
			{	// Absorb all
				_logger.Trace(LogManager.TraceLevel.Error, "Exception while retrieving key value '{0}': {1}", path, ex);
				bRtn = false;
			}

			return bRtn;
		}
		#endregion

		#region Utility Methods

		/// <summary>
		/// Reverts tokens, then swaps only the leading hive for its native name; for example,
		/// "HIVE\A\B" keeps "\A\B" and maps "HIVE".
		/// </summary>
		private static string _GetUntokenizedRegKeyPath(string tokenizedPath)
		{
			tokenizedPath = PathReplacer.RevertKeyPath(tokenizedPath);

			// Get the expanded key
			int nSlash = tokenizedPath.IndexOf('\\');
			string hkey = nSlash == -1 ? tokenizedPath : tokenizedPath.Substring(0, nSlash);
			string sSubkey = nSlash == -1 ? string.Empty : tokenizedPath.Substring(nSlash);

			return PathReplacer.GetNativeRegPathFromVirtual(hkey) + sSubkey;
		}
		#endregion

	}
}
