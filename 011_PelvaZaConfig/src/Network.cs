using System.Xml;
using PelvaZa.Config.Extensions;

namespace PelvaZa.Config
{
    /// <summary>
    /// Contains all configuration associated with Networking.
    /// </summary>
    public class Network : IConfigHandler
    {
        /// <summary>
        /// Name of the Network Xml element.
        /// </summary>
        public const string XmlName = "Network";

        #region Data Members

        private NetworkProxy _networkProxy;
        private bool _fChanged;

        #endregion

        #region Construction
        /// <summary>
        /// Creates a new instance of Network configuration settings.
        /// </summary>
        public Network()
        {
            _networkProxy = new NetworkProxy();

            _fChanged = false;
        }
        #endregion

        #region Properties

        #region Public
        /// <summary>
        /// Gets the configuration settings associated with a network proxy (such as for HTTP traffic).
        /// </summary>
        public NetworkProxy NetworkProxy
        {
            get { return _networkProxy; }
        }
        #endregion Public

        #endregion Properties


        #region IConfigHandler Members
        /// <summary>
        /// The name of this handler
        /// </summary>
        public string Name
        {
            get { return Network.XmlName; }
        }

        /// <summary>
        /// States whether the configuration has been changed.
        /// </summary>
        public bool Changed
        {
            // A change to the nested proxy counts as a change to Network, so callers need only
            // check this object.
            get { return (_fChanged || _networkProxy.Changed); }
        }
        
        /// <summary>
        /// Method to mark a configuration setting as changed.
        /// </summary>
        public void MarkChanged()
        {
            _fChanged = true;
        }

        /// <summary>
        /// Saves the configuration settings to an XmlTextWriter.
        /// </summary>
        public void Save(XmlTextWriter writer)
        {
            // note, the Network element heading is maintained by the Config class
            _networkProxy.Save(writer);
        }

        /// <summary>
        /// Loads the configuration settings from an XmlTextReader.
        /// </summary>
        public void Load(XmlTextReader reader)
        {
            // note, the Network element heading is maintained by the Config class

            while (reader.Read())
            {
                // The loop stops at the first end element it meets, which is taken to be the
                // closing Network tag; child elements are consumed by their handlers or skipped so
                // their end tags never reach this point.
                if (reader.NodeType == XmlNodeType.Element)
                {
                    if (reader.Name == NetworkProxy.XmlName)
                    {
                        _networkProxy.Load(reader);
                    }
                    else if (reader.Name == "Servers")
                    {
                        // "Servers" is recognised by name but handled the same way as any unknown
                        // element.
                        reader.SkipUnknownElement(XmlName);
                    }
                    else 
                    {
                        reader.SkipUnknownElement(XmlName);
                    }
               }
                else if (reader.NodeType == XmlNodeType.EndElement)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Marks the configuration settings as unchanged.  (saved in config xml)
        /// </summary>
        public void ResetChanged()
        {
            _fChanged = false;
            // Clears the nested proxy flag as well, since Changed combines both.
            _networkProxy.ResetChanged();
        }
        #endregion
    }
}
