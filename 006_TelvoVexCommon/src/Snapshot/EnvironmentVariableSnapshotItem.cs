/*
 * Represents one environment variable in a snapshot tree. It stores the variable's value and
 * compares it with another item's value without regard to case. It writes itself to XML as a
 * Variable element and is rebuilt from that element, with its parent found by path in the item
 * collection.
 */
using System;

using Microsoft.Win32;
using System.Xml;

namespace TelvoVex.Common.Snapshot {
    /// <summary>
    /// The name and parent are kept by the SnapshotItem base; this class adds only the value text.
    /// </summary>
    class EnvironmentVariableSnapshotItem : SnapshotItem {
        /// <summary>
        /// The value of the Environment variable
        /// </summary>
        string _sValue;
        public string Value{
            get{
                return _sValue;
            }
            set{
                _sValue = value;
            }
        }

        public EnvironmentVariableSnapshotItem(SnapshotItem itemParent, string sName, string sValue) : base(itemParent, sName){
            _sValue	= sValue;
        }

        public override bool ContentsEqual(SnapshotItem item) {
            EnvironmentVariableSnapshotItem itemOther = item as EnvironmentVariableSnapshotItem;
            // The comparison ignores case, so the values "C:\Tools" and "c:\tools" count as
            // unchanged.
            return (String.Compare(this._sValue, itemOther._sValue, true) == 0);
        }

        /// <summary>
        /// Writes the full tree path rather than the bare name, so ReadFromXml can split it back
        /// into a parent path and a name.
        /// </summary>
        public void SaveToXml(XmlTextWriter writer) {
            writer.WriteStartElement("Variable");
                writer.WriteAttributeString("Path", this.FullPath);
                writer.WriteAttributeString("Value", this.Value);
            writer.WriteEndElement();
        }

        public static void ReadFromXml(SnapshotItemCollection items, XmlTextReader reader) {
            String sElement = reader.Name;
            String sPath = reader.GetAttribute("Path");
            // Splits at the last backslash: a Path of "Env\User\TEMP" gives the name "TEMP" and
            // the parent path "Env\User".
            Int32 ixfSlash = sPath.LastIndexOf('\\');
            String sName = sPath.Substring(ixfSlash + 1);
            String sParentPath = sPath.Substring(0, ixfSlash);
            // The parent must be resolved before the item is built, because the constructor links
            // the new item to it.
            SnapshotItem itemParent = items.GetItem(sParentPath, false);
            String sValue = reader.GetAttribute("Value");
            EnvironmentVariableSnapshotItem envVar = new EnvironmentVariableSnapshotItem(itemParent, sName, sValue);
            items.Add(envVar);
        }


    }

}
