/*
 * Wraps a List<T> so that mutations report themselves by calling MarkChanged on a Configuration.
 * Reads such as the indexer getter, Contains, Count and enumeration pass straight to the inner
 * list without marking. Bulk operations compare the count before and after, so an empty range or a
 * removal that matches nothing leaves no mark. Single-item Add, Insert, RemoveAt and the indexer
 * setter always mark. An instance is built either from a Configuration directly or from a Layer,
 * which supplies its Config.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace PelvaZa.Config
{
    /// <summary>
    /// A List that keeps track of changes to the underlying collection
    /// </summary>
    public class ConfigList<T> : IEnumerable<T>
    {
        /// <summary>
        /// Backing storage; changes made to it through BaseList bypass MarkChanged and are not
        /// reported.
        /// </summary>
        readonly List<T> _listBase = new List<T>();

        readonly Configuration _config;

        protected List<T> BaseList { get { return _listBase; } }

        public Configuration Config { get { return _config; } }
        public ConfigList(Configuration config)
        {
            _config = config;
        }

        /// <summary>
        /// Stays null when the Configuration constructor is used; only the Layer constructor sets
        /// it.
        /// </summary>
        readonly Layer _layer;

        /// <summary>The layer whose items these are; changes are reported to its configuration.</summary>
        public Layer Layer { get { return _layer; } }

        public ConfigList(Layer layer) : this(layer.Config)
        {
            _layer = layer;
        }

        public T this[int index]
        {
            get { return this._listBase[index]; }
            // Marks even if the stored value is unchanged; an out-of-range index throws before the
            // mark.
            set { this._listBase[index] = value; _config.MarkChanged(); }
        }

        public void Add( T item )
        {
            this._listBase.Add( item ); _config.MarkChanged();
        }

        public void AddRange( IEnumerable<T> collection )
        {
            var oldCount = this._listBase.Count;
            this._listBase.AddRange( collection );
            // Comparing counts skips the mark for an empty collection, e.g. 3 items plus none
            // still gives 3.
            if( this._listBase.Count > oldCount ) _config.MarkChanged();

        }

        public void Clear()
        {
            if( _listBase.Count > 0 ) { this._listBase.Clear(); _config.MarkChanged(); }

        }

        public bool Contains( T item )
        {
            return this._listBase.Contains( item );

        }

        public int Count
        {
            get { return this._listBase.Count; }
        }

        public void Insert( int index, T item )
        {
            this._listBase.Insert( index, item ); _config.MarkChanged();
        }

        public void InsertRange( int index, IEnumerable<T> collection )
        {
            var oldCount = this._listBase.Count;
            this._listBase.InsertRange( index, collection );
            if( oldCount != this._listBase.Count) _config.MarkChanged();
        }

        public bool Remove( T item )
        {
            var removed = this._listBase.Remove( item );
            if( removed ) _config.MarkChanged();
            return removed;
        }

        public int RemoveAll( Predicate<T> match )
        {
            var oldCount = this._listBase.Count;
            var removed = this._listBase.RemoveAll( match );
            // RemoveAll returns the drop in count, so this marks only when at least one item
            // matched, e.g. 5 to 3 marks.
            if( oldCount != this._listBase.Count )
               _config.MarkChanged();
            return removed;
        }

        public void RemoveAt( int index )
        {
            this._listBase.RemoveAt( index );  _config.MarkChanged();
        }

        public void RemoveRange( int index, int count )
        {
            this._listBase.RemoveRange( index, count );
            // List.RemoveRange throws on an invalid range first, so reaching this means count
            // items were removed.
            if( count > 0 ) _config.MarkChanged();

        }

        public void Sort( IComparer<T> comparer )
        {
            if( comparer == null ) throw new ArgumentNullException( "comparer" );
            this._listBase.Sort( comparer );
        }

        public IEnumerator<T> GetEnumerator()
        {
            // The cast boxes the List's struct enumerator into the interface type.
            return (IEnumerator<T>) this._listBase.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return (IEnumerator) this._listBase.GetEnumerator();
        }
    }
}
