namespace PelvaZa.Config.Extensions
{
	using System;
	using System.Diagnostics;
	using System.Xml;

	public static class ReaderExtension
	{
		/// <summary>
		/// An empty attribute is treated the same as a missing one and yields defaultValue.
		/// </summary>
		public static string ReadStringAttribute(this XmlTextReader reader, string attribute, string defaultValue)
		{
			string attr = reader.GetAttribute(attribute);
			if (String.IsNullOrEmpty(attr))
			{
				return defaultValue;
			}

			return attr;
		}
		public static bool ReadBoolAttribute(this XmlTextReader reader, string attribute, bool defaultValue)
		{
			string attr = reader.GetAttribute(attribute);
			if (String.IsNullOrEmpty(attr))
			{
				return defaultValue;
			}

			// XmlConvert accepts only "true", "false", "1" or "0". Anything else throws
			// FormatException.
			return XmlConvert.ToBoolean(attr);
		}
		public static ushort ReadUInt16Attribute(this XmlTextReader reader, string attribute, ushort defaultValue)
		{
			string attr = reader.GetAttribute(attribute);
			if (String.IsNullOrEmpty(attr))
			{
				return defaultValue;
			}

			return XmlConvert.ToUInt16(attr);
		}
		public static T ReadEnumAttribute<T>(this XmlTextReader reader, string attribute, T defaultValue)
		{
			string attr = reader.GetAttribute(attribute);
			if (String.IsNullOrEmpty(attr))
			{
				return defaultValue;
			}

			// Enum.Parse is case-sensitive and also accepts numeric text. An unknown name throws
			// ArgumentException.
			return (T)Enum.Parse(typeof(T), attr);
		}

		public static void SkipUnknownElement(this XmlReader reader, string where)
		{
			Trace.WriteLine(String.Format("Skipping unknown element {0} in {1}", reader.Name, where));
			// Reading the subtree to its end leaves the reader on the element's end tag, so the
			// caller's loop continues after it.
			using (XmlReader subtree = reader.ReadSubtree())
			{
				while (subtree.Read()) ;
			}
		}
	}
}
