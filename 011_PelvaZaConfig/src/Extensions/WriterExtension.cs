namespace PelvaZa.Config.Extensions
{
	using System.Xml;

	public static class WriterExtension
	{
		public static void WriteAttribute(this XmlTextWriter writer, string attribute, bool value)
		{
			// XmlConvert writes lowercase "true" or "false", which ReadBoolAttribute parses back.
			writer.WriteAttributeString(attribute, XmlConvert.ToString(value));
		}

		public static void WriteAttribute<T>(this XmlTextWriter writer, string attribute, T value)
		{
			// A null value writes no attribute at all.
			if (value != null)
			{
				writer.WriteAttributeString(attribute, value.ToString());
			}
		}
	}
}
