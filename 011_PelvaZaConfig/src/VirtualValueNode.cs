/*
 * Represents a value under a key node of the virtual registry and keeps its data in one RegValue,
 * which each typed setter replaces with a new RegValue rather than editing. The typed setters call
 * Layer.Config.MarkChanged; the RegValue setter does not. Read builds a node from XML attributes
 * plus an inline value, and Save writes the same shape back. CopyNodeMembers transfers the stored
 * value to another value node and clones its arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using PelvaZa.Config;

namespace PelvaZa.Config {
	public class VirtualValueNode : VirtualNode {

		public const string NodeName = "Value";

		private VirtualRegistry _reg;
		private Int32[] _aNamePathInfoTuples;
		private RegValue _regValue;

		public VirtualRegistry VirtualRegistry {
			get {
				return _reg;
			}
		}

		public Int32[] NamePathInformationTuples {
			get {
				return _aNamePathInfoTuples;
			}
			set {
				Layer.Config.MarkChanged();
				_aNamePathInfoTuples = value;
			}
		}

		/// <summary>
		/// Assigns without calling MarkChanged; Read uses it to install the value loaded from XML.
		/// </summary>
		public RegValue RegValue {
			get {
				return _regValue;
			}
			set {
				_regValue = value;
			}
		}

		public Byte[] BlobValue {
			get {
				return (_regValue.BlobValue);
			}

			set {
				_regValue = new RegValue(value);
				Layer.Config.MarkChanged();
			}
		}

		public UInt32? UInt32Value {
			get {
				return (_regValue.UInt32Value);
			}
			set {
				_regValue = new RegValue(value);
				Layer.Config.MarkChanged();
			}
		}

		public UInt64? UInt64Value {
			get {
				return (_regValue.UInt64Value);
			}
			set {
				_regValue = new RegValue(value);
				Layer.Config.MarkChanged();
			}
		}

		public String AnyStringValue {
			get {
				return (_regValue.AnyStringValue);
			}
		}

		public String ExpandStringValue {
			get {
				return (_regValue.ExpandStringValue);
			}

			set {
				// Passes the current path-information tuples along, so replacing the text keeps
				// them; the second argument picks expandable (true here) or plain (false in
				// StringValue).
				_regValue = new RegValue(value, true, _regValue.PathInformationTuples);
				Layer.Config.MarkChanged();
			}
		}

		public String StringValue {
			get {
				return (_regValue.StringValue);
			}

			set {
				_regValue = new RegValue(value, false, _regValue.PathInformationTuples);
				Layer.Config.MarkChanged();
			}
		}

		public Int32[] PathInformationTuples {
			get {
				return _regValue.PathInformationTuples;
			}

			set {
				// The != compares array references, so the RegValue is rebuilt only for a
				// different array instance, keeping the current string and its Expandable flag;
				// MarkChanged runs in both cases.
				if (value != _regValue.PathInformationTuples) {
					_regValue = new RegValue(_regValue.AnyStringValue, _regValue.Expandable, value);
				}
				Layer.Config.MarkChanged();
			}
		}

		public String[] StringArrayValue {
			get {
				return (_regValue.StringArrayValue);
			}

			set {
				// The same reference check applies; the new string array keeps the current
				// per-element tuple arrays.
				if (value != _regValue.StringArrayValue) {
					_regValue = new RegValue(value, _regValue.PathInformationTuplesArray);
				}
				Layer.Config.MarkChanged();
			}
		}

		public Int32[][] PathInformationTuplesArray {
			get {
				return _regValue.PathInformationTuplesArray;
			}

			set {
				if (value != _regValue.PathInformationTuplesArray) {
					_regValue = new RegValue(_regValue.StringArrayValue, value);
				}
				Layer.Config.MarkChanged();
			}
		}

		public new VirtualKeyNode Parent {
			get {
				return base.Parent as VirtualKeyNode;
			}
			set {
				base.Parent = value;
			}
		}

		public string ValueText {
			get {
				return _regValue.ValueText;
			}
		}

		/// <summary>
		/// Isolation defaults to Full. Any value other than Full or Hide is turned into Full, so a
		/// new value node starts with one of those two. The parent supplies both Layer and
		/// Registry.
		/// </summary>
		internal VirtualValueNode(VirtualKeyNode parent, String name, VirtualNodeIsolation? isolation = null, Boolean? readOnly = null, Boolean? hide = null, DateTime? created = null, DateTime? modified = null) : base(parent.Layer, parent, name, isolation ?? VirtualNodeIsolation.Full, readOnly, hide, created, modified) {
			if (Isolation != VirtualNodeIsolation.Full && Isolation != VirtualNodeIsolation.Hide) {
				Isolation = VirtualNodeIsolation.Full;
			}

			_reg = parent.Registry;
		}

		public override void Clear() {
			base.Clear();
			// Resets the value through the StringValue setter, which builds a plain-string
			// RegValue holding null, keeps the existing tuples and marks the configuration
			// changed.
			StringValue = null;
		}

		public override void CopyNodeMembers(VirtualNode dst) {
			VirtualValueNode dstVirtualRegValueKey = dst as VirtualValueNode;
			if (dstVirtualRegValueKey == null) {
				throw new ArgumentException("mismatched type");
			}
			base.CopyNodeMembers(dstVirtualRegValueKey);

			// Arrays are cloned so the destination shares no array instances with this node;
			// strings are immutable and are assigned as they are.
			dstVirtualRegValueKey.NamePathInformationTuples = this.NamePathInformationTuples != null ? (int[])this.NamePathInformationTuples.Clone() : null;

			// Only the first non-null kind in this chain is copied. For example, a node holding a
			// string array copies that array and its cloned per-element tuple arrays and skips
			// every later branch. If every kind is null, the destination's value is left
			// unchanged.
			if (this.BlobValue != null) {
				dstVirtualRegValueKey.BlobValue = (byte[])this.BlobValue.Clone();
			} else if (this.StringArrayValue != null) {
				dstVirtualRegValueKey.StringArrayValue = (string[])this.StringArrayValue.Clone();
				dstVirtualRegValueKey.PathInformationTuplesArray = this.PathInformationTuplesArray != null ? this.PathInformationTuplesArray.Select(t => t == null ? null : (int[])t.Clone()).ToArray() : null;
			} else if (this.StringValue != null) {
				dstVirtualRegValueKey.StringValue = this.StringValue;
				dstVirtualRegValueKey.PathInformationTuples = this.PathInformationTuples != null ? (int[])this.PathInformationTuples.Clone() : null;
			} else if (this.ExpandStringValue != null) {
				dstVirtualRegValueKey.ExpandStringValue = this.ExpandStringValue;
				dstVirtualRegValueKey.PathInformationTuples = this.PathInformationTuples != null ? (int[])this.PathInformationTuples.Clone() : null;
			} else if (this.UInt64Value != null) {
				dstVirtualRegValueKey.UInt64Value = this.UInt64Value;
			} else if (this.UInt32Value != null) {
				dstVirtualRegValueKey.UInt32Value = this.UInt32Value;
			}
		}

		/// <summary>
		/// Writes the base attributes, then the name tuples attribute, then the inline value, in
		/// the order Read consumes them.
		/// </summary>
		internal override void Save(XmlTextWriter writer) {
			// <Value />
			writer.WriteStartElement(NodeName);
			// attribs
			SaveAttribs(writer);
			RegValue.WriteTupleAttribute(writer, "namePathInformationTuples", NamePathInformationTuples);
			// nodes
			RegValue.SaveInline(writer);
			// </Value>
			writer.WriteEndElement();
		}

		internal new static Dictionary<String, Object> ReadAttribs(XmlTextReader reader) {
			return (VirtualNode.ReadAttribs(reader));
		}

		internal static VirtualValueNode Read(VirtualContainerNode parent, XmlTextReader reader) {
			Dictionary<String, Object> attribs = ReadAttribs(reader);

			// The casts expect ReadAttribs to supply every key shown. Isolation read from XML
			// still passes through the constructor, so anything other than Full or Hide becomes
			// Full.
			VirtualValueNode node = new VirtualValueNode((VirtualKeyNode)parent, (String)attribs["name"], (VirtualNodeIsolation)attribs["isolation"], (Boolean)attribs["readOnly"], (Boolean)attribs["hide"], (DateTime?)attribs["created"], (DateTime?)attribs["modified"]);
			// Goes through the property setter, so loading a node also calls MarkChanged.
			node.NamePathInformationTuples = RegValue.ReadTupleAttribute(reader, "namePathInformationTuples");

			// read nodes, if any (there should be at most one)
			if (node.Isolation != VirtualNodeIsolation.Hide) {
				// Runs only for nodes not isolated as Hide, so a hidden node keeps whatever
				// RegValue it was constructed with.
				node.RegValue = RegValue.LoadInline(reader);
			}

			return (node);
		}
	}
}
