/*
 * Keeps strings keyed by id in per-instance dictionaries, with two shared instances, Main and Vm.
 * The static Get and Has helpers consult only Main. Tables are filled by Set or from the child
 * elements of an XML block.
 */
namespace PelvaZa.Config
{
	using System;
	using System.Xml;
	using System.Collections.Generic;

	public class StringTable
	{
		public static StringTable Main
		{
			get { return _main; }
		}

		public static StringTable Vm
		{
			get { return _vm; }
		}

		static StringTable  _main = new StringTable();
		static StringTable  _vm = new StringTable();

		Dictionary<string, string> _dictionary = new Dictionary<string, string>();

		public static string Get (string stringId)
		{
			string value;
			
			// A missing id yields a visible error text instead of throwing, unlike GetString,
			// whose dictionary indexer throws KeyNotFoundException.
			if ( _main._dictionary.TryGetValue (stringId, out value) )
				return value;

			return String.Format("ERROR: <{0}> is missing from string table", stringId);
		}

		public string GetString (string stringId)
		{
			return _dictionary [stringId];
		}

		public static bool Has (string stringId)
		{
			return _main._dictionary.ContainsKey (stringId);
		}

		public bool HasString (string stringId)
		{
			return _dictionary.ContainsKey (stringId);
		}

		public void Set (string stringId, string value)
		{
			_dictionary [stringId] = value;
		}

		/// <summary>
		/// Expects the reader inside the table element; each child's name becomes the key and its
		/// trimmed text the value. A repeated name makes Dictionary.Add throw, and the first end
		/// tag stops the loop.
		/// </summary>
		public void LoadStringTable (XmlTextReader reader)
		{
			// Skipping Read after ReadElementContentAsString keeps an immediately following
			// sibling from being passed over.
			bool advanced = false;
			while (advanced || reader.Read ()) {
				advanced = false;
				if (reader.NodeType == XmlNodeType.EndElement)
					// reached </string-table>
					break;

				if (reader.NodeType == XmlNodeType.Element) {
					string key = reader.Name;
					string value = reader.ReadElementContentAsString ().Trim ();

					_dictionary.Add (key, value);
					// the reader already sits on the node after this element
					advanced = true;
				}
			}
		}

		/// <summary>
		/// Returns a new list, so later Set calls don't change it.
		/// </summary>
		public List< KeyValuePair<string, string> > GetAllStrings ()
		{
			List< KeyValuePair<string, string> > list = new List< KeyValuePair<string, string> > ();
			foreach ( KeyValuePair<string, string> pair in _dictionary ) {
				list.Add (new KeyValuePair<string, string>(pair.Key, pair.Value));
			}

			return list;
		}
	}
}
