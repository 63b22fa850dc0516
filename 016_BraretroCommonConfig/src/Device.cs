/*
 * Holds machine identity settings (machine name, machine SID, product UUID and network adapter
 * addresses) and writes and reads them as XML child elements of a node the caller opens. Device
 * owns one ComputerSystemProduct and one NetworkAdapters collection, and both get a back reference
 * so their edits call Device.MarkChanged. Each setter flags a change only when the new value
 * differs, and Changed stays set until ResetChanged is called. Load walks sibling elements until
 * it meets an end tag and routes each element to the matching setter or child loader.
 */
using System;
using System.Xml;

namespace Braretro.Common.Config
{
  public class Device : IConfigHandler
    {
        string _machineName = string.Empty;
        string _machineSid = string.Empty;
        
        public string MachineName
        {
            get {return _machineName;}
            set
            {
                // Comparing first means that assigning the same value, such as reloading identical
                // XML, does not set Changed.
                if (_machineName != value)
                {
                    _machineName = value;
                    MarkChanged();
                }
            }
        }

        public string MachineSid
        {
            get { return _machineSid; }
            set
            {
                if (_machineSid != value)
                {
                    _machineSid = value;
                    MarkChanged();
                }
            }
        }

        public ComputerSystemProduct ComputerSystemProduct { get; private set; }
        public NetworkAdapters NetworkAdapters { get; private set; }

        /// <summary>
        /// Both children keep this instance as their parent, so a change made through either of
        /// them marks this Device changed.
        /// </summary>
        public Device()
        {
            ComputerSystemProduct = new ComputerSystemProduct(this);
            NetworkAdapters = new NetworkAdapters(this);
        }

        #region IConfigHandler Members

        public string Name
        {
            get { return "Device"; }
        }

        public bool Changed { get; private set; }

        public void MarkChanged()
        {
            Changed = true;
        }

        public void ResetChanged()
        {
            Changed = false;
        }

        /// <summary>
        /// Writes only child elements, so the caller must open the enclosing element before this
        /// call and close it afterwards. Adapters are written before ComputerSystemProduct, but
        /// Load accepts the two in either order.
        /// </summary>
        public void Save(XmlTextWriter writer)
        {
            writer.WriteStartElement("MachineName");
            writer.WriteValue(MachineName);
            writer.WriteEndElement();

            writer.WriteStartElement("MachineSid");
            writer.WriteValue(MachineSid);
            writer.WriteEndElement();

            writer.WriteStartElement("NetworkAdapters");
            NetworkAdapters.Save(writer);
            writer.WriteEndElement();

            writer.WriteStartElement("ComputerSystemProduct");
            ComputerSystemProduct.Save(writer);
            writer.WriteEndElement();
        }

        /// <summary>
        /// An empty element leaves every value as it was. Values go through the setters, so any
        /// that differ from the current ones set Changed. An element with an unknown name throws
        /// InvalidConfigException.
        /// </summary>
        public void Load(XmlTextReader reader)
        {
            if (!reader.IsEmptyElement)
            {
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (reader.Name == "MachineName")
                        {
                            MachineName = reader.ReadString();
                        }
                        else if (reader.Name == "MachineSid")
                        {
                            MachineSid = reader.ReadString();
                        }
                        else if (reader.Name == "ComputerSystemProduct")
                        {
                            ComputerSystemProduct.Load(reader);
                        }
                        else if (reader.Name == "NetworkAdapters")
                        {
                            NetworkAdapters.Load(reader);
                        }
                        else
                        {
                            throw new InvalidConfigException();
                        }
                    }
                    else if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        // The first end tag this loop itself meets is treated as the close of the
                        // enclosing element and ends the read.
                        break;
                    }
                }
            }
        }

        #endregion
    }

    public class ComputerSystemProduct
    {
        Device _parent;
        string _uuid = string.Empty;

        public string UUID
        {
            get { return _uuid; }
            set
            {
                if (_uuid != value)
                {
                    _uuid = value;
                    _parent.MarkChanged();
                }
            }
        }

        public ComputerSystemProduct(Device parent)
        {
            _parent = parent;
        }

        public void Save(XmlTextWriter writer)
        {
            // An empty UUID writes no child, which leaves an empty ComputerSystemProduct element.
            // Load skips an empty element, so the UUID keeps its current value.
            if (!String.IsNullOrEmpty(UUID))
            {
                writer.WriteStartElement("UUID");
                writer.WriteValue(UUID);
                writer.WriteEndElement();
            }
        }

        public void Load(XmlTextReader reader)
        {
            if (!reader.IsEmptyElement)
            {
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (reader.Name == "UUID")
                        {
                            UUID = reader.ReadString();
                        }
                        else
                        {
                            throw new InvalidConfigException();
                        }
                    }
                    else if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        break;
                    }
                }
            }
        }
    }
}
