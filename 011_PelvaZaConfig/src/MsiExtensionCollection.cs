/*
 * Keeps extension entries as a ConfigList. It reads and writes them as children of an "Extensions"
 * element, deep-copies them for another Configuration, and sorts them by name.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace PelvaZa.Config
{
	public class MsiExtensionCollection : ConfigList<MsiExtension>
	{
		public const string XmlName				= "Extensions";

		public MsiExtensionCollection(Configuration config)	: base(config)
		{
		}

		public MsiExtensionCollection CreateCopy(Configuration config)
		{
			MsiExtensionCollection copy = new MsiExtensionCollection(config);
			foreach (MsiExtension extension in this)
			{
				copy.Add(extension.CreateCopy(config));
			}
			return copy;
		}

		public void Save(XmlTextWriter writer)
		{
			writer.WriteStartElement(XmlName);
			foreach (MsiExtension extension in this)
			{
				extension.Save(writer);
			}
			writer.WriteEndElement();
		}

		public void Load(XmlTextReader reader)
		{
			if (!reader.IsEmptyElement)
			{
				while (reader.Read())
				{
					// Each child element becomes an MsiExtension, whatever its name.
					// MsiExtension.Load reads only attributes, and Save writes those children as
					// empty elements, so the first end tag met here closes the Extensions element.
					if (reader.NodeType == XmlNodeType.Element)
					{
						MsiExtension extension = new MsiExtension(this.Config);
						extension.Load(reader);
						Add(extension);
					}
					else
					{
						if (reader.NodeType == XmlNodeType.EndElement)
						{
							return;
						}
					}
				}
			}
		}

		internal void Sort()
		{
			BaseList.Sort(new SortComparer());
		}

		class SortComparer : IComparer<MsiExtension>
		{
			public int Compare(MsiExtension x, MsiExtension y)
			{
				return StringComparer.OrdinalIgnoreCase.Compare(x.Name, y.Name);
			}
		}
	}
}
