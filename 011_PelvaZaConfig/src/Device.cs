/*
 * Holds per-machine identity settings and reads and writes them as nested XML elements: a machine
 * name, a SID, a product UUID and a list of adapter physical addresses. Device is the config
 * handler and owns the only change flag. ComputerSystemProduct, NetworkAdapters and any adapter
 * attached to them report edits through Device.MarkChanged. Each Load expects the reader on its
 * own start element and reads children until it reaches an end tag. Nested elements are handed to
 * the child's Load, which stops on the child's own end tag so the caller's next Read steps past
 * it.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using PelvaZa.Config.Extensions;
using System.Xml;

namespace PelvaZa.Config
{
	/// <summary>
	/// Top-level handler named "Device"; its setters and all three child types set Changed, and
	/// only ResetChanged clears it.
	/// </summary>
	public class Device : IConfigHandler
	{
		public string MachineName
		{
			get { return _machineName; }
			set {
				// Assigning an equal string leaves Changed untouched. Any real difference marks
				// it, including a value set by Load.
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
		/// Starts empty rather than null, so a fresh Device still saves empty MachineName and
		/// MachineSid elements.
		/// </summary>
		private string _machineName = string.Empty;
		private string _machineSid = string.Empty;

		public Device()
		{
			this.ComputerSystemProduct = new ComputerSystemProduct(this);
			this.NetworkAdapters = new NetworkAdapters(this);
		}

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
		/// Writes only the child elements; the caller owns the enclosing start and end tags. Load
		/// dispatches by element name, so it does not depend on this output order.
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
			this.NetworkAdapters.Save(writer);
			writer.WriteEndElement();

			writer.WriteStartElement("ComputerSystemProduct");
			// Device settings loaded from the config file are written back out here
			// so that they are preserved.
			this.ComputerSystemProduct.Save(writer); 
			writer.WriteEndElement();
		}

		public void Load(XmlTextReader reader)
		{
			// A self-closing element has no children and no end tag, so reading on would consume
			// the parent's following nodes.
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
							this.ComputerSystemProduct.Load(reader);
						}
						else if (reader.Name == "NetworkAdapters")
						{
							this.NetworkAdapters.Load(reader);
						}
						else
						{
							// An unrecognized child is passed to the extension with this handler's
							// name, and the load continues.
							reader.SkipUnknownElement(Name);
						}
					}
					else if (reader.NodeType == XmlNodeType.EndElement)
					{
						// The first end tag reached at this level is Device's own, so the loop
						// stops with the reader on it.
						break;
					}
				}
			}
		}
	}

	/// <summary>
	/// Holds only a UUID; the setter calls the owning Device unconditionally, so parent must be
	/// non-null.
	/// </summary>
	public class ComputerSystemProduct
	{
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

		private string _uuid = string.Empty;
		private Device _parent;

		public ComputerSystemProduct(Device parent)
		{
			_parent = parent;
		}

		public void Save(XmlTextWriter writer)
		{
			// An empty UUID writes nothing and leaves an empty ComputerSystemProduct element.
			// Loading that element keeps UUID empty.
			if (!string.IsNullOrEmpty(UUID))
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
							reader.SkipUnknownElement("Device");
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

	/// <summary>
	/// Ordered list of adapters owned by one Device. Clear, Add and Remove mark the Device changed,
	/// and Add also makes the Device the adapter's parent.
	/// </summary>
	public class NetworkAdapters : IEnumerable<NetworkAdapter>
	{
		public NetworkAdapters(Device parent)
		{
			_parent = parent;
		}

		public void Save(XmlTextWriter writer)
		{
			foreach (NetworkAdapter device in _list)
			{
				writer.WriteStartElement("NetworkAdapter");
				device.Save(writer);
				writer.WriteEndElement();
			}
		}

		/// <summary>
		/// Appends to any adapters already held and does not clear first, so loading twice
		/// duplicates entries.
		/// </summary>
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
							// The adapter is loaded before Add, so its Parent is still null while
							// its address is set. Only Add reports the change.
							var device = new NetworkAdapter();
							device.Load(reader);
							Add(device);
						}
						else
						{
							reader.SkipUnknownElement("NetworkAdapters");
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
		/// Throws from the underlying List when index is outside 0..Count-1.
		/// </summary>
		public NetworkAdapter this[int index]
		{
			get { return _list[index]; }
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public IEnumerator<NetworkAdapter> GetEnumerator()
		{
			return _list.GetEnumerator();
		}

		public int Count
		{
			get { return _list.Count; }
		}

		public void Clear()
		{
			_list.Clear();
			_parent.MarkChanged();
		}

		/// <summary>
		/// Setting Parent first lets later PhysicalAddress edits on this adapter mark the Device
		/// changed.
		/// </summary>
		public void Add(NetworkAdapter item)
		{
			item.Parent = _parent;
			_list.Add(item);
			_parent.MarkChanged();
		}

		public void Remove(NetworkAdapter item)
		{
			// Marks the Device changed whether or not item was in the list.
			_list.Remove(item);
			_parent.MarkChanged();
		}

		private Device _parent;
		private List<NetworkAdapter> _list = new List<NetworkAdapter>();
	}

	/// <summary>
	/// Stands alone until added to a NetworkAdapters collection; while Parent is null, address
	/// changes record nothing.
	/// </summary>
	public class NetworkAdapter
	{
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

		/// <summary>
		/// An empty address writes nothing, so the adapter saves as an empty NetworkAdapter element
		/// and loads back with an empty address.
		/// </summary>
		public void Save(XmlTextWriter writer)
		{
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
							reader.SkipUnknownElement("NetworkAdapter");
						}
					}
					else if (reader.NodeType == XmlNodeType.EndElement)
					{
						break;
					}
				}
			}
		}

		private Device _parent;
		private string _physicalAddress = string.Empty;
	}
}
