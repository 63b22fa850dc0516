/*
 * Links Event rows to their declaring types. ApplyEventMap reads each EventMap row and works out
 * the run of Event rows it owns. The run goes from its EventList start up to the next row's start,
 * or to the end of the Event table. _ApplyEventMapEntry then resolves each event's type and adds
 * the event to the parent TypeDef's Events. When an EventPtr table exists, run positions index
 * that table and are followed to the real Event rows. WriteEventMap and GetEventMapRows both give
 * one row per type that has events.
 */
using PelvaZa.Core.Util;

namespace PelvaZa.Core.Metadata 
{
    public class EventMap
    {
        public static void ApplyEventMap(Assembly assembly, Metadata reader)
        {
            MetadataTableCursor cursorEventMap = reader.GetCursor(MetadataTables.EventMap);
            MetadataTableCursor cursorEvent = reader.GetCursor(MetadataTables.Event);
            MetadataTableCursor cursorEventPtr = reader.GetCursor(MetadataTables.EventPtr);

            if( (cursorEvent == null) || (cursorEventMap == null) )
                return;

            // Worked example with 10 Event rows: a row with EventList 3 whose next row starts at 7
            // gets count 6 and then 6-3+1 = 4 events (3 to 6). The last row, starting at 7, keeps
            // count 10, giving 4 events (7 to 10).
            while( !cursorEventMap.EOF )
            {
                uint ulEventListStart = cursorEventMap.GetRid("EventList");
                // Default end of the run when there is no following EventMap row: the last Event
                // row.
                uint ulEventCount = cursorEvent.Count;
                if(cursorEventMap.Next())
                {
                    uint ulTemp = cursorEventMap.GetRid("EventList");
                    if(ulTemp != 0)
                    {
                        ulEventCount = ulTemp-1;
                        // A next start not above this start, for example 5 followed by 5, gives an
                        // end below the start. Zeroing the start then makes the count 0, so the
                        // row adds no events.
                        if(ulEventCount < ulEventListStart) ulEventListStart = 0;
                    }
                }
                ulEventCount = ulEventListStart == 0 || ulEventCount < ulEventListStart ? 0 : ulEventCount-ulEventListStart+1;
                // _ApplyEventMapEntry reads Parent and EventList from wherever cursorEventMap
                // stands. The cursor is therefore stepped back after the look-ahead and moved
                // forward again after the call.
                cursorEventMap.Previous();

                _ApplyEventMapEntry(assembly, cursorEvent, cursorEventMap, cursorEventPtr, reader.StringsHeap, ulEventListStart, ulEventCount);
                cursorEventMap.Next();
            }
        }

        /// <summary>
        /// Writes the parent type's Rid and the Rid of its first event only. The end of each run is
        /// implied by the next row, matching how ApplyEventMap reads it back.
        /// </summary>
        public static void WriteEventMap(Assembly asm, MetadataTableLayout layout, System.IO.BinaryWriter writer)
        {
            foreach( TypeDef typedef in asm.TypeDefs )
            {
                if( typedef.Events.Count > 0 )
                {
                    object[] row = new object[2] { 
                        typedef.Rid, 
                        typedef.Events.FirstEvent };

                    layout.WriteRow(row, writer);        
                }
            }
        }

        /// <summary>
        /// Skips types without events in the same way WriteEventMap does, so this count equals the
        /// number of rows written.
        /// </summary>
        public static uint GetEventMapRows(Assembly asm)
        {
            uint ulRows = 0;
            foreach( TypeDef typedef in asm.TypeDefs )
            {
                if( typedef.Events.Count > 0 )
                    ulRows++;
            }
            return ulRows;
        }

        /// <summary>
        /// An empty run returns before the parent is resolved, so an empty run never raises
        /// MissingReference.
        /// </summary>
        protected static void _ApplyEventMapEntry(Assembly assembly, MetadataTableCursor cursorEvent, MetadataTableCursor cursorEventMap, MetadataTableCursor cursorEventPtr, StringHeap heapStrings, uint ulEventListStart, uint ulEventCount)
        {
            if( ulEventCount == 0)
                return;

            TypeDef typedef = assembly.TypeDefs.GetTypeDef(cursorEventMap.GetRid("Parent"));
            if( typedef == null )
                throw new InvalidMetadataException(cursorEventMap, MessageTable.Messages.MissingReference);

            // Equal to ulEventListStart here: the only case where that was reset to 0 also yields
            // a zero count, which returned above.
            uint ulEventRid = cursorEventMap.GetRid("EventList");
            Event evt;
            for( uint i = 0; i < ulEventCount; i++ )
            {
                uint ulCurRid = ulEventRid + i;

                // Rid 0 is the null row index in metadata tables and cannot name an event.
                if( ulCurRid == 0 )
                    throw new InvalidMetadataException(cursorEventMap, MessageTable.Messages.MissingReference);

                // Indirect
                if( cursorEventPtr != null ) 
                {
                    // Indirection through EventPtr: the run position selects an EventPtr row, and
                    // its Ptr column gives the actual Event row. The event's Rid is set from that
                    // resolved row, not from the pointer position.
                    cursorEventPtr.Seek(ulCurRid);
                    ulCurRid = cursorEventPtr.GetRid("Ptr");
                }

                cursorEvent.Seek(ulCurRid);
                
                CodedToken ctEvent = cursorEvent.GetCodedToken("EventType");
                // The event type may be a TypeDef, TypeRef or TypeSpec. Any other table produces
                // an event with no type reference, which Write later encodes as a default token.
                if(ctEvent.TableRef == MetadataTables.TypeDef)
                {
                    TypeDef targetType = assembly.TypeDefs.GetTypeDef(ctEvent.Rid);
                    if(targetType == null)
                        throw new InvalidMetadataException(cursorEvent, MessageTable.Messages.MissingReference);

                    evt = new Event(typedef.Events, cursorEvent.GetUInt16("EventFlags"), cursorEvent.GetString("Name", heapStrings), targetType);
                }
                else if(ctEvent.TableRef == MetadataTables.TypeRef)
                {
                    TypeRef targetRef = assembly.TypeRefs.LookupTypeRef(ctEvent.Rid);
                    if(targetRef == null)
                        throw new InvalidMetadataException(cursorEvent, MessageTable.Messages.MissingReference);

                    evt = new Event(typedef.Events, cursorEvent.GetUInt16("EventFlags"), cursorEvent.GetString("Name", heapStrings), targetRef);
                }
                else if (ctEvent.TableRef == MetadataTables.TypeSpec)
                {
                    TypeSpec targetSpec = assembly.ClrHeader.Metadata.TypeSpecs.LookupTypeSpec(ctEvent.Rid);
                    if (targetSpec == null)
                        throw new InvalidMetadataException(cursorEvent, MessageTable.Messages.MissingReference);

                    evt = new Event(typedef.Events, cursorEvent.GetUInt16("EventFlags"), cursorEvent.GetString("Name", heapStrings), targetSpec);
                    
                }
                else
                    evt = new Event(typedef.Events, cursorEvent.GetUInt16("EventFlags"), cursorEvent.GetString("Name", heapStrings));

                evt.Rid = ulCurRid;

 
               // AddEvent replaces the event's Events back-reference and registers the event with
               // the assembly index.
               typedef.Events.AddEvent(evt);
            
            }
        }
    }
}
