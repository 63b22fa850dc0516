/*
 * Keeps one IPublish instance per publisher type registered through AddPublisherType, keyed by its
 * XML-encoded name, and loads or saves all of them under a Publishers section. Types must be
 * registered before a PublisherConfig is built, since the constructor creates and initializes each
 * registered type through its parameterless constructor. Changed is true when any publisher
 * reports a change.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Xml;

namespace PelvaZa.Config
{
    public class PublisherConfig : IConfigHandler
    {
        static public void AddPublisherType(System.Type iPublisherType)
        {
            _listPublisherTypes.Add(iPublisherType);
        }

        #region Member Variables

        /// <summary>
        /// Keys are XmlConvert.EncodeName of each publisher's name, so they are valid element names
        /// and match the tags Save writes; a space, for example, becomes _x0020_.
        /// </summary>
        private Dictionary<string, IPublish> _tblPublishers = new Dictionary<string, IPublish>();

        #endregion

        #region Constructor

        public PublisherConfig()
        {
            foreach (System.Type iPublisherType in _listPublisherTypes)
            {
                ConstructorInfo cInfo = iPublisherType.GetConstructor(new System.Type[0]);
                object oInvoke = cInfo.Invoke(new object[0]);

                IPublish iPublisher = oInvoke as IPublish;
                iPublisher.Initialize();
                // Dictionary.Add throws if two publishers encode to the same name.
                _tblPublishers.Add(XmlConvert.EncodeName(iPublisher.PublishToName), iPublisher);
            }
        }

        #endregion

        public IPublish GetPublisher(string sName)
        {
            // The name is encoded the same way before lookup, and an unknown name throws
            // KeyNotFoundException.
            return _tblPublishers[XmlConvert.EncodeName(sName)];
        }

        #region IXmlConfigHandler Members

        public string Name
        {
            get { return "Publishers"; }
        }

        public bool Changed
        {
            get
            {
                bool Changed = false;
                foreach (IPublish publisher in _tblPublishers.Values)
                {
                    Changed |= publisher.Changed;
                }

                return Changed;
            }
        }

        private static List<System.Type> _listPublisherTypes = new List<System.Type>();

        #endregion

        #region IXmlConfig member functions

        public void Load(XmlTextReader reader)
        {
            // Every publisher is reset first, so a publisher with no element in the XML keeps its
            // reset state.
            foreach (IPublish publisher in _tblPublishers.Values)
            {
                publisher.Reset();
            }

            // Loop through children of Publishers tag
            if (!reader.IsEmptyElement)
            {
                int depth = reader.Depth;
                while (reader.Read())
                {
                    // The name test does not check the node type, so any node named like a
                    // publisher key is passed to that publisher's Load.
                    if (_tblPublishers.ContainsKey(reader.Name))
                    {
                        IPublish publisher = _tblPublishers[reader.Name];
                        if (publisher != null)
                        {
                            publisher.Load(reader);
                        }
                    }
                    // Reading stops at the end tag that sits at the Publishers element's own
                    // depth.
                    if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth)
                        break;
                }
            }
        }

        public void Save(XmlTextWriter writer)
        {
            foreach (string sName in _tblPublishers.Keys)
            {
                writer.WriteStartElement(sName);

                _tblPublishers[sName].Save(writer);

                writer.WriteEndElement( );
            }
        }

        public void ResetChanged( )
        {
            foreach ( IPublish publisher in _tblPublishers.Values )
            {
                publisher.ResetChanged( );
            }
        }

        #endregion
    }
}
