/*
 * A directory node of the virtual filesystem that may overlay a host directory given by an
 * absolute source path. Children are built here as file nodes or directory nodes, so path lookups
 * inherited from the container base produce these types. Saving writes a Directory element with
 * the base attributes, the source path converted to a config-relative form, and the nested
 * children; reading reverses this, converting the source back to absolute and dispatching each
 * direct child element to the directory or file reader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace PelvaZa.Config
{
	/// <summary>
	/// Represents a directory node of the virtual filesystem. A directory may overlay a directory
	/// of the host system, given by its absolute source path.
	/// <seealso cref="VirtualFilesystem" />
	/// </summary>
	public class VirtualDirNode : VirtualContainerNode
	{
		public const string NodeName = "Directory";

		/// <summary>
		/// Fully-qualified path of the host directory to overlay into the sandbox.
		/// </summary>
		private string _sourcePath;

		private readonly VirtualFilesystem _filesystem;

		public string SourcePath
		{
			get { return _sourcePath; }
			set
			{
				// Null or empty clears the overlay; any other value must be rooted, or the call
				// throws before anything changes.
				if (!String.IsNullOrEmpty(value) && !Path.IsPathRooted(value))
				{
					throw new ArgumentException("Must specify absolute path.");
				}

				Layer.Config.MarkChanged();
				_SetSourcePath(value);
			}
		}

		public VirtualFilesystem Filesystem
		{
			get { return _filesystem; }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="VirtualDirNode"/> class.
		/// </summary>
		private VirtualDirNode(VirtualDirNode parent, string name, VirtualNodeIsolation? isolation = null, bool? readOnly = null, bool? hide = null, DateTime? created = null, DateTime? modified = null, bool? noSync = null, string sourcePath = null, string pattern = null)
			: base(parent.Layer, parent, name, isolation, readOnly, hide, created, modified, noSync, pattern)
		{
			// Child directories share the parent's layer and filesystem.
			_filesystem = parent.Filesystem;
			_SetSourcePath(sourcePath);
		}

		/// <summary>
		/// A top-level directory: it has no parent directory and belongs to the given filesystem.
		/// </summary>
		protected VirtualDirNode(Layer layer, VirtualFilesystem filesystem, string name, VirtualNodeIsolation isolation, bool noSync)
			: base(layer, null, name, isolation, false, false, null, null, noSync)
		{
			// Top-level directories take the filesystem directly because there is no parent to
			// copy it from.
			_filesystem = filesystem;
		}

		/// <summary>
		/// Sets the source path.
		/// </summary>
		private void _SetSourcePath(string sourcePath)
		{
			_sourcePath = String.IsNullOrEmpty(sourcePath) ? sourcePath : sourcePath;
		}

		public override void CopyNodeMembers(VirtualNode dst)
		{
			VirtualDirNode dstdir = dst as VirtualDirNode;
			if (dstdir == null)
			{
				throw new ArgumentException("mismatched type");
			}

			base.CopyNodeMembers(dstdir); // tell base to copy

			// Set through the property, so the rooted-path check and change marking apply to the
			// destination.
			dstdir.SourcePath = this.SourcePath;
		}

		protected override VirtualNode OnCreateChild(string name, bool wantItem, VirtualNodeIsolation? defaultIsolation)
		{
			if (wantItem)
			{
				return new VirtualFileNode(this, name, defaultIsolation);
			}
			return new VirtualDirNode(this, name, defaultIsolation);
		}

		public new VirtualDirNode Parent
		{
			// Null when the parent is not a directory node.
			get { return base.Parent as VirtualDirNode; }
			set { base.Parent = value; }
		}

		public VirtualFileNode GetFile(string relpath, bool createIf = false)
		{
			// A direct cast: a node of another type throws InvalidCastException, while a missing
			// node returns null.
			return (VirtualFileNode)this.GetItem(relpath, createIf);
		}

		public VirtualDirNode GetDir(string relpath, bool createIf = false, VirtualNodeIsolation? isolation = null)
		{
			return (VirtualDirNode)this.GetContainer(relpath, createIf, isolation);
		}

		internal override void Save(XmlTextWriter writer)
		{
			// Start the element
			writer.WriteStartElement(VirtualDirNode.NodeName);
			// Add attributes
			base.SaveAttribs(writer);

			if (!String.IsNullOrEmpty(this.SourcePath))
			{
				// The source is stored relative to the configuration and turned back to absolute
				// in Read; attributes must be written before base.Save adds child elements.
				writer.WriteAttributeString("source", this.Layer.Config.GetRelativePath(this.SourcePath));
			}

			// Save node
			base.Save(writer);

			// Finish the element
			writer.WriteEndElement();
		}

		internal new static Dictionary<string, Object> ReadAttribs(XmlTextReader reader)
		{
			Dictionary<string, Object> result = VirtualContainerNode.ReadAttribs(reader);

			// Directories may not carry code-signing attributes; finding one makes the whole read
			// fail.
			if (reader.GetAttribute("macCodeSigningAttributes") != null)
			{
				throw new InvalidDataException("Code signing attributes require a regular file.");
			}

			result.Add("source", reader.GetAttribute("source"));

			return result;
		}

		internal static VirtualDirNode Read(VirtualContainerNode parent, XmlTextReader reader)
		{
			Dictionary<string, Object> atts = ReadAttribs(reader);

			// The parent must be a directory node for this cast to succeed.
			VirtualDirNode result = new VirtualDirNode((VirtualDirNode)parent,
				(String)atts["name"], (VirtualNodeIsolation)atts["isolation"],
				(bool)atts["readOnly"], (bool)atts["hide"], (DateTime?)atts["created"], (DateTime?)atts["modified"], (bool)atts["noSync"],
				parent.Layer.Config.GetAbsolutePathIf((String)atts["source"]), (String)atts["pattern"]);

			result.UnixMode = (int?)atts["unixMode"];

			if (!reader.IsEmptyElement)
			{
				// Only elements exactly one level below are read as children; deeper ones belong
				// to those children, and the loop ends at this element's own end tag at the same
				// depth.
				int depth = reader.Depth;
				while (reader.Read())
				{
					if ((reader.NodeType == XmlNodeType.Element) && (reader.Depth == depth + 1))
					{
						result.ReadChild(reader);
					}
					else if ((reader.NodeType == XmlNodeType.EndElement) && (reader.Depth == depth))
					{
						// End of directory node
						break;
					}
				}
			}

			return result;
		}

		internal void ReadChild(XmlTextReader reader)
		{
			// Element names other than Directory and File are ignored.
			if (reader.Name == VirtualDirNode.NodeName)
			{
				VirtualDirNode.Read(this, reader);
			}
			else if (reader.Name == "File")
			{
				VirtualFileNode.Read(this, reader);
			}
		}
	}
}
