using System;
using System.Collections;
using System.Collections.Generic;

namespace TelvoVex.Common.Snapshot
{
    /// <summary>
    /// The items of one snapshot in the order they were added, found by full path (ignoring case)
    /// and by whether they are containers, as a key and a value may share one path.
    /// </summary>
    public class SnapshotItemCollection : IEnumerable<SnapshotItem>
    {
        private readonly List<SnapshotItem> _items = new List<SnapshotItem>();
        private readonly Dictionary<String, SnapshotItem> _byPath = new Dictionary<String, SnapshotItem>(StringComparer.InvariantCultureIgnoreCase);

        private static String _Key(String path, Boolean isContainer)
        {
            return (isContainer ? "+" : "-") + path;
        }

        public void Add(SnapshotItem item)
        {
            _items.Add(item);
            _byPath[_Key(item.FullPath, item.IsContainer)] = item;
        }

        /// <summary>Null when no item of that path and kind was captured.</summary>
        public SnapshotItem GetItem(String path, Boolean isContainer)
        {
            SnapshotItem item;
            return _byPath.TryGetValue(_Key(path, isContainer), out item) ? item : null;
        }

        /// <summary>True when this collection has no counterpart of the item, or one with other contents.</summary>
        public Boolean Diff(SnapshotItem item)
        {
            SnapshotItem mine = GetItem(item.FullPath, item.IsContainer);
            return mine == null || !mine.ContentsEqual(item);
        }

        public IEnumerator<SnapshotItem> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
