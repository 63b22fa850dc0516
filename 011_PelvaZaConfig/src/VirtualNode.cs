/*
 * Gives each node in a layer's tree a name, a parent, inherited flags and optional file data, and
 * keeps the name and parent in step with the parent's child collections. Renaming or moving a node
 * removes it and then re-adds it under the new key. Each setter calls the configuration's
 * MarkChanged. Static helpers rebuild a source subtree under a destination through GetNode and
 * CopyNodeMembers, and SaveAttribs and ReadAttribs move node attributes to and from XML.
 * MacFileMetadata checks the mode, link and code signing data across a configuration and writes or
 * reads an optional binary tail, handing the attribute map to MacCodeSigningAttributes.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;
using System.Linq;
using System.IO;

namespace PelvaZa.Config
{
#pragma warning disable CS1591

	/// <summary>
	/// Container nodes go into a parent's Containers collection and all other kinds into its Items
	/// collection, each keyed by Name.
	/// </summary>
	public abstract class VirtualNode
	{
		// Adds regex. support so you can "exclude" file names using patterns

		private int? _unixMode;
		public int? UnixMode
		{
			get => _unixMode;
			set
			{
				// The range check runs first, so a mode above 0777 is refused before the node kind
				// is checked. Null passes both checks and clears the mode.
				MacFileMetadata.ValidateMode(value);
				if (value.HasValue && !(this is VirtualDirNode) && !(this is VirtualFileNode)) throw new InvalidOperationException("unixMode applies only to filesystem nodes.");
				_layer.Config.MarkChanged();
				_unixMode = value;
			}
		}

		#region Properties
		private readonly Layer _layer;
		public Layer Layer => _layer;

		private string _name;
		public string Name
		{
			get => _name;
			set
			{
				// The clash check comes before RemoveSelf, so a rejected rename leaves the node
				// attached under its old name.
				_CheckMacDestination(_parent, value);
				_layer.Config.MarkChanged();
				var parent = _parent;
				// The parent's collection is keyed by name, so the node must leave under its old
				// key and return under the new one. Changing _name while attached would leave a
				// stale key.
				RemoveSelf();
				_name = value;
				_AddToParent(parent);
			}
		}

		private VirtualContainerNode? _parent;
		public VirtualContainerNode Parent {
			// Assigning null detaches the node: the destination check returns early for null and
			// _AddToParent skips it.
			set { _CheckMacDestination(value, _name); _layer.Config.MarkChanged(); RemoveSelf(); _AddToParent(value); }
			get => _parent;
		}

		private VirtualNodeIsolation _isolation;
		public VirtualNodeIsolation Isolation
		{
			get => _isolation;
			set { _layer.Config.MarkChanged(); _isolation = value; }
		}

		private bool _readOnly;
		public bool ReadOnly
		{
			get => _readOnly;
			set { _layer.Config.MarkChanged(); _readOnly = value; }
		}

		private bool _hide;
		public bool Hide
		{
			get => _hide;
			set { _layer.Config.MarkChanged(); _hide = value; }
		}

		// file/dir
		private DateTime? _created;
		public DateTime? Created
		{
			get => _created;
			set { _layer.Config.MarkChanged(); _created = value; }
		}

		// file/dir
		private DateTime? _modified;
		public DateTime? Modified
		{
			get => _modified;
			set { _layer.Config.MarkChanged(); _modified = value; }
		}

		/// <summary>
		/// Specifieds whether the node is a "pattern node", e.g. not an actual
		/// node like a file or dir, but a set of exclusion patterns for a
		/// filesystem folder that are used to determine which files and
		/// directories AREN'T added to a VM.
		/// </summary>
		public bool IsPatternNode => _pattern != null;

		/// <summary>
		/// Compiled in the constructor with IgnoreCase. It is null for ordinary nodes, which is
		/// what IsPatternNode and IsPatternMatch test.
		/// </summary>
		private Regex? _pattern;

		#endregion

		#region Construction

		public override string ToString()
		{
			// use full path b/c we want a single string (tree view) and not
			// have to keep track of parents through a pile of viewmodels
			return GetFullPath();
		}

		protected VirtualNode(Layer layer, VirtualContainerNode parent, string name,
			VirtualNodeIsolation? isolation, bool? readOnly, bool? hide,
			DateTime? created, DateTime? modified, string pattern = null)
		{
			// Parent may be null only when isolation, readOnly and hide are all supplied, because
			// each missing value is read from parent.
			if (layer == null || name == null) throw new ArgumentNullException("Certain VirtualNode args can't be null");
			_layer = layer;
			_name = name;

			// all nodes have these values -- either from caller or inherited from parent
			_isolation = isolation ?? parent.Isolation;
			_readOnly = readOnly ?? parent.ReadOnly;
			_hide = hide ?? parent.Hide;

			// file/dir only;
			_created = created;
			_modified = modified;

			// A null or empty pattern leaves an ordinary node. An invalid expression throws from
			// the Regex constructor before the node is attached.
			if (!string.IsNullOrEmpty(pattern)) _pattern = new Regex(pattern, RegexOptions.IgnoreCase);

			_AddToParent(parent);
		}

		private void _CheckMacDestination(VirtualContainerNode? parent, string name)
		{
			// Every kind of node is checked, under the collection's own name comparison, so a
			// clash throws before the node leaves its parent.
			if (parent == null)
				return;
			// Containers are compared only with sibling containers and other nodes only with
			// sibling items, so a container and an item may share a name.
			var existing = this is VirtualContainerNode
				? parent.Containers.Get(name)
				: parent.Items.Get(name);
			// Finding the node itself is allowed, so renaming "app" to "App" in a case-insensitive
			// collection does not clash with its own entry.
			if (existing != null && !ReferenceEquals(existing, this))
				throw new ArgumentException("An entry with the same name already exists. " + name);
		}

		private void _AddToParent(VirtualContainerNode? parent)
		{
			// can be null for Pending stuff
			if (parent != null)
			{
				_parent = parent;
				// RemoveSelf uses the same type test, so a node is removed from the collection it
				// was added to.
				if (this is VirtualContainerNode node)
					parent.Containers.AddInternal(node);
				else
					parent.Items.AddInternal(this);
			}
		}
		#endregion

		public string GetFullPath()
		{
			// "walk" from here up to the top to build the "full path"
			VirtualNode? node = this;
			var nameList = new List<string>();
			// Example: "a.dll" under "App" under root "Root" collects a.dll, App, Root, which is
			// reversed and joined to "Root\App\a.dll". The root's own name is included.
			while (node != null)
			{
				nameList.Add(node.Name);
				node = node.Parent;
			}
			nameList.Reverse();
			return string.Join("\\", nameList.ToArray());
		}

		/// <summary>
		/// Returns root container of the layer this node is in
		/// </summary>
		/// <returns></returns>
		public VirtualNode GetRootNode()
		{
			VirtualNode node = this;
			// A detached node returns itself.
			while (node.Parent != null)
				node = node.Parent;
			return node;
		}

		/// <summary>
		/// Used when a node is moved and the old Containers dict needs to be updated
		/// Removes itself from parent and then "unparents"
		/// </summary>
		public void RemoveSelf()
		{
			// Does nothing on a node without a parent, so a second call is harmless.
			if (_parent != null)
			{
				if (this is VirtualContainerNode node)
					_parent.Containers.RemoveInternal(node);
				else
					_parent.Items.RemoveInternal(this);
				_parent = null;
			}
		}

		/// <summary>
		/// Used when a node is to become a in-memory node
		/// </summary>
		public virtual void Clear()
		{
			// Each reset goes through its setter and so calls MarkChanged. Null UnixMode is
			// accepted on every node kind.
			Created = null;
			Modified = null;
			UnixMode = null;
		}

		/// <summary>
		/// Used when adding on-demand items to a layer. Copies all member values
		/// that are actually used.
		/// </summary>
		/// <param name="dst"></param>
		public virtual void CopyNodeMembers(VirtualNode dst)
		{
			// The values pass through dst's setters, so dst's UnixMode setter throws when this
			// node has a mode and dst is neither a directory nor a file. Name and parent are not
			// copied.
			dst.Isolation = this.Isolation;
			dst.ReadOnly = this.ReadOnly;
			dst.Hide = this.Hide;
			dst.Created = this.Created;
			dst.Modified = this.Modified;
			dst.UnixMode = this.UnixMode;
			// The compiled Regex instance is shared rather than rebuilt from its text.
			dst._pattern = this._pattern;
		}

		/// <summary>
		/// Returns true if name matches this pattern node regex, otherwise false. Throws
		/// exception if node isn't a pattern.
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		/// <exception cref="InvalidOperationException"></exception>
		public bool IsPatternMatch(string name)
		{
			// No anchors are added, so the pattern "\.tmp" matches "a.tmp.bak", and IgnoreCase
			// also lets it match "A.TMP".
			if (_pattern == null) throw new InvalidOperationException("Not a pattern node");
			return _pattern.IsMatch(name);
		}

		/// <summary>
		/// Sets up machinery to render all nodes in tree below 'source'. Used to implement
		/// all on-demand rendering -- Apps, Profiles, etc.
		/// </summary>
		/// <param name="destination"></param>
		/// <param name="source"></param>
		/// <param name="itemAction"></param>
		public static void DeepCopyChildren(VirtualContainerNode destination,
			VirtualContainerNode source, Action<VirtualNode>? itemAction = null)
		{
			// Emptying both collections first leaves the destination holding only the copy. Clear
			// throws if either collection is read-only.
			destination.Containers.Clear();
			destination.Items.Clear();

			if (source != null) // should never happen; but for sanity's sake don't crash here
				_DeepCopyContainer(destination, destination, source, itemAction);
		}

		/// <summary>
		/// Used to copy subtrees out of insulators to the main render
		/// </summary>
		/// <param name="destination"></param>
		/// <param name="source"></param>
		/// <returns>Resulting copy destination node</returns>
		public static VirtualNode DeepCopyNode(VirtualContainerNode destination, VirtualNode source)
		{
			if (source is VirtualContainerNode src)
			{
                // Drops any same-named container in destination before GetNode is asked for one.
                // The result is cast, so that call must yield a container.
                destination.Containers.Remove(source.Name);
				var dest = (VirtualContainerNode)destination.GetNode(source.Name, false, true);
				// The outer destination is passed as rootDestination, so it is skipped if it turns
				// up among the source's children.
				_DeepCopyContainer(destination, dest, src, null);
				return dest;
			}
			else
            {
                return _CopyItem(destination, source, null);
            }
		}

		private static void _DeepCopyContainer(VirtualContainerNode rootDestination,
			VirtualContainerNode destination, VirtualContainerNode source, Action<VirtualNode>? itemAction)
		{
			// The container's own members are copied before its children, so each level takes the
			// source's isolation, read-only and hide flags.
			source.CopyNodeMembers(destination);

			foreach (var childItem in source.Items)
                _CopyItem(destination, childItem, itemAction);
			foreach (var childNode in source.Containers)
			{
				// When the destination lies inside the source subtree, recursion would otherwise
				// reach the copy being written and copy it again without end.
				if (childNode == rootDestination) continue; // don't copy stuff that's already been copied
				var dst = (VirtualContainerNode)destination.GetNode(childNode.Name, false, true)!;
				_DeepCopyContainer(rootDestination, dst, childNode, itemAction);
			}
		}

        private static VirtualNode _CopyItem(VirtualContainerNode destination, VirtualNode source, Action<VirtualNode>? itemAction)
        {
            VirtualNode dest;
            // Key containers get children through GetValue instead of GetNode. The null-forgiving
            // operator assumes both calls return a node.
            if (destination is VirtualKeyNode key)
                dest = key.GetValue(source.Name, true)!;
            else
                dest = destination.GetNode(source.Name, true, true)!;
            source.CopyNodeMembers(dest);
            // The callback receives the node after its members are set.
            itemAction?.Invoke(dest);
            return dest;
		}

        #region Serialization
        internal abstract void Save(XmlTextWriter writer);

        internal virtual void SaveAttribs(XmlTextWriter writer)
		{
			// Booleans are written as "True" or "False", which bool.Parse in ReadAttribs accepts.
			writer.WriteAttributeString("name", this.Name);
			writer.WriteAttributeString("isolation", this.Isolation.ToString());
			writer.WriteAttributeString("readOnly", this.ReadOnly.ToString());
			writer.WriteAttributeString("hide", this.Hide.ToString());
			if (UnixMode is int mode)
				writer.WriteAttributeString("unixMode", Convert.ToString(mode, 8).PadLeft(4, '0'));

			if (this.Created != null)
				writer.WriteAttributeString("created",
					XmlConvert.ToString(this.Created!.Value, XmlDateTimeSerializationMode.Utc));
			if (this.Modified != null)
				writer.WriteAttributeString("modified",
					XmlConvert.ToString(this.Modified!.Value, XmlDateTimeSerializationMode.Utc));
			if (_pattern != null)
				writer.WriteAttributeString("nameRegex", _pattern.ToString());
		}

		internal static Dictionary<string, object?> ReadAttribs(XmlTextReader reader)
		{
			// A missing name gives a null value. Every other key is always added, so callers can
			// index each one.
			var vals = new Dictionary<string, object?> { { "name", reader.GetAttribute("name") } };

			var isoStr = reader.GetAttribute("isolation");
			// A missing isolation attribute defaults to Full, and parsing ignores case but throws
			// on an unknown name. A missing readOnly or hide defaults to false.
			var isolation = string.IsNullOrEmpty(isoStr) ? VirtualNodeIsolation.Full : (VirtualNodeIsolation)Enum.Parse(typeof(VirtualNodeIsolation), isoStr, true);
			var readOnlyStr = reader.GetAttribute("readOnly");
			var readOnly = !string.IsNullOrEmpty(readOnlyStr) && bool.Parse(readOnlyStr);
			var hideStr = reader.GetAttribute("hide");
			var hide = !string.IsNullOrEmpty(hideStr) && bool.Parse(hideStr);
			var createdStr = reader.GetAttribute("created");
			var created = !string.IsNullOrEmpty(createdStr) ? XmlConvert.ToDateTime(createdStr, XmlDateTimeSerializationMode.Utc) : (DateTime?)null;
			var modifiedStr = reader.GetAttribute("modified");
			var modified = !string.IsNullOrEmpty(modifiedStr) ? XmlConvert.ToDateTime(modifiedStr, XmlDateTimeSerializationMode.Utc) : (DateTime?)null;
			var nameRegex = reader.GetAttribute("nameRegex");
			vals.Add("isolation", isolation);
			vals.Add("readOnly", readOnly);
			vals.Add("hide", hide);
			vals.Add("created", created);
			vals.Add("modified", modified);
			vals.Add("pattern", nameRegex);
			var unixMode = reader.GetAttribute("unixMode");
			// reader.Name must still be the node's element. unixMode is accepted only on Directory
			// and File, and symbolicLink only on File.
			if (unixMode != null && reader.Name != "Directory" && reader.Name != "File")
				throw new InvalidDataException("unixMode applies only to filesystem nodes.");
			// A missing attribute gives null, and "755" gives 493.
			vals.Add("unixMode", MacFileMetadata.ParseMode(unixMode));
			if (reader.GetAttribute("symbolicLink") != null && reader.Name != "File")
				throw new InvalidDataException("symbolicLink applies only to filesystem file nodes.");
			return vals;
		}
        #endregion
    }

    internal static class MacFileMetadata
    {
		/// <summary>
		/// Read accepts only MetadataVersion, and WriteIf writes TailVersion. Both are 1.
		/// </summary>
		internal const int MetadataVersion = 1;
        internal const int CodeSigningMetadataVersion = 2;
		private const int TailVersion = 1;
		private const int MaxLinkBytes = 4096;

		internal static int? ParseMode(string? value)
		{
			if (value == null) return null;
			// Three or four octal digits: "644" and "0644" pass, while "64", "00644" and "8" fail.
			if (value.Length < 3 || value.Length > 4 || value.Any(c => c < '0' || c > '7'))
				throw new InvalidDataException("unixMode must contain three or four octal digits between 0000 and 0777.");
			var mode = Convert.ToInt32(value, 8);
			ValidateMode(mode);
			return mode;
		}

		internal static void ValidateMode(int? value)
		{
			// 0777 octal is 511, so only the nine permission bits pass. Setuid (04000, or 2048)
			// and anything above fail.
			if (value is int mode && (mode < 0 || mode > Convert.ToInt32("777", 8)))
				throw new InvalidDataException("Only ordinary Unix permission bits 0000 through 0777 are supported; setuid, setgid and sticky bits are refused.");
		}
		internal static void ValidateTarget(string? target)
		{
			if (target == null) return;
			// With throwOnInvalid set, GetByteCount throws on unpaired surrogates. The cap counts
			// bytes, so 2000 three-byte characters (6000 bytes) fail.
			if (target.Length == 0 || target.IndexOf('\0') >= 0
				|| new System.Text.UTF8Encoding(false, true).GetByteCount(target) > MaxLinkBytes)
				throw new InvalidDataException("A symbolicLink target must contain 1 through 4096 UTF-8 bytes and no NUL.");
		}

		internal static void Validate(Configuration config)
		{
			// Kept in an array because it is walked twice: once here and again for the directory
			// check.
			var nodes = config.Layers.GetAllLayers().SelectMany(l => l.Filesystem.All()).ToArray();
			var hasMacMetadata = false;
			foreach (var node in nodes)
            {
				ValidateMode(node.UnixMode);
				hasMacMetadata |= node.UnixMode != null;
				if (node is VirtualFileNode fileNode)
				{
					ValidateTarget(fileNode.SymbolicLink);
					var attributes = fileNode.CodeSigningAttributes;
					MacCodeSigningAttributes.Validate(attributes);
					// A link may carry neither attributes nor a mode. Read applies the same rule.
					if (fileNode.SymbolicLink != null && attributes.Count > 0)
						throw new InvalidDataException("Symbolic links cannot contain code signing attributes.");
					if (fileNode.SymbolicLink != null && node.UnixMode != null)
						throw new InvalidDataException("Symbolic links do not accept unixMode; applying permissions would follow their target.");
					hasMacMetadata |= fileNode.SymbolicLink != null || attributes.Count > 0;
				}
			}
			// When no node has a mode, link or attributes, the platform and directory checks are
			// skipped.
			if (!hasMacMetadata)
				return;
			if (config.VirtualMachine.TargetPlatform != TargetPlatformEnum.macOS)
				throw new InvalidDataException("Unix permissions, symbolic links and code signing attributes currently require a macOS target.");
			// One directory with a source path in any layer fails once Mac metadata exists
			// anywhere.
			if (nodes.OfType<VirtualDirNode>().Any(node => !string.IsNullOrEmpty(node.SourcePath)))
				throw new InvalidDataException("Mac filesystem metadata requires explicitly enumerated directories. Dynamic source-folder expansion cannot preserve permissions and symbolic links.");
		}

		internal static void WriteIf(BinaryWriter writer, VirtualNode node)
        {
			var fileNode = node as VirtualFileNode;
			var symbolicLink = (node as VirtualFileNode)?.SymbolicLink;
			var attributes = fileNode?.CodeSigningAttributes;
			var hasAttributes = attributes != null && attributes.Count > 0;
			if (node.UnixMode == null && symbolicLink == null && !hasAttributes) return; // old readers find no tail and import nothing.
			// Tail layout: int version, int mode or -1, and one flag byte. When the flag is set,
			// an int length and the UTF-8 target follow. Last come an int length (0 when empty)
			// and the encoded attributes.
			writer.Write(TailVersion);
			// -1 marks no mode. Real modes stay within 0 to 511, so the marker cannot collide with
			// one.
			writer.Write(node.UnixMode ?? -1);
			writer.Write(symbolicLink != null);
			if (symbolicLink is not null)
            {
				var bytes = new System.Text.UTF8Encoding(false, true).GetBytes(symbolicLink);
				writer.Write(bytes.Length); writer.Write(bytes);
            }
			if (!hasAttributes) { writer.Write(0); return; }
			var encoded = MacCodeSigningAttributes.Encode(attributes!);
			writer.Write(encoded.Length); writer.Write(encoded);
        }

		internal static void Read(SizeReader reader, VirtualNode node)
        {
			// A record with nothing left has no tail, and the node keeps its values.
			if (!reader.CanRead) return;
			if (reader.RemainingBytes < 4)
				throw new InvalidDataException("Invalid Mac file metadata size.");
			var version = reader.ReadInt32();
			// Other versions are logged and skipped, leaving the node unchanged.
			if (version != MetadataVersion)
			{
				System.Diagnostics.Trace.WriteLine($"Skipping Mac file metadata of unknown version {version}.");
				return;
			}
			// 9 is the minimum remainder: 4 mode bytes, 1 flag byte and 4 bytes of attribute
			// length.
			if (reader.RemainingBytes < 9)
				throw new InvalidDataException("Invalid Mac file metadata size.");
			var mode = reader.ReadInt32();
			if (mode != -1) ValidateMode(mode);
			node.UnixMode = mode == -1 ? null : mode;
			var fileNode = node as VirtualFileNode;
			if (fileNode != null)
            {
				// Cleared first so an earlier link or attribute map does not survive a tail that
				// lacks them.
				fileNode.SymbolicLink = null;
				fileNode.CodeSigningAttributes = null;
            }
			var hasLink = reader.ReadByte();
			if (hasLink > 1)
				throw new InvalidDataException("Invalid symbolic link flag.");
			if (hasLink == 1)
            {
				// The mode is already assigned, so a link flag after a mode other than -1 is
				// refused, as Validate does.
				if (fileNode == null || node.UnixMode != null)
					throw new InvalidDataException("Symbolic links require a file node without unixMode.");
				if (reader.RemainingBytes < 4)
					throw new InvalidDataException("Invalid symbolic link target size.");
				var targetSize = reader.ReadInt32();
				// Checking the remaining bytes before ReadBytes makes a truncated record throw
				// instead of yielding a short target.
				if (targetSize < 1 || targetSize > MaxLinkBytes || targetSize > reader.RemainingBytes)
					throw new InvalidDataException("Invalid symbolic link target size.");
				fileNode.SymbolicLink = new System.Text.UTF8Encoding(false, true).GetString(reader.ReadBytes(targetSize));
            }
			if (reader.RemainingBytes < 4)
				throw new InvalidDataException("Invalid Mac code signing attributes size.");
			Int32 attributeSize = reader.ReadInt32();
			if (attributeSize < 0 || attributeSize > MacCodeSigningAttributes.MaxBytes || attributeSize > reader.RemainingBytes)
				throw new InvalidDataException("Invalid Mac code signing attributes size.");
			if (attributeSize == 0) return;
			var values = MacCodeSigningAttributes.Decode(reader.ReadBytes(attributeSize));
			// An empty map is allowed on any node. A non-empty one needs a file node that is not a
			// link.
			if (values.Count > 0 && (fileNode == null || fileNode.SymbolicLink != null))
				throw new InvalidDataException("Code signing attributes require a regular file.");
			if (fileNode != null)
				fileNode.CodeSigningAttributes = values;
		}
    }

	internal static class MacCodeSigningAttributes
	{
		/// <summary>
		/// MaxBytes is 1 MiB per file and MaxValueBytes is 256 KiB per value, with at most 32
		/// entries.
		/// </summary>
		internal const int MaxBytes = 1048576, MaxValueBytes = 262144, MaxCount = 32;

		internal static IDictionary<string, byte[]> Clone(IDictionary<string, byte[]>? values)
		{
			// Null yields an empty ordinal map. Otherwise each byte array is cloned, so later
			// changes to the caller's arrays do not reach the copy.
			if (values == null) return new Dictionary<string, byte[]>(StringComparer.Ordinal);
			Validate(values);
			return values.ToDictionary(pair => pair.Key, pair => (byte[])pair.Value.Clone(), StringComparer.Ordinal);
		}

		internal static void Validate(IDictionary<string, byte[]>? values)
        {
			if (values == null) return;
			if (values.Count > MaxCount) throw new InvalidDataException("Too many Mac code signing attributes.");
			// Starts at 4 for the count, then adds 8 per entry for its two length fields plus the
			// name and value lengths. One entry "com.apple.cs.Blob" (17 chars) with 100 value
			// bytes gives 4 + 8 + 17 + 100 = 129.
			long total = 4;
			foreach (var pair in values)
			{
				var name = pair.Key;
				// A name needs the 13-character prefix "com.apple.cs." plus at least one more
				// character, at most 128 in all, and only ASCII letters, digits, '.', '-' and '_'.
				// This keeps its length equal to its encoded byte count.
				if (name == null || name.Length <= "com.apple.cs.".Length || name.Length > 128
					|| !name.StartsWith("com.apple.cs.", StringComparison.Ordinal)
					|| name.Any(c => !((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '.' || c == '-' || c == '_')))
					throw new InvalidDataException("Invalid Mac code signing attribute name.");
				if (pair.Value is null || pair.Value.Length > MaxValueBytes)
					throw new InvalidDataException("Invalid Mac code signing attribute value size.");
				total += 8 + name.Length + pair.Value!.Length;
				if (total > MaxBytes)
					throw new InvalidDataException("Mac code signing attributes exceed the per-file limit.");
			}
        }

		internal static byte[] Encode(IDictionary<string, byte[]>? values)
		{
			Validate(values);
			using (var stream = new MemoryStream())
			using (var writer = new BinaryWriter(stream))
			{
				// Null encodes as a zero count alone. Entries are written in ordinal key order,
				// which is the order Decode requires.
				writer.Write(values?.Count ?? 0);
				if (values != null)
					foreach (var pair in values.OrderBy(pair => pair.Key, StringComparer.Ordinal))
					{
						var name = System.Text.Encoding.ASCII.GetBytes(pair.Key);
						writer.Write(name.Length); writer.Write(name);
						writer.Write(pair.Value.Length); writer.Write(pair.Value);
					}
				return stream.ToArray();
			}
		}
		/// <summary>
		/// (1048576 + 2) / 3 * 4 = 1398104 characters, the Base64 length of MaxBytes. Longer text
		/// is refused before decoding.
		/// </summary>
		internal static IDictionary<string, byte[]> DecodeXml(string value)
		{
			// Base64 length of MaxBytes
			if (value.Length > (MaxBytes + 2) / 3 * 4)
				throw new InvalidDataException("Mac code signing XML attributes exceed the per-file limit.");
			return Decode(Convert.FromBase64String(value));
		}
		internal static IDictionary<string, byte[]> Decode(byte[] bytes)
        {
			// 4 bytes is the count field alone, which is how an empty map is encoded.
			if (bytes.Length < 4 || bytes.Length > MaxBytes)
				throw new InvalidDataException("Invalid Mac code signing attributes size.");
			using (var stream = new MemoryStream(bytes, false))
			using (var reader = new BinaryReader(stream))
			{
				var count = reader.ReadInt32();
				if (count < 0 || count > MaxCount) throw new InvalidDataException("Invalid Mac code signing attribute count.");
				var result = new Dictionary<string, byte[]>(StringComparer.Ordinal);
				string? previous = null;
				for (int index = 0; index < count; index++)
				{
					var nameSize = reader.ReadInt32();
					// Each length is compared with the bytes left before reading, so truncated
					// input throws instead of returning a short array.
					if (nameSize < 1 || nameSize > 128 || nameSize > stream.Length - stream.Position)
						throw new InvalidDataException("Invalid Mac code signing attribute name size.");
					var nameBytes = reader.ReadBytes(nameSize);
					if (nameBytes.Any(b => b > 127))
						throw new InvalidDataException("Non-ASCII Mac code signing attribute name.");
					var name = System.Text.Encoding.ASCII.GetString(nameBytes);
					// Names must strictly increase in ordinal order. This rejects duplicates and
					// any order other than Encode's, so each map has one encoding.
					if (previous != null && StringComparer.Ordinal.Compare(previous, name) >= 0)
						throw new InvalidDataException("Duplicate or unordered Mac code signing attributes.");
					previous = name;
					var valueSize = reader.ReadInt32();
					if (valueSize < 0 || valueSize > MaxValueBytes || valueSize > stream.Length - stream.Position)
						throw new InvalidDataException("Invalid Mac code signing attribute value size.");
					result.Add(name, reader.ReadBytes(valueSize));
				}
				// Bytes left after the last entry are refused. Validate then enforces the name
				// rules and the total size.
				if (stream.Position != stream.Length) throw new InvalidDataException("Trailing Mac code signing attributes.");
				Validate(result);
				return result;
			}
		}
	}
}
