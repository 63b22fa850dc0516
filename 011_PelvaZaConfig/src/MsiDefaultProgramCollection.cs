/*
 * Holds the configuration's default programs as a ConfigList. It writes them inside a
 * "DefaultPrograms" element, deep-copies them for another Configuration, and sorts them by name.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace PelvaZa.Config
{
	public class MsiDefaultProgramCollection : ConfigList<MsiDefaultProgram>
	{
		public const string XmlName = "DefaultPrograms";

		public MsiDefaultProgramCollection(Configuration config) : base(config)
		{
		}

		public MsiDefaultProgramCollection CreateCopy(Configuration config)
		{
			MsiDefaultProgramCollection copy = new MsiDefaultProgramCollection(config);
			foreach (MsiDefaultProgram defaultProgram in this)
			{
				copy.Add(defaultProgram.CreateCopy(config));
			}
			return copy;
		}

		public void Save(XmlTextWriter writer)
		{
			writer.WriteStartElement(XmlName);
			foreach (MsiDefaultProgram defaultProgram in this)
			{
				defaultProgram.Save(writer);
			}
			writer.WriteEndElement();
		}

		public void Load(XmlTextReader reader)
		{
			if (!reader.IsEmptyElement)
			{
				while (reader.Read())
				{
					if (reader.NodeType == XmlNodeType.Element)
					{
						// Every child element is read as a DefaultProgram, whatever its name. When
						// the program element has content, its Load stops on the program's own end
						// tag, so the next EndElement seen here closes the collection.
						MsiDefaultProgram defaultProgram = new MsiDefaultProgram(this.Config);
						defaultProgram.Load(reader);
						Add(defaultProgram);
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

		class SortComparer : IComparer<MsiDefaultProgram>
		{
			public int Compare(MsiDefaultProgram x, MsiDefaultProgram y)
			{
				// Orders by Name, ordinal and case-insensitive; a null name sorts before any
				// string.
				return StringComparer.OrdinalIgnoreCase.Compare(x.Name, y.Name);
			}
		}
	}
}
