/*
 * Keeps an ordered list of file contributions for one layer and writes them to and reads them from
 * XML. Add, Clear and Remove report changes to the owning layer's configuration, while CreateCopy
 * and Load fill the list directly without reporting.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace PelvaZa.Config
{
	/// <summary>
	/// Stores file contributions for a semantic layer in insertion order.
	/// </summary>
	public sealed class SemanticFileContributionCollection : ICollection<SemanticFileContribution>
	{
		private readonly List<SemanticFileContribution> _items = new List<SemanticFileContribution>();
		/// <summary>
		/// May be null; then changes are not reported anywhere.
		/// </summary>
		private readonly Layer _layer;

		internal SemanticFileContributionCollection(Layer layer)
		{
			_layer = layer;
		}

		public SemanticFileContribution this[int index]
		{
			get { return _items[index]; }
		}

		public int Count
		{
			get { return _items.Count; }
		}

		public bool IsReadOnly
		{
			get { return false; }
		}

		public void Add(SemanticFileContribution item)
		{
			if (item == null)
			{
				throw new ArgumentNullException("item");
			}

			_items.Add(item);
			_MarkChanged();
		}

		public void Clear()
		{
			// Clearing an empty list is not counted as a change.
			if (_items.Count == 0)
			{
				return;
			}

			_items.Clear();
			_MarkChanged();
		}

		public bool Contains(SemanticFileContribution item)
		{
			return _items.Contains(item);
		}

		public void CopyTo(SemanticFileContribution[] array, int arrayIndex)
		{
			_items.CopyTo(array, arrayIndex);
		}

		public bool Remove(SemanticFileContribution item)
		{
			bool removed = _items.Remove(item);
			if (removed)
			{
				_MarkChanged();
			}

			return removed;
		}

		public IEnumerator<SemanticFileContribution> GetEnumerator()
		{
			return _items.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		internal SemanticFileContributionCollection CreateCopy(Layer layer)
		{
			// Each entry is rebuilt as a new object so the copy shares no contribution instances
			// with this collection.
			SemanticFileContributionCollection copy = new SemanticFileContributionCollection(layer);
			foreach (SemanticFileContribution item in _items)
			{
				copy._items.Add(new SemanticFileContribution(item.Path, item.Definition));
			}

			return copy;
		}

		internal void Save(XmlTextWriter writer)
		{
			foreach (SemanticFileContribution item in _items)
			{
				// One SemanticFile element per entry: the path as an attribute and the definition
				// as element text.
				writer.WriteStartElement("SemanticFile");
				writer.WriteAttributeString("path", item.Path);
				writer.WriteString(item.Definition);
				writer.WriteEndElement();
			}
		}

		internal void Load(XmlTextReader reader)
		{
			_items.Clear();
			// An empty element has no children, and reading on would consume the nodes that follow
			// it.
			if (reader.IsEmptyElement)
			{
				return;
			}

			while (reader.Read())
			{
				if (reader.NodeType == XmlNodeType.Element && reader.Name == "SemanticFile")
				{
					string path = reader.GetAttribute("path");
					// ReadString returns the element's text; a missing or blank path or definition
					// makes the constructor throw.
					string definition = reader.ReadString();
					_items.Add(new SemanticFileContribution(path, definition));
				}
				else if (reader.NodeType == XmlNodeType.EndElement)
				{
					// The first end tag reached here is taken as the end of the collection's
					// element.
					break;
				}
			}
		}

		private void _MarkChanged()
		{
			if (_layer != null)
			{
				_layer.Config.MarkChanged();
			}
		}
	}
}
