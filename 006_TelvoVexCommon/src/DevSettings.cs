using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;

namespace TelvoVex.Common
{
	/// <summary>
	/// Developer overrides read from DevSettings.xml beside the program (one element per setting,
	/// under any root element). Without the file every setting is unset (null).
	/// </summary>
	public static class DevSettings
	{
		public const string FileName = "DevSettings.xml";

		private static readonly Dictionary<string, string> s_values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		public static void LoadDevSettings()
		{
			var dir = Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? typeof(DevSettings).Assembly).Location);
			LoadDevSettings(Path.Combine(dir, FileName));
		}

		public static void LoadDevSettings(string path)
		{
			s_values.Clear();
			if (!File.Exists(path))
			{
				return;
			}
			var doc = new XmlDocument { XmlResolver = null };
			doc.Load(path);
			foreach (XmlNode node in doc.DocumentElement.ChildNodes)
			{
				if (node.NodeType == XmlNodeType.Element)
				{
					s_values[node.Name] = node.InnerText.Trim();
				}
			}
		}

		public static string Get(string name)
		{
			string value;
			return s_values.TryGetValue(name, out value) ? value : null;
		}
	}
}
