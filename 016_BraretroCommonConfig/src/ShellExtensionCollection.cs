using System;
using System.Collections.Generic;
using System.Xml;

namespace Braretro.Common.Config
{
/// <summary>
/// Shell extensions saved inside a ShellExtensions element.
/// </summary>
public class ShellExtensionCollection : ConfigList<ShellExtension>
    {
        #region XML serialization consts
    public const string XmlName = "ShellExtensions";
        #endregion

        #region Constructors

        public ShellExtensionCollection(Configuration config) : base(config)
        {
        }

        #endregion

        #region Copy

        public ShellExtensionCollection CreateCopy(Configuration config)
        {
            ShellExtensionCollection copy = new ShellExtensionCollection(config);
            foreach (ShellExtension menu in this)
            {
                // Each item is copied for the target configuration, so the two collections share
                // no items.
                copy.Add(menu.CreateCopy(config));
            }
            return copy;
        }

        #endregion

        #region Load/Save to XML

        /// <summary>
        /// Saves off this object to the writer passed in as a <ShellExtensions> node.  It is assumed the caller
        /// has already properly positioned the writer in the document.
        /// </summary>
        public void Save(XmlTextWriter writer)
        {
            // Save writes its own wrapper element. Load, by contrast, expects the reader to be on
            // that element already.
            writer.WriteStartElement(ShellExtensionCollection.XmlName);

            foreach (ShellExtension item in this)
            {
                item.Save(writer);
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Loads this object in from XML.  The function expects the caller to call .Read, and then
        /// pass the reader to us (so the reader is already advance to the right place in the document).
        /// </summary>
        public void Load(XmlTextReader reader)
        {
            if (!reader.IsEmptyElement)
            {
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        // Every child element is loaded as a ShellExtension whatever its name.
                        // Items must be self-closing, because an item's end tag would end this
                        // loop early.
                        ShellExtension item = new ShellExtension(Config);
                        item.Load(reader);
                        Add(item);
                    }
                    else if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        break;
                    }
                }
            }
        }

        #endregion
        /// <summary>
        /// Sorts the shell extensions in the list.
        /// </summary>
        internal void Sort()
        {
            // Ordering follows ShellExtension.CompareTo.
            BaseList.Sort(new SortComparer());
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
