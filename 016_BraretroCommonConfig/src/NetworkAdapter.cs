/*
 * Keeps the network adapters owned by a Device and reads and writes each one as a NetworkAdapter
 * element holding its PhysicalAddress. The collection points each added adapter's Parent at the
 * owning Device. From then on, address edits, adds, removes and clears all set the Device's
 * Changed flag. Load builds each adapter, loads its address and then adds it, so the list grows on
 * every Load without being cleared first.
 */
using System.Collections.Generic;
using System.Xml;

namespace Braretro.Common.Config
{
public class NetworkAdapters : IEnumerable<NetworkAdapter>
    {
        private Device _parent;
        private List<NetworkAdapter> _list = new List<NetworkAdapter>();
        
        public NetworkAdapters(Device parent)
        {
            _parent = parent;
        }

        public void Save(XmlTextWriter writer)
        {
            // Each adapter writes only its child content, so its element is opened and closed here
            // around that content.
            foreach (NetworkAdapter a in _list)
            {
                writer.WriteStartElement("NetworkAdapter");
                a.Save(writer);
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
                        if (reader.Name == "NetworkAdapter")
                        {
                            // The adapter has no parent while it loads, so its address setter
                            // flags nothing. The Add that follows marks the Device changed
                            // instead.
                            NetworkAdapter adapter = new NetworkAdapter();
                            adapter.Load(reader);
                            Add(adapter);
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

        /// <summary>
        /// Indexes straight into the list, so an index outside 0 to Count-1 throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public NetworkAdapter this[int index]
        {
            get
            {
                return _list[index];
            }
        } 

        #region IEnumerable<NetworkAdapter> Members

        public IEnumerator<NetworkAdapter> GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        public int Count
        {
            get { return _list.Count; }
        }

        /// <summary>
        /// Marks the Device changed even when the list was already empty.
        /// </summary>
        public void Clear()
        {
            _list.Clear();
            _parent.MarkChanged();
        }

        /// <summary>
        /// Setting Parent before adding links the adapter to this Device, so its later
        /// PhysicalAddress edits flag the Device too.
        /// </summary>
        public void Add(NetworkAdapter item)
        {
            item.Parent = _parent;
            _list.Add(item);
            _parent.MarkChanged();
        }

        /// <summary>
        /// The Device is marked changed whether or not the item was in the list.
        /// </summary>
        public void Remove(NetworkAdapter item)
        {
            _list.Remove(item);
            _parent.MarkChanged();
        }
    }

    public class NetworkAdapter
    {
        private Device _parent;
        private string _physicalAddress = string.Empty;        

        internal Device Parent
        {
            get { return _parent; }
            set { _parent = value; }
        }

        public string PhysicalAddress
        {
            get { return _physicalAddress; }
            set
            {
                if (_physicalAddress != value)
                {
                    _physicalAddress = value;
                    // An adapter not yet added to a collection has no parent, so its address
                    // changes are not tracked.
                    if (_parent != null)
                    {
                        _parent.MarkChanged();
                    }
                }
            }
        }

        public NetworkAdapter()
        {
        }

        public void Save(XmlTextWriter writer)
        {
            // An empty address writes nothing, which leaves an empty NetworkAdapter element that
            // loads back as an adapter with an empty address.
            if (!string.IsNullOrEmpty(PhysicalAddress))
            {
                writer.WriteStartElement("PhysicalAddress");
                writer.WriteValue(PhysicalAddress);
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
                        if (reader.Name == "PhysicalAddress")
                        {
                            PhysicalAddress = reader.ReadString();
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
