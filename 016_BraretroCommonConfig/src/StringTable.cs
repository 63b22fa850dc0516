/*
 * Keeps named strings in per-instance dictionaries, with two shared tables, Main and Vm, reachable
 * statically. LoadStringTable fills a table from the child elements of the current XML element.
 * The static Get and Has consult only Main, while GetString, HasString and Set act on the instance
 * they are called on.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using Braretro.Common.Utility;

using Exception = System.Exception;



namespace Braretro.Common.Config
{
    public class StringTable
    {
        private Dictionary<string, string> _dictionary = new Dictionary<string, string>();

        private static StringTable _main = new StringTable();
        private static StringTable _vm = new StringTable();

        public static StringTable Main
        {
            get { return _main; }
        }

        public static StringTable Vm
        {
            get { return _vm; }
        }

        /// <summary>
        /// A missing id yields readable error text instead of an exception, e.g. "ERROR:
        /// &lt;Title&gt; is missing from string table" for the id Title.
        /// </summary>
        public static String Get(string stringId)
        {
            string value;
            StringTable table = Main;
            if (table._dictionary.TryGetValue(stringId, out value))
            {
                return value;
            }

            return String.Format("ERROR: <{0}> is missing from string table", stringId);
        }

        public String GetString(string stringId)
        {
            // Unlike the static Get, a missing id here throws KeyNotFoundException.
            return _dictionary[stringId];
        }

        public static bool Has(string stringId)
        {
            StringTable table = Main;
            return table._dictionary.ContainsKey(stringId);
        }

        public bool HasString(string stringId)
        {
            return _dictionary.ContainsKey(stringId);
        }

        public void Set(string stringId, String value)
        {
            // Indexer assignment adds a new id or overwrites an existing one, whereas loading uses
            // Add and rejects duplicates.
            _dictionary[stringId] = value;
        }

        public void LoadStringTable(XmlTextReader reader)
        {
            bool advance = true;
            while (!advance || reader.Read())
            {
                advance = true;
                // The end tag of the enclosing element stops loading, so only its direct child
                // elements are read.
                if (reader.NodeType == XmlNodeType.EndElement)
                {
                    return;
                }
                else if (reader.NodeType == XmlNodeType.Element)
                {
                    string name = reader.Name;
                    string value = reader.ReadElementContentAsString().Trim();
                    // The reader now sits on the node after this element; examine it before reading on.
                    advance = false;
                    // A name already present, from Set or an earlier load, makes Add throw
                    // ArgumentException.
                    _dictionary.Add(name, value);
                }
            }
        }

        public List<KeyValuePair<string, string>> GetAllStrings()
        {
            // Returns a new list, so later changes to the table do not alter what the caller
            // holds.
            List<KeyValuePair<string, string>> stringList = new List<KeyValuePair<string, string>>();
            foreach (KeyValuePair<string, string> pair in _dictionary)
            {
                stringList.Add(new KeyValuePair<string, string>(pair.Key, pair.Value));
            }
            return stringList;
        }
    }
}
