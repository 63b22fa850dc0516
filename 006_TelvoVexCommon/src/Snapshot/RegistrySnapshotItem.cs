using System;
using System.Collections;
using System.Linq;
using System.Xml;

namespace TelvoVex.Common.Snapshot {
    /// <summary>
    /// A captured registry key (a container) or value. Value names may hold backslashes, so they
    /// are escaped to keep the item's full path splittable at its last backslash.
    /// </summary>
    class RegistrySnapshotItem : SnapshotItem {
        /// <summary>The value's data in text form (see _Text); null for keys.</summary>
        private readonly String _data;

        public RegistrySnapshotItem(String sName, SnapshotItem parent) : base(parent, sName) {
            IsContainer = true;
        }

        public RegistrySnapshotItem(String sName, object value, Boolean fIsContainer, SnapshotItem parent) : base(parent, sName) {
            IsContainer = fIsContainer;
            _data = _Text(value);
        }

        private RegistrySnapshotItem(String sName, String data, SnapshotItem parent) : base(parent, sName) {
            _data = data;
        }

        public static String EscapeValueName(String name) {
            return name.Replace("%", "%25").Replace(@"\", "%5C");
        }

        public static String UnescapeValueName(String name) {
            return name.Replace("%5C", @"\").Replace("%25", "%");
        }

        /// <summary>Keys always match; values match when their data is the same.</summary>
        public override Boolean ContentsEqual(SnapshotItem item) {
            return IsContainer || _data == ((RegistrySnapshotItem)item)._data;
        }

        /// <summary>The data as text: its type, then each part (binary as Base64, lists element by element).</summary>
        private static String _Text(object value) {
            if (value == null) return "";
            if (value is byte[] bytes) return "b:" + Convert.ToBase64String(bytes);
            if (value is String s) return "s:" + s;
            if (value is IEnumerable list) return "m:" + String.Join("\0", list.Cast<object>());
            return value.GetType().Name + ":" + value;
        }

        public void SaveToXml(XmlTextWriter writer) {
            writer.WriteStartElement(IsContainer ? "Key" : "Value");
            writer.WriteAttributeString("Path", FullPath);
            if (!IsContainer) writer.WriteAttributeString("Data", _data);
            writer.WriteEndElement();
        }

        /// <summary>A "Key" element becomes a key; any other is a value with its saved data.</summary>
        public static void ReadFromXml(SnapshotItemCollection items, XmlTextReader reader) {
            bool isKey = String.Compare(reader.Name, "Key", true) == 0;
            String sPath = reader.GetAttribute("Path");
            Int32 ixfSlash = sPath.LastIndexOf('\\');
            SnapshotItem itemParent = items.GetItem(sPath.Substring(0, ixfSlash), true);
            String sName = sPath.Substring(ixfSlash + 1);
            items.Add(isKey ? new RegistrySnapshotItem(sName, itemParent) : new RegistrySnapshotItem(sName, reader.GetAttribute("Data"), itemParent));
        }
    }
}
