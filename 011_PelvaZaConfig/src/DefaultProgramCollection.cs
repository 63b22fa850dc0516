/*
 * Keeps the list of default programs for a Layer, writes them inside a DefaultPrograms element,
 * and clones them for another layer. Load treats every child element as a DefaultProgram, whatever
 * its name. Sort orders the entries by name.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using PelvaZa.Config.Extensions;

namespace PelvaZa.Config
{
    public class DefaultProgramCollection : ConfigList<DefaultProgram>
    {
        public const string XmlName = "DefaultPrograms";

        public DefaultProgramCollection(Layer layer) : base(layer)
        {
        }

        /// <summary>
        /// Each program is copied with the same target layer as the new list, so no copied program
        /// keeps a reference to the source layer.
        /// </summary>
        public DefaultProgramCollection CreateCopy(Layer layer)
        {
            DefaultProgramCollection newList = new DefaultProgramCollection(layer);
            foreach (var program in this)
            {
                newList.Add(program.CreateCopy(layer));
            }
            return newList;
        }

        public void Save(XmlTextWriter writer)
        {
            writer.WriteStartElement(XmlName);

            foreach (var program in this)
            {
                program.Save(writer);
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Expects the reader on the DefaultPrograms start element. Each program's Load consumes
        /// its own closing tag, so the first EndElement seen here is the collection's own, and the
        /// method returns there.
        /// </summary>
        public void Load(XmlTextReader reader)
        {
            if (!reader.IsEmptyElement)
            {
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        DefaultProgram program = new DefaultProgram(Layer);
                        program.Load(reader);
                        Add(program);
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
            BaseList.Sort(new SortComparer());
        }

        private class SortComparer : IComparer<DefaultProgram>
        {
            public int Compare(DefaultProgram x, DefaultProgram y)
            {
                // Compares names by character code after case folding. "alpha" sorts before
                // "Beta", and "Ab" ties with "aB".
                return StringComparer.OrdinalIgnoreCase.Compare(x.Name, y.Name);
            }
        }
    }
}
