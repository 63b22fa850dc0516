/*
 * Records registry keys and values read through an IHost into one flat SnapshotItemCollection,
 * where each item links to its parent item. The constructor seeds the collection with root items,
 * and TakeSnapshot then walks each root depth first, adding a key's values before its subkeys, so
 * an item is always added before its children. ComputeDelta compares this snapshot with another
 * registry snapshot and writes each differing item into the recipe's default-layer virtual
 * registry. It finds parent nodes through a dictionary primed with the roots. Save and load
 * persist only the non-root items as XML, and a file-based log manager for snapshots sits
 * alongside.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

using Braretro.Common.Utility;

using PelvaZa.Config;

using TelvoVex.Common.Logging;

namespace TelvoVex.Common.Snapshot
{
	public class RegistrySnapshot : ObjectSnapshot
	{
		#region properties
		public SnapshotItemCollection Keys { get; private set; }
		#endregion

		#region constructors
		public RegistrySnapshot(SnapshotSettings settings, LogManager logger, Progress progress)
			: base(settings, logger, progress)
		{
			Keys = new SnapshotItemCollection();

			// A configured root whose native path comes back null or empty gets no item, so it is
			// never walked.
			foreach (string path in settings.RegistryRoots)
			{
				string realPath = PathReplacer.GetNativeRegPathFromVirtual(path);
				if (!string.IsNullOrEmpty(realPath))
				{
					RegistrySnapshotItem root = new RegistrySnapshotItem(realPath, null);
					root.IsRoot = true;
					Keys.Add(root);
				}
			}
		}
		#endregion

		#region methods
		public override void TakeSnapshot(IHost host)
		{
			Logger.Trace(LogManager.TraceLevel.Status, "Begin registry snapshot");

			// Iterates a copy because the walk adds to Keys; only the items present before the
			// walk starts are treated as starting points.
			foreach (RegistrySnapshotItem key in Keys.ToList())
			{
				Progress.StartMarqueePhase(Resources.RegistryPhase);

				// Passing true lets a failure on a root key propagate out of TakeSnapshot, while
				// nested keys only log and skip their subtree.
				_SnapRegistryKey(host, key, true);
			}

			Logger.Trace(LogManager.TraceLevel.Status, "Registry snapshot complete");
		}

		/// <summary>
		/// Adds one non-container item per value, named with the escaped value name and parented to
		/// the key. A failing value is logged and the next one is tried, and a failure fetching the
		/// value list leaves the key with no value items.
		/// </summary>
		private void _SnapKeyValues(IHost host, RegistrySnapshotItem item)
		{
			try
			{
				IEnumerable<HostValue> values = host.GetValues(item.FullPath);

				if (values != null)
				{
					foreach (HostValue value in values)
					{
						try
						{
							RegistrySnapshotItem newItem = new RegistrySnapshotItem(RegistrySnapshotItem.EscapeValueName(value.Name), value.Value, false, item);
							Keys.Add(newItem);
						}
						catch (UserCancelledException)
						{
							throw;
						}
						catch (Exception e)
						{
							Logger.Trace(LogManager.TraceLevel.Critical, "Exception while snapping key value '{0}': {1}", item.FullPath + "\\" + value.Name, e);
						}
					}
				}
			}
			catch (Exception e)
			{
				Logger.Trace(LogManager.TraceLevel.Critical, "Exception while snapping values for '{0}': {1}", item.FullPath, e);
			}
		}

		/// <summary>
		/// The exclusion test is an exact match on the full path, and an excluded key's item stays
		/// in Keys, but none of its values or subkeys are read.
		/// </summary>
		private void _SnapRegistryKey(IHost host, RegistrySnapshotItem item, bool throwException)
		{
			//check the exclude paths
			if (Settings.ExcludedPaths.Contains(item.FullPath))
			{
				Logger.Trace(LogManager.TraceLevel.Info, "Path '{0}' excluded from snapshot", item.FullPath);
				return;
			}

			//intentionally pretty broad - if there is a problem getting this key, break the import
			try
			{
				Logger.Trace(LogManager.TraceLevel.Info, "Snapping key '{0}'", item.FullPath);

				//first get any values
				_SnapKeyValues(host, item);

				//now the sub keys
				IEnumerable<string> subkeys = host.GetSubKeyNames(item.FullPath);
				if (subkeys != null)
				{
					foreach (string subkeyName in subkeys)
					{
						//paranoia
						if (string.IsNullOrEmpty(subkeyName))
						{
							Logger.Trace(LogManager.TraceLevel.Critical, "Empty subkey under '{0}'", item.FullPath);
							continue;
						}

						Progress.StartObject(item.FullPath + "\\" + subkeyName);

						RegistrySnapshotItem newItem = new RegistrySnapshotItem(subkeyName, item);
						Logger.Trace(LogManager.TraceLevel.Debug, "Adding subkey '{0}'", newItem.FullPath);
						Keys.Add(newItem);

						// Recursion depth matches key nesting depth, and each child item is added
						// to Keys before its own children.
						_SnapRegistryKey(host, newItem, false);  //go depth first
					}
				}
			}
			catch (UserCancelledException)
			{
				throw;
			}
			catch (Exception e)
			{
				Logger.Trace(LogManager.TraceLevel.Critical, "Exception while snapping key '{0}': {1}", item.FullPath, e);
				// Only the top-level call passes true, so errors deeper in the tree are swallowed
				// after logging.
				if (throwException)
					throw;
			}
		}

		public override void ComputeDelta(ObjectSnapshot snapshot, Configuration recipe)
		{
			RegistrySnapshot snap = snapshot as RegistrySnapshot;
			if (snap == null)
				throw new InvalidOperationException("Can only diff against registry snapshot");

			// Maps each snapshot item to the virtual node created for it, so a child can locate
			// its parent node.
			Dictionary<SnapshotItem, VirtualNode> seenItems = new Dictionary<SnapshotItem, VirtualNode>();

			VirtualRegistry vreg = recipe.Layers.DefaultLayer.Registry;

			//prime the seen dictionary with the root nodes
			foreach (string path in Settings.RegistryRoots)
			{
				string realPath = PathReplacer.GetNativeRegPathFromVirtual(path);
				if (!string.IsNullOrEmpty(realPath))
				{
					SnapshotItem item = Keys.GetItem(realPath, true);
					seenItems[item] = vreg.GetKey(path, true);
				}
			}

			//do the compare
			foreach (RegistrySnapshotItem current in Keys)
			{
				//if this guy has no counterpart, or it is different, then add it to the recipe
				if (snap.Keys.Diff(current))
				{
					AddSnapItemDiffToRecipe(current, Keys, seenItems, true, _AddSnapItemToRecipe);
				}
			}
		}

		/// <summary>
		/// The parent must already be in seenItems, or the lookup throws. Keys are added with Full
		/// isolation when isolate is set, otherwise Merge.
		/// </summary>
		private VirtualNode _AddSnapItemToRecipe(SnapshotItem snapItem, IDictionary<SnapshotItem, VirtualNode> seenItems, bool isolate)
		{
			//get the parent
			VirtualKeyNode parent = (VirtualKeyNode)seenItems[snapItem.Parent];

			//is it a key or a value?
			if (snapItem.IsContainer)
			{
				string path = PathReplacer.ReplaceKeyPath(snapItem.Name);
				VirtualNodeIsolation iso = isolate ? VirtualNodeIsolation.Full : VirtualNodeIsolation.Merge;
				return parent.GetKey(path, true, iso);
			}
			else
			{
				int[] sizes;

				// Reverses the escaping applied when the value was snapped, before path
				// replacement produces the sizes passed to GetValue.
				string name = RegistrySnapshotItem.UnescapeValueName(snapItem.Name);
				string path = PathReplacer.ReplacePath(name, out sizes);
				return parent.GetValue(path, true, sizes);
			}
		}

		public override void SaveToXml(XmlTextWriter writer)
		{
			foreach (RegistrySnapshotItem current in Keys)
			{
				//just dont save the root - it may differ for between OSes
				if (!current.IsRoot)
				{
					current.SaveToXml(writer);
				}
			}
		}

		public override void LoadFromXml(XmlTextReader reader)
		{
			// An empty element has no children and no end tag, so reading on would consume the
			// following content.
			if (!reader.IsEmptyElement)
			{
				while (reader.Read())
				{
					if (reader.NodeType == XmlNodeType.Element)
					{
						RegistrySnapshotItem.ReadFromXml(Keys, reader);
					}
					else if (reader.NodeType == XmlNodeType.EndElement)
					{
						break;
					}
				}
			}
		}
		#endregion
	}

	public class SnapshotLogManager : LogManager
	{
		/// <summary>
		/// Logs go to a Logs folder under Snapshot.RootUserSavePath unless a directory is given,
		/// capped at 50 MB per file and 10 files.
		/// </summary>
		public SnapshotLogManager(string logname, bool includeDebugTraces = false, string logdir = null)
			: base(LogMode.File,
					string.IsNullOrEmpty(logdir)?Path.Combine(Snapshot.RootUserSavePath, "Logs"):logdir,
					logname,
					50 * 1024 * 1024, //size limit in bytes
					null, //time limit
					10 //max files
					)
		{
			Level = includeDebugTraces ? TraceLevel.Debug : TraceLevel.Info;
		}
	}
}
