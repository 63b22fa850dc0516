/*
 * Keeps the ShellExtension entries of a layer and moves them to and from XML under a
 * "ShellExtensions" element, letting each item save and load itself.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace PelvaZa.Config
{
    public class ShellExtensionCollection : ConfigList<ShellExtension>
    {
        public const string XmlName = "ShellExtensions";

        public ShellExtensionCollection(Layer layer) : base(layer) { }

        public ShellExtensionCollection CreateCopy(Layer layer)
        {
            var copy = new ShellExtensionCollection(layer);
            foreach (ShellExtension item in this)
            {
                copy.Add(item.CreateCopy(layer));
            }
            return copy;
        }

        public void Save(XmlTextWriter writer)
        {
            writer.WriteStartElement(ShellExtensionCollection.XmlName);
            foreach (ShellExtension item in this)
            {
                item.Save(writer);
            }
            writer.WriteEndElement();
        }
        /// <summary>
        /// Items that are read are appended to whatever the list already holds. Every child element
        /// becomes a ShellExtension whatever its name, and the loop ends at the first end tag it
        /// reads, so each item's Load has to consume its own element through its end tag.
        /// </summary>
        public void Load(XmlTextReader reader)
        {
            if (!reader.IsEmptyElement)
            {
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        var item = new ShellExtension(this.Layer);
                        item.Load(reader);
                        this.Add(item);
                    }
                    else if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Takes the order from ShellExtension.CompareTo; List.Sort is not stable, so items that
        /// compare equal may change places.
        /// </summary>
        internal void Sort()
        {
            this.BaseList.Sort(new SortComparer());
        }

        private class SortComparer : IComparer<ShellExtension>
        {
            public int Compare(ShellExtension x, ShellExtension y)
            {
                return x.CompareTo(y);
            }
        }
    }
}
