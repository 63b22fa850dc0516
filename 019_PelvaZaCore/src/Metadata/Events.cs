/*
 * Ordered collection of one type's events. AddEvent sets each event's back-reference and registers
 * it with the assembly index before storing it. Lookups are linear scans that return the first
 * match or null. The static helpers count and write Event table rows over all types in TypeDefs
 * order, the same order EventMap uses for its rows.
 */
using System.Collections;
using PelvaZa.Core.Util;

namespace PelvaZa.Core.Metadata 
{
    public class Events : IEnumerable
    {
        private ArrayList _aevents;
        protected TypeDef _typedef;

        public TypeDef TypeDef
        {
            get {
                return _typedef;
            }
            set {
                _typedef = value;
            }
        }

        public IEnumerator GetEnumerator()
        {
            return _aevents.GetEnumerator();
        }

        public uint Count
        {
            get {
                return (uint)_aevents.Count;
            }
        }

        public Events(TypeDef typedef)
        {
            _typedef = typedef;
            _aevents = new ArrayList();
        }

        public void AddEvent( Event e )
        {
            e.Events = this;
            // Events is assigned first, so the event's TypeDef and FullName already resolve when
            // the assembly index receives it. This line needs the TypeDef, its TypeDefs and the
            // Assembly to be set.
            _typedef.TypeDefs.Assembly.Idx.IndexEvent(e);
            _aevents.Add(e);
        }

        /// <summary>
        /// Reads element 0, so an empty collection throws ArgumentOutOfRangeException. EventMap
        /// reads this only after checking Count &gt; 0.
        /// </summary>
        public uint FirstEvent
        {
            get {
                return ((Event) _aevents[0]).Rid;
            }
        }
        public Event LookupEvent(string sName)
        {
            foreach( Event e in _aevents )
            {
                if( e.Name == sName )
                    return e;
            }
            return null;
        }

        public Event LookupEvent(uint ulRid)
        {
            foreach(Event e in _aevents)
            {
                if(e.Rid == ulRid)
                    return e;
            }
            return null;
        }

        /// <summary>
        /// Compares by reference, returning the first event whose accessor list contains this same
        /// Method instance.
        /// </summary>
        public Event GetEventFromAccessor(Method methodAccessor)
        {
            foreach(Event e in _aevents)
            {
                foreach(Method m in e.RelatedMethods)
                {
                    if(m == methodAccessor)
                        return e;
                }
            }
            return null;
        }

        /// <summary>
        /// Counts by enumeration, which gives the sum of every type's Count and so the number of
        /// rows WriteEventsTable emits.
        /// </summary>
        public static uint GetEventsTableRows(Assembly asm)
        {
            uint ulRows = 0;
            foreach( TypeDef typedef in asm.TypeDefs )
            {
                foreach(Event e in typedef.Events)
                {
                    ulRows++;
                }
            }
            return ulRows;
        }

        public static void WriteEventsTable(Assembly asm, MetadataTableLayout layout, StringHeap heapStrings, TypeSpecs typespecs, System.IO.BinaryWriter writer)
        {
            foreach( TypeDef typedef in asm.TypeDefs )
            {
                foreach( Event e in typedef.Events )
                {
                    e.Write(layout, heapStrings, typespecs, writer);
                }
            }
        }
    }
}
