using System;
using System.IO;
using System.Xml;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Braretro.Common.Utility;

namespace TelvoVex.Common.Debugger.Config
{
	/// <summary>
	/// Rewrites a configuration XML into a canonical form so two configurations can be compared
	/// text-to-text: lowercased, root types turned into names, icon data blanked, sandbox paths
	/// trimmed, attributes and children sorted.
	/// </summary>
	public static class Normalizer
	{
		public static void Normalize(string inputFile, string outputFile, bool skipSortChildren = false)
		{
			using(TempFile tempFile = new TempFile())
			{

				// Always empty here, so the loop below only lowercases; any regex added must match
				// lowercase-agnostic input because it runs before lowercasing.
				Dictionary<Regex,string> preSubstitutions = new Dictionary<Regex, string>();

				// FileShare.ReadWrite lets the input be read while another process still has it
				// open for writing.
				using(StreamReader reader = new StreamReader(File.Open(inputFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
				using(StreamWriter writer = new StreamWriter(tempFile.FilePath))
					while(!reader.EndOfStream)
					{
						string line = reader.ReadLine();
						foreach(KeyValuePair<Regex, string> pair in preSubstitutions)
							line = pair.Key.Replace(line, pair.Value);
						// Lowercasing the whole line also lowercases element names, so every XPath
						// and switch value below is written in lowercase.
						line = line.ToLowerInvariant();
						writer.WriteLine(line);
					}

				XmlDocument doc = new XmlDocument();
				doc.Load(tempFile.FilePath);

				// process roottype
				foreach(XmlAttribute attr in doc.SelectNodes("//@roottype"))
				{
					string rootType = attr.Value;

					// Maps each root type to a token; an unknown type "foo" becomes "@foo@",
					// keeping the same token shape as the known ones.
					switch(rootType)
					{
						case "os": 
							rootType = "@windir@";
							break;
						case "application":
							rootType = "@appdir@";
							break;
						case "localmachine":
							rootType = "@hklm@";
							break;
						case "classesroot":
							rootType = "@hkcr@";
							break;
						case "currentuser":
							rootType = "@hkcu@";
							break;
						case "users":
							rootType = "@hku@";
							break;
						default:
							rootType = "@" + rootType + "@";
							break;
					}

					XmlElement parentnode = attr.OwnerElement;
					// The roottype attribute is replaced by a name attribute, so the sorting below
					// compares these tokens alongside ordinary names.
					parentnode.Attributes.Remove(attr);

					XmlAttribute newattr = doc.CreateAttribute("name");
					newattr.Value = rootType;

					parentnode.Attributes.Append(newattr);
				}

				// process iconresources, too!
				foreach(XmlElement el in doc.SelectNodes("//iconresource"))
				{
					XmlAttribute attr = el.Attributes["data"];
					// Icon data is blanked rather than removed so the attribute stays present and
					// the element shape is unchanged.
					if(attr != null) attr.Value = string.Empty;
				}

				// process file sources
				Regex sourceRegex = new Regex(@"\.\\files.*\\[^\\]+\\(@.\w+@\\.*)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
				foreach(XmlAttribute attr in doc.SelectNodes("//file/@source"))
				{
					// trim the sandbox path from the source, leaving it relative to the root of the regular root type
					Match m = sourceRegex.Match(attr.Value);
					// A source that does not match the sandbox pattern is left untouched.
					if(m.Success)
						attr.Value = @".\files\" + m.Groups[1].Value;
				}

				// sort the attributes
				_SortAttributes(doc.SelectNodes("//directory"));
				_SortAttributes(doc.SelectNodes("//file"));
				_SortAttributes(doc.SelectNodes("//key"));
				_SortAttributes(doc.SelectNodes("//value"));

				// sort the top level children
				XmlNodeList layers = doc.SelectNodes("//layer");
				for(int layer = 0; layer < layers.Count; layer ++)
				{
					XmlNode layr = layers.Item(layer);

					// Only these six sections of each layer are sorted; a missing section yields
					// null, which _SortChildren returns unchanged.
					_SortChildren(layr.SelectSingleNode("./filesystem") as XmlElement, skipSortChildren);
					_SortChildren(layr.SelectSingleNode("./registry") as XmlElement, skipSortChildren);
					_SortChildren(layr.SelectSingleNode("./shortcuts") as XmlElement, skipSortChildren);
					_SortChildren(layr.SelectSingleNode("./progids") as XmlElement, skipSortChildren);
					_SortChildren(layr.SelectSingleNode("./extensions") as XmlElement, skipSortChildren);
					_SortChildren(layr.SelectSingleNode("./snapshotdirectories") as XmlElement, skipSortChildren);
				}

				doc.Save(tempFile.FilePath);
				// File.Delete does nothing when outputFile is absent, so the move below never
				// finds a file in its way.
				File.Delete(outputFile);
				File.Move(tempFile.FilePath, outputFile);
			}
		}

		/// <summary>
		/// Recursively sort the child nodes of a node
		/// </summary>
		/// <param name="parent"></param>
		private static XmlElement _SortChildren(XmlElement parent, bool skipSortChildren)
		{
			// bail out if element is null or there are no children to process
			if(parent == null || parent.ChildNodes.Count == 0) return parent;

			// remove the first node, process it, sort it back into the parent, repeat until all children have been sorted

			XmlElement n = parent.CloneNode(false) as XmlElement;
			// A shallow clone takes the original's place; children are moved into it one by one in
			// order, then the original is dropped.
			parent.ParentNode.InsertBefore(n, parent);

			while(parent.ChildNodes.Count > 0)
			{
				// remove the child node and make sure it has a name attribute(non-existent is same as empty)
				XmlElement el = parent.ChildNodes.Item(0) as XmlElement;
				// A child without a name gets an empty one, so the name comparison below never
				// reads a null attribute; this assumes every child is an element.
				_EnsureAttrib(el, "name", string.Empty);
				// The recursive call returns the replacement clone, which is what gets moved; the
				// emptied original removes itself from parent.
				if(!skipSortChildren) el = _SortChildren(el, skipSortChildren);
				parent.RemoveChild(el);

				bool inserted = false;
				foreach(XmlNode p in n.ChildNodes)
				{
					// Orders by element name, then by name attribute, both ordinal-culture
					// CompareTo; equal keys keep arrival order since insertion only happens before
					// a strictly greater node.
					if(p.Name.CompareTo(el.Name) > 0 || (p.Name.CompareTo(el.Name) == 0 && p.Attributes["name"].Value.CompareTo(el.Attributes["name"].Value) > 0))
					{
						n.InsertBefore(el, p);
						inserted = true;
						break;
					}
				}
				if(!inserted) n.AppendChild(el);
			}

			parent.ParentNode.RemoveChild(parent);

			return n;
		}

		/// <summary>
		/// Sort the attributes of a list of nodes alphabetically, and also strip timestamps and remove default values
		/// </summary>
		/// <param name="nodes"></param>
		private static void _SortAttributes(XmlNodeList nodes)
		{
			for(int n = 0; n < nodes.Count; n ++)
			{
				XmlElement el = nodes.Item(n) as XmlElement;

				// wipe out created and modified - they're transient, and we don't want to set the new folder on fire just because one layer was inserted or something
				el.Attributes.RemoveNamedItem("created");
				el.Attributes.RemoveNamedItem("modified");

				// ensure that certain default attributes exist
				_EnsureAttrib(el, "readonly", "false");
				_EnsureAttrib(el, "hide", "false");
				_EnsureAttrib(el, "nosync", "false");
				_EnsureAttrib(el, "upgradeable", "true");

				XmlAttribute[] attrs = new XmlAttribute[el.Attributes.Count];
				el.Attributes.CopyTo(attrs, 0);
				// All attributes are detached and re-added by insertion sort, giving name order
				// regardless of source order.
				el.Attributes.RemoveAll();

				foreach(XmlAttribute attr in attrs)
				{
					bool inserted = false;
					for(int a = 0; a < el.Attributes.Count; a ++)
					{
						if(el.Attributes[a].Name.CompareTo(attr.Name) > 0)
						{
							el.Attributes.InsertBefore(attr, el.Attributes[a]);
							inserted = true;
							break;
						}
					}
					if(!inserted) el.Attributes.Append(attr);
				}
			}
		}

		private static void _EnsureAttrib(XmlElement e, string name, string defaultValue)
		{
			XmlAttribute attr;
			if((attr = e.Attributes[name]) == null)
			{
				attr = e.OwnerDocument.CreateAttribute(name);
				attr.Value = defaultValue;
				e.Attributes.Append(attr);
			}
		}
	}
}
