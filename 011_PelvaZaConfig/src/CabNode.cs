using System.Xml;

namespace PelvaZa.Config
{
    /// <summary>
    /// A Node representing a Cab file and the local path to the contents
    /// </summary>
    public class CabNode
    {
        /// <summary>
        /// The Cab file's ID
        /// </summary>
        public string CabID;
        /// <summary>
        /// A path to the cab's unpacked contents on the Configuration host
        /// </summary>
        public string CabPath;

        /// <summary>
        /// Writes the CabNode object to the XML writer
        /// </summary>
        /// <param name="writer">The XML writer to provide output to</param>
        public void WriteNode(XmlTextWriter writer)
        {
            writer.WriteStartElement("Cab");
            writer.WriteAttributeString("id", CabID);
            writer.WriteAttributeString("path", CabPath);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Creates a CabNode from an Xml reader
        /// </summary>
        /// <param name="reader">The Xml stream to read from</param>
        /// <returns>A new CabNode read from the Xml, or null if the Xml is invalid</returns>
        public static CabNode ReadNode(XmlTextReader reader)
        {
            // Returns null if the reader is not on a Cab element; callers must check for null.
            if (reader.Name != "Cab") // sanity check
                return null;

            CabNode node = new CabNode();

            // Missing attributes give null fields, and WriteNode writes them back as empty
            // attribute values.
            node.CabID = reader.GetAttribute("id");
            node.CabPath = reader.GetAttribute("path");

            return node;
        }
    }
}
