using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace PelvaZa.Config
{
	public sealed class VirtualNodeCollection<T> : IEnumerable<T> where T : VirtualNode
	{
		#region Properties
		private bool _readOnly = false;

		private Layer _layer;
		private SortedDictionary<string, T> _items;
		private readonly bool _filesystemChildren;
		private bool _caseSensitive;

		/// <summary>
		/// Returns the number of items in the collection
		/// </summary>
		public int Count {
			get {
				_EnsureComparison();
				return _items.Count;
			}
		}
		#endregion

		#region Construction
		internal VirtualNodeCollection(Layer layer, bool filesystemChildren = false)
		{
			_layer = layer;
			_filesystemChildren = filesystemChildren;
			_items = new SortedDictionary<string, T>(StringComparer.InvariantCultureIgnoreCase);
		}

		/// <summary>
		/// The comparer is rebuilt lazily on each access because the exact-names setting can change
		/// after items were added.
		/// </summary>
		private void _EnsureComparison()
		{
			// Names compare exactly only for filesystem children when the configuration asks for
			// exact names; every other collection ignores case.
			var caseSensitive = _filesystemChildren && _layer.Config.FilesystemNamesExact;
			if (caseSensitive == _caseSensitive)
				return;
			var items = new SortedDictionary<string, T>(
				caseSensitive ? StringComparer.Ordinal : StringComparer.InvariantCultureIgnoreCase);
			foreach (var pair in _items)
			{
				// Switching to case-insensitive can merge keys such as "A" and "a"; that throws
				// before _items is replaced, so the collection is left unchanged.
				if (items.ContainsKey(pair.Key))
					throw new InvalidOperationException(
						"The filesystem contains distinct names that are identical on the selected target platform. Restore the original target or rename the conflicting entries.");
				items.Add(pair.Key, pair.Value);
			}
			_items = items;
			_caseSensitive = caseSensitive;
		}

		internal void MarkReadOnly()
		{
			_readOnly = true;
		}

		private void _CheckReadOnlyThrowIf()
		{
			if (_readOnly) throw new InvalidOperationException();
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// Adds an item to the collection under its name.
		/// </summary>
		/// <param name="item"></param>
		/// <exception cref="InvalidOperationException"></exception>
		/// <exception cref="ArgumentException"></exception>
		internal void AddInternal(T item)
		{
			_CheckReadOnlyThrowIf();
			_EnsureComparison();
			_layer.Config.MarkChanged();
			if (_items.ContainsKey(item.Name))
				throw new ArgumentException("An entry with the same key already exists. " + item.ToString());
			_items.Add(item.Name, item);
		}

		/// <summary>
		/// Adds an item to the collection under its name, even when the collection is read-only.
		/// </summary>
		internal void AddOnDemandRootInternal(T item)
		{
			_EnsureComparison();
			_layer.Config.MarkChanged();
			if (_items.ContainsKey(item.Name))
				throw new ArgumentException("An entry with the same key already exists. " + item.ToString());
			_items.Add(item.Name, item);
		}

		internal bool RemoveInternal(T item)
		{
			_CheckReadOnlyThrowIf();
			_EnsureComparison();
			_layer.Config.MarkChanged();
			return _items.Remove(item.Name);
		}

		/// <summary>
		/// Removes an entry from the collection
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public bool Remove(string name)
		{
			if (Contains(name))
			{
				// Contains has already rebuilt the comparer, so this lookup uses the same rules as
				// the check above it.
				var item = _items[name];
				return RemoveInternal(item);
			}
			return false;
		}

		/// <summary>
		/// Clears all entries in the collection, does not affect underlying nodes
		/// </summary>
		public void Clear()
		{
			_CheckReadOnlyThrowIf();
			_EnsureComparison();
			_layer.Config.MarkChanged();
			_items.Clear();
		}

		/// <summary>
		/// Returns entry by name if exists, otherwise null
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public T? Get(string name)
		{
			_EnsureComparison();
			if (!_items.ContainsKey(name))
				return default(T);
			return _items[name];
		}
		
		/// <summary>
		/// Returns item T by name
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public T this[string name]
		{
			get {
				_EnsureComparison();
				return _items[name];
			}
		}

		/// <summary>
		/// Returns true if a key exists, otherwise false.
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public bool Contains(string name)
		{
			_EnsureComparison();
			return _items.ContainsKey(name);
		}

		/// <summary>
		/// Only used by cleanup stuff
		/// </summary>
		internal IEnumerable<T> CleanupItems { get => _items.Values; }
		#endregion

		#region Interface Implementations
		/// <summary>
		/// Returns enumerator for colleciton
		/// </summary>
		/// <returns></returns>
		public IEnumerator<T> GetEnumerator()
		{
			_EnsureComparison();
			return _items.Values.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
		#endregion
	}
}
