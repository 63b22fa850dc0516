/*
 * Keeps a most-recently-used list of strings, newest first, compared case-insensitively. The list
 * is stored in Persistence under the keys id_0 to id_(size-1). The constructor reloads those
 * slots, skipping empty and duplicate values, and Push and Remove rewrite every slot after each
 * change.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;

namespace TelvoVex.Common
{
    public class PersistentMRU : IEnumerable
    {
        public PersistentMRU(string id, int size)
        {
            // The underscore separates the id from the slot index in _MakeId, so ids may not
            // contain it.
            if (id.IndexOf('_') != -1)
                throw new ArgumentException("Invalid character in MRU id");

            _id = id;
            _size = size;
            _entries = new List<string>();
            for (int i = 0; i < size; i++)
            {
                var sEntry = Persistence.GetValue(_MakeId(i));
                if (!string.IsNullOrEmpty(sEntry) && _IndexOfItem(sEntry) < 0)
                    _entries.Add(sEntry);
            }
        }

        public int Count { get { return _entries.Count; } }

        public void Push(string item)
        {
            int nItemIndex = _IndexOfItem(item);
            if (nItemIndex >= 0)
                _entries.RemoveAt(nItemIndex);

            _entries.Insert(0, item);

            // For example, with size 3 and entries [a,b,c], Push("d") gives [d,a,b,c] and then
            // drops index 3, leaving [d,a,b].
            if (_entries.Count > _size)
                _entries.RemoveAt(_size);

            _WriteEntries();
        }

        public void Remove(string item)
        {
            int nItemIndex = _IndexOfItem(item);
            if (nItemIndex != -1)
                _entries.RemoveAt(nItemIndex);

            // The slots are rewritten even when the item was not found.
            _WriteEntries();
        }

        #region IEnumerable Members

        public IEnumerator GetEnumerator()
        {
            return _entries.GetEnumerator();
        }

        #endregion

		#region Privates
		protected string _MakeId(int i)
        {
            return _id + "_" + i;
        }

        protected void _WriteEntries()
        {
            // Unused slots are set to "", which the constructor skips when it reloads.
            for (int i = 0; i < _size; i++)
            {
                if (i < _entries.Count)
                    Persistence.SetValue(_MakeId(i), _entries[i]);
                else
                    Persistence.SetValue(_MakeId(i), "");
            }
        }
        #endregion

        #region Variables
        private string _id;
        private int _size;
        private List<string> _entries;

        /// <summary>
        /// Any stops at the first match, so index equals the number of lambda calls minus one; with
        /// no match, -1 is returned.
        /// </summary>
        private int _IndexOfItem(string item)
        {
            int index = -1;
            return _entries.Any(e =>
            {
                index++;
                return item.Equals(e, StringComparison.OrdinalIgnoreCase);
            }) ? index : -1;
        }
        #endregion
    }
}
