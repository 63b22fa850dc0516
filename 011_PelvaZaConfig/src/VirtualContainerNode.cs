/*
 * Base for tree nodes that hold children, kept in two collections: containers and items. Path
 * lookups split a relative path on backslashes and walk containers part by part, asking the
 * subclass through OnCreateChild to build missing nodes when creation is requested. It also adds a
 * no-sync flag that is inherited from the parent, saved as an attribute and read back as false
 * when absent, and it saves all items before all containers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;

namespace PelvaZa.Config
{
	public abstract class VirtualContainerNode : VirtualNode
	{
		/// <summary>
		/// If true, the node is excluded from synchronization.
		/// </summary>
		private bool _nosync;

		private VirtualNodeCollection<VirtualContainerNode> _containers;
		private VirtualNodeCollection<VirtualNode> _items;

		/// <summary>
		/// If true, the node is excluded from synchronization.
		/// </summary>
		public bool NoSync
		{
			get { return _nosync; }
			set
			{
				Layer.Config.MarkChanged();
				_nosync = value;
			}
		}

		public IEnumerable<VirtualNode> GetAllChildren()
		{
			// Union is a set union, so a node present in both collections is yielded once; items
			// come before containers.
			return _items.Union(_containers.Select(c => c));
		}

		public int AllChildrenCount { 
			get { return _items.Count + _containers.Count; }
		}

		public VirtualNodeCollection<VirtualContainerNode> Containers
		{
			get { return _containers; }
		}

		public VirtualNodeCollection<VirtualNode> Items
		{
			get { return _items; }
		}

		protected VirtualContainerNode(Layer layer, VirtualContainerNode nodeParent, string name, VirtualNodeIsolation? isolation = null, bool? readOnly = null, bool? hide = null, DateTime? created = null, DateTime? modified = null, bool? noSync = null, string pattern = null)
			: base(layer, nodeParent, name, isolation, readOnly, hide, created, modified, pattern)
		{
			if (String.IsNullOrEmpty(name))
			{
				throw new ArgumentException("Must have non-empty name");
			}

			_containers = new VirtualNodeCollection<VirtualContainerNode>(layer, this is VirtualDirNode);
			_items = new VirtualNodeCollection<VirtualNode>(layer, this is VirtualDirNode);

			// An omitted noSync inherits the parent's value, so a parent is then required.
			this._nosync = noSync ?? nodeParent.NoSync;
		}

		public override void Clear()
		{
			base.Clear();

			this.Items.Clear();
			this.Containers.Clear();
		}

		protected VirtualNode GetNodeFromPath(string relpath, bool wantItem, bool createIf, VirtualNodeIsolation? defaultIsolation)
		{
			VirtualNode result = this;

			string[] pathParts = relpath.Split(new char[] { '\\' });
			if (pathParts.Length == 0)
			{
				return result;
			}

			for (int i = 0; i < pathParts.Length; i++)
			{
				VirtualContainerNode vc = result as VirtualContainerNode;
				bool isLastPart = i == pathParts.Length - 1;

				// Empty non-final parts are skipped: \My\Path splits into an empty part, My and
				// Path, and the walk starts at My.
				if (!isLastPart && string.IsNullOrEmpty(pathParts[i]))
				{
					// we've hit something like "\\My\\Path". Ignore the leading "\" and try again
					continue;
				}

				// Only the last part can name an item, so at every earlier step the current node
				// is a container.
				if (wantItem && isLastPart)
				{
					result = vc.Items.Get(pathParts[i]);
					if (result == null && createIf)
					{
						result = vc.OnCreateChild(pathParts[i], true, defaultIsolation);
					}
				}
				else
				{
					result = vc.Containers.Get(pathParts[i]);

					if (result == null && createIf)
					{
						// Intermediate containers are created without an isolation; only the final
						// node gets defaultIsolation.
						result = vc.OnCreateChild(pathParts[i], false, isLastPart ? defaultIsolation : null);
					}
				}

				if (result == null)
				{
					break;
				}
			}

			// The isolation is applied to a found node too, so an existing node's isolation is
			// overwritten when defaultIsolation is given.
			if (result != null && defaultIsolation.HasValue)
			{
				result.Isolation = defaultIsolation.Value;
			}

			return result;
		}

		protected abstract VirtualNode OnCreateChild(string name, bool wantItem, VirtualNodeIsolation? defaultIsolation);

		public VirtualNode GetNode(string relpath, bool? wantItem = null, bool createIf = false, VirtualNodeIsolation? defaultIsolation = null)
		{

			VirtualNode result = null;
			// With wantItem null the item is tried first, then the container; createIf and
			// defaultIsolation are not used in that case.
			if (wantItem != null)
			{
				return GetNodeFromPath(relpath, wantItem.Value, createIf, defaultIsolation);
			}

			result = GetNodeFromPath(relpath, true, false, null);
			if (result == null)
			{
				result = GetNodeFromPath(relpath, false, false, null);
			}

			return result;
		}

		protected VirtualNode GetItem(string relpath, bool createIf = false)
		{
			return GetNodeFromPath(relpath, true, createIf, null);
		}

		protected VirtualContainerNode GetContainer(string relpath, bool createIf = false, VirtualNodeIsolation? defaultIsolation = null)
		{
			return GetNodeFromPath(relpath, false, createIf, defaultIsolation) as VirtualContainerNode;
		}

		public override void CopyNodeMembers(VirtualNode dst)
		{
			VirtualContainerNode dstcont = dst as VirtualContainerNode;
			if (dstcont == null)
			{
				throw new ArgumentException("mismatched type");
			}

			base.CopyNodeMembers(dstcont); // tell parent to copy
			// Copied through the setter, so the destination's configuration is marked changed.
			dstcont.NoSync = NoSync;
		}

		internal override void SaveAttribs(XmlTextWriter writer)
		{
			base.SaveAttribs(writer);

			writer.WriteAttributeString("noSync", NoSync.ToString());
		}

		internal static Dictionary<string, Object> ReadAttribs(XmlTextReader reader)
		{
			Dictionary<string, Object> result = VirtualNode.ReadAttribs(reader);

			// sync is new, so we need to default it off if we can't find it
			string sync = reader.GetAttribute("noSync");
			// A missing or empty attribute reads as false; anything else goes through
			// Boolean.Parse, which throws on text that is not a Boolean.
			result.Add("noSync", !String.IsNullOrEmpty(sync) && Boolean.Parse(sync));

			return result;
		}

		internal override void Save(XmlTextWriter writer)
		{
			// Items are written before containers, each node writing its own element.
			foreach (var node in this.Items)
			{
				node.Save(writer);
			}

			foreach (var node in this.Containers)
			{
				node.Save(writer);
			}
		}
	}
}
