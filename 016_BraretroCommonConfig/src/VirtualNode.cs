/*
 * Base class for nodes in the virtual trees. Each node has a name, a parent container, inheritable
 * isolation, read-only and hide flags, optional UTC timestamps and an optional case-insensitive
 * name pattern. A node registers itself in its parent's Containers or Items collection, which are
 * sorted and keyed by name ignoring case. That is why renaming or reparenting removes the node and
 * adds it back. Every setter and every collection change calls Configuration.MarkChanged. Static
 * helpers deep-copy subtrees, and SaveAttribs and ReadAttribs convert the shared attributes to and
 * from XML. VirtualNodeCollection is the name-keyed store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Braretro.Common.Logging;

namespace Braretro.Common.Config
{
	public abstract class VirtualNode
	{
		#region Public properties
		private readonly Configuration _config;
		public Configuration Config { get { return _config; } }


		private string _name;
		public string Name
		{
			get { return _name; }
			set
			{
				//must remove and add since collections are keyed by name
				_config.MarkChanged();
				var oldParent = _parent;
				// Checks the sibling collection of the same kind before anything changes, and
				// throws if another node already holds the new name. Renaming "Foo" to "FOO" finds
				// this same node, so it proceeds. A node with no parent just takes the new name.
				VirtualNode existing = oldParent == null ? null : this is VirtualContainerNode ? (VirtualNode)oldParent.Containers.Get(value) : oldParent.Items.Get(value);
				if(existing != null && !object.ReferenceEquals(existing, this)) throw new ArgumentException("An entry with the same key already exists. " + value);
				RemoveSelf();
				_name = value;
				_AddToParent(oldParent);
			}
		}


		private VirtualContainerNode _parent;
		public VirtualContainerNode Parent
		{
			get { return _parent; }
			// Detaches the node and then attaches it to the new parent. Null leaves it detached.
			// The parent collection throws ArgumentException if the new parent already holds an
			// entry with the same name.
			set { _config.MarkChanged(); RemoveSelf(); _AddToParent(value); }
		}


		private VirtualNodeIsolation _isolation;
		public VirtualNodeIsolation Isolation
		{
			get { return _isolation; }
			set { _config.MarkChanged(); _isolation = value; }
		}


		private bool _readOnly;
		public bool ReadOnly
		{
			get { return _readOnly; }
			set { _config.MarkChanged(); _readOnly = value; }
		}


		private bool _hide;
		public bool Hide
		{
			get { return _hide; }
			set { _config.MarkChanged(); _hide = value; }
		}
		
		private DateTime? _created;
		public DateTime? Created
		{
			get { return _created; }
			set { _config.MarkChanged(); _created = value; }
		}
		
		private DateTime? _modified;
		public DateTime? Modified
		{
			get { return _modified; }
			set { _config.MarkChanged(); _modified = value; }
		}


		/// <summary>
		/// Pattern nodes are nodes whose names are regular expressions that other names can be matched against.
		/// </summary>
		private System.Text.RegularExpressions.Regex _pattern;
		public bool IsPatternNode { get { return _pattern != null; } }
		#endregion

		#region Construction and basic data members' manipulation
		#region Abstract stuffs
		//Save the node
		internal abstract void Save(XmlTextWriter writer);
		#endregion
		#region Construction
		public override string ToString() { return GetFullPath(); }
		/// <summary>
		/// A null isolation, readOnly or hide is inherited from parent, which dereferences parent.
		/// So parent can be null only when all three are given. A non-empty pattern is compiled
		/// ignoring case.
		/// </summary>
		protected VirtualNode(Configuration config, VirtualContainerNode parent, string name, VirtualNodeIsolation? isolation, bool? readOnly, bool? hide, DateTime? created, DateTime? modified, string pattern)
		{
			if(config == null || name == null) throw new ArgumentNullException("Certain VirtualNode args can't be null");
			_config = config;
			_name = name;
			_isolation = isolation ?? parent.Isolation;
			_readOnly = readOnly ?? parent.ReadOnly;
			_hide = hide ?? parent.Hide;
			_created = created; _modified = modified;
			if(!string.IsNullOrEmpty(pattern))
				_pattern = new System.Text.RegularExpressions.Regex(pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
			_AddToParent(parent); //do this last so that the member collection will see the finished copy
		}
		/// <summary>
		/// The node's runtime type decides whether it goes into the parent's Containers or its
		/// Items.
		/// </summary>
		private void _AddToParent(VirtualContainerNode parent)
		{
			if(parent != null)
			{
				_parent = parent;
				if(this is VirtualContainerNode)
					parent.Containers.AddInternal((VirtualContainerNode)this);
				else
					parent.Items.AddInternal(this);
			}
		}
		#endregion
		#region Node Manipulation
		/// <summary>
		/// Walks up through Parent collecting names, then reverses them. A node "B" under "A" under
		/// a root "R" yields "R\A\B".
		/// </summary>
		public string GetFullPath()
		{
			VirtualNode n = this;
			var path = new List<string>();
			while(n != null)
			{
				path.Add(n.Name);
				n = n.Parent;
			}
			path.Reverse();
			return string.Join("\\", path.ToArray());
		}
		public VirtualNode GetRootNode()
		{
			VirtualNode n = this;
			while(n.Parent != null)
				n = n.Parent;
			return n;
		}
		/// <summary>
		/// Does nothing when the node is detached. Throws InvalidOperationException if the parent's
		/// collection was marked read-only.
		/// </summary>
		public void RemoveSelf()
		{
			if(_parent != null)
			{
				if(this is VirtualContainerNode)
					_parent.Containers.RemoveInternal((VirtualContainerNode)this);
				else
					_parent.Items.RemoveInternal(this);
				_parent = null;
			}
		}
		#endregion
		#region General Attribute manipulation
		/// <summary>
		/// Goes through the setters, so clearing also marks the configuration changed.
		/// </summary>
		public virtual void Clear()
		{
			//clear the creation time
            Created = null;
			//clear the modification time
			Modified = null;
		}
		public virtual void CopyNodeMembers(VirtualNode dst)
		{
			dst.Isolation = Isolation;
			dst.ReadOnly = ReadOnly;
			dst.Hide = Hide;
			dst.Created = Created; dst.Modified = Modified;
			// Both nodes now share the same Regex instance.
			dst._pattern = _pattern;
		}
		public bool IsPatternMatch(string name)
		{
			// IsMatch is not anchored: the name matches if the pattern occurs anywhere in it,
			// unless the pattern itself anchors.
			if(_pattern == null) throw new InvalidOperationException("Not a pattern node");
			return _pattern.IsMatch(name);
		}

		#region Copying
		public static void DeepCopyChildren(VirtualContainerNode destination, VirtualContainerNode source, Action<VirtualNode> itemAction = null)
		{
			// The destination is emptied before copying, and a null source leaves it empty.
			// _DeepCopyContainer also copies the source's own flags onto the destination.
			destination.Containers.Clear();
			destination.Items.Clear();
			if(source != null)
				_DeepCopyContainer(destination, destination, source, itemAction);
		}
		public static VirtualNode DeepCopyNode(VirtualContainerNode destination, VirtualNode source)
		{
			if(source as VirtualContainerNode != null)
			{
				// Any existing container with that name is dropped, then recreated through GetNode
				// with create set before the subtree is copied into it.
				destination.Containers.Remove(source.Name);
				var container = (VirtualContainerNode)destination.GetNode(source.Name, false, true);
				_DeepCopyContainer(destination, container, (VirtualContainerNode)source, null);
				return container;
			}
			else
				return _CopyItem(destination, source, null);
		}
		/// <summary>
		/// rootDestination is passed down unchanged. This handles a destination that sits inside
		/// the source: when copying A into A\B, B shows up among A's children and is skipped, so
		/// the copy doesn't recurse into what it is writing.
		/// </summary>
		private static void _DeepCopyContainer(VirtualContainerNode rootDestination, VirtualContainerNode destination, VirtualContainerNode source, Action<VirtualNode> itemAction)
		{
			source.CopyNodeMembers(destination);
			foreach(var item in source.Items)
				_CopyItem(destination, item, itemAction);
			foreach(VirtualContainerNode container in source.Containers)
			{
				if(!object.ReferenceEquals(container, rootDestination))//avoid infinite recursion
				{
					var dstContainer = (VirtualContainerNode)destination.GetNode(container.Name, false,/*create*/ true);
					_DeepCopyContainer(rootDestination, dstContainer, container, itemAction);
				}
			}
		}
		private static VirtualNode _CopyItem(VirtualContainerNode destination, VirtualNode source, Action<VirtualNode> itemAction)
		{
			VirtualNode dst;
			//special case: values are stored differently if they're in keys
			if(destination as VirtualKeyNode != null)
				dst = ((VirtualKeyNode)destination).GetValue(source.Name, true);
			else
				dst = destination.GetNode(source.Name, true, true);

			source.CopyNodeMembers(dst);
			if(itemAction != null) itemAction(dst);
			return dst;
		}
		#endregion Copying
		#endregion
		#endregion

		#region XML Loading/Saving
		/// <summary>
		/// Booleans are written as "True" or "False" and isolation as its enum name. The timestamps
		/// are written in UTC XML format only when set, and the pattern text only for pattern
		/// nodes, which matches what ReadAttribs expects.
		/// </summary>
		internal virtual void SaveAttribs(XmlTextWriter writer)
		{
			writer.WriteAttributeString("name", Name);
			writer.WriteAttributeString("isolation", Isolation.ToString());
			writer.WriteAttributeString("readOnly", ReadOnly.ToString());
			writer.WriteAttributeString("hide", Hide.ToString());
			if(Created.HasValue)
				writer.WriteAttributeString("created", XmlConvert.ToString(Created.Value, XmlDateTimeSerializationMode.Utc));
			if(Modified.HasValue)
				writer.WriteAttributeString("modified", XmlConvert.ToString(Modified.Value, XmlDateTimeSerializationMode.Utc));
			if(_pattern != null)
				writer.WriteAttributeString("nameRegex", _pattern.ToString());
		}

		/// <summary>
		/// Fills in defaults for absent attributes: isolation Full, readOnly and hide false,
		/// timestamps null, and pattern null. Malformed values throw from Enum.Parse, bool.Parse or
		/// XmlConvert. The regex is read from "nameRegex" and stored under the key "pattern".
		/// </summary>
		internal static Dictionary<string, object> ReadAttribs(XmlTextReader reader)
		{
			var rv = new Dictionary<string, object>() { { "name", reader.GetAttribute("name") } };
			string isolation = reader.GetAttribute("isolation");
			string readOnly = reader.GetAttribute("readOnly");
			string hide = reader.GetAttribute("hide");
			string created = reader.GetAttribute("created");
			string modified = reader.GetAttribute("modified");
			string nameRegex = reader.GetAttribute("nameRegex");
			rv.Add("isolation", string.IsNullOrEmpty(isolation) ? VirtualNodeIsolation.Full : (VirtualNodeIsolation)Enum.Parse(typeof(VirtualNodeIsolation), isolation, true));
			rv.Add("readOnly", !string.IsNullOrEmpty(readOnly) && bool.Parse(readOnly));
			rv.Add("hide", !string.IsNullOrEmpty(hide) && bool.Parse(hide));
			rv.Add("created", !string.IsNullOrEmpty(created) ? XmlConvert.ToDateTime(created, XmlDateTimeSerializationMode.Utc) : (DateTime?)null);
			rv.Add("modified", !string.IsNullOrEmpty(modified) ? XmlConvert.ToDateTime(modified, XmlDateTimeSerializationMode.Utc) : (DateTime?)null);
			rv.Add("pattern", nameRegex);
			return rv;
		}
		#endregion XML Loading/Saving
	}

	//This is used mainly for enumeration of the contents of a container
	public sealed class VirtualNodeCollection<T> : System.Collections.Generic.IEnumerable<T> where T : VirtualNode
	{
		public int Count { get { return _items.Count; } }

		bool _readOnly;
		Configuration _config;
		/// <summary>
		/// The key is the node's Name at the moment it was added, compared ignoring case, and
		/// enumeration follows sorted key order.
		/// </summary>
		System.Collections.Generic.SortedDictionary<string, T> _items;

		internal VirtualNodeCollection(Configuration config)
		{
			_config = config;
			_items = new System.Collections.Generic.SortedDictionary<string, T>(StringComparer.InvariantCultureIgnoreCase);
		}
		/// <summary>
		/// One-way: nothing in this class clears the flag.
		/// </summary>
		internal void MarkReadOnly() { _readOnly = true; }
		void _CheckReadOnlyThrowIf() { if(_readOnly == true) throw new InvalidOperationException(); }
		/// <summary>
		/// The read-only check comes first. The configuration is marked changed before the
		/// duplicate check, so a duplicate name still marks it and then throws ArgumentException.
		/// </summary>
		internal void AddInternal(T item) { _CheckReadOnlyThrowIf(); _config.MarkChanged(); if(_items.ContainsKey(item.Name)) throw new ArgumentException("An entry with the same key already exists. " + item); _items.Add(item.Name, item); }
		/// <summary>
		/// Removes by the item's current Name, so whatever entry holds that name is removed.
		/// </summary>
		internal bool RemoveInternal(T item) { _CheckReadOnlyThrowIf(); _config.MarkChanged(); return _items.Remove(item.Name); }
		/// <summary>
		/// Goes through RemoveInternal, so the read-only check and change marking apply. Returns
		/// false without marking anything when the name is absent.
		/// </summary>
		public bool Remove(string name) { if(Contains(name)) { var item = _items[name]; return RemoveInternal(item); } else return false; }
		public void Clear() { _CheckReadOnlyThrowIf(); _config.MarkChanged(); _items.Clear(); }
		/// <summary>
		/// Get returns null for a missing name, while the indexer throws KeyNotFoundException.
		/// </summary>
		public T Get(string name) { return !_items.ContainsKey(name) ? null : _items[name]; }
		public T this[string name] { get { return _items[name]; } }
		public bool Contains(string name) { return _items.ContainsKey(name); }
		public System.Collections.Generic.IEnumerator<T> GetEnumerator() { return _items.Values.GetEnumerator(); }
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
	}
}
