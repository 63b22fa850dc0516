/*
 * Holds a layer's Extension entries inside an Extensions XML element, and supports copying them to
 * another layer and sorting them by name. Load builds an Extension from every child element it
 * meets, whatever its tag, and stops at the first EndElement.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using PelvaZa.Config.Extensions;

namespace PelvaZa.Config
{
    public class ExtensionCollection : ConfigList<Extension>
    {
        public const string XmlName = "Extensions";

        public ExtensionCollection(Layer layer) : base(layer)
        {
        }

        /// <summary>
        /// Each entry is copied against the given layer, so neither the new list nor any entry in
        /// it keeps the source layer.
        /// </summary>
        public ExtensionCollection  CreateCopy(Layer layer)
        {
            ExtensionCollection newList = new ExtensionCollection(layer);
            foreach (var extension in this)
            {
                newList.Add(extension.CreateCopy(layer));
            }
            return newList;
        }

        public void Save(XmlTextWriter writer)
        {
            writer.WriteStartElement(XmlName);

            foreach(var extension in this)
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
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        Extension extension = new Extension(Layer);
                        extension.Load(reader);
                        Add(extension);
                    }
                    else if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        break;
                    }
                }
            }
        }

        internal void Sort()
        {
            // Sorts BaseList in place by name, using ordinal case-insensitive comparison. ProgId
            // and MIME type play no part in the order.
            BaseList.Sort(new SortComparer());
        }

        private class SortComparer : IComparer<Extension>
        {
            public int Compare(Extension x, Extension y)
            {
                return StringComparer.OrdinalIgnoreCase.Compare(x.Name, y.Name);
            }
        }
    }
}
