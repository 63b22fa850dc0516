using System;
using System.IO;
using PelvaZa.Core.Util;

namespace PelvaZa.Core.Metadata
{
	/// <summary>
	/// Reads PropertyMap rows to attach property ranges to their parent types, and writes the map
	/// back.
	/// </summary>
	public class PropertyMap
	{
		public static void ApplyPropertyMap(Assembly assembly, Metadata reader)
		{
			// create property map cursors
			MetadataTableCursor cursorMap = reader.GetCursor(MetadataTables.PropertyMap);
			MetadataTableCursor cursorProperty = reader.GetCursor(MetadataTables.Property);
			MetadataTableCursor cursorPropertyPtr = reader.GetCursor(MetadataTables.PropertyPtr);

			// sanity check
			if (cursorProperty == null || cursorMap == null)
			{
				// no properties or no mapping, skip processing
				return;
			}

			// walk the property map rows
			while (!cursorMap.EOF)
			{
				// on the correct map?
				uint ulEventListStart = cursorMap.GetRid("PropertyList");
				// The last map row runs to the end of the Property table.
				uint ulMaxListRid = cursorProperty.Count;

				if (cursorMap.Next())
				{
					uint next = cursorMap.GetRid("PropertyList");
					if (next != 0)
					{
						// Each row's range ends just before the next row's start; e.g. starts 3
						// and 7 give rows 3 to 6.
						ulMaxListRid = next - 1;
						// A start past the end of the range is treated as an empty list instead of
						// underflowing the count.
						if (ulMaxListRid < ulEventListStart)
						{
							// h9: we're making an assumption here, but linq2el3.exe, json.netp4.exe
							// and roslyn.exe actually seem to contain a corrupt EventMap table. The EventList
							// property of the last row points to an Event table row that does not
							// exist (i.e. Rid is larger than the total number of rows in the Property
							// table.)

							ulEventListStart = 0;
						}
					}
				}

				// Count is zero when the list start is zero or lies past the range end; e.g. start 3,
				// max 6 gives 4 properties.
				uint ulEventCount = (ulEventListStart == 0 || ulMaxListRid < ulEventListStart ? 0 : ulMaxListRid - ulEventListStart + 1);

				// apply mapping data
				cursorMap.Previous();
				_ApplyPropertyMapEntry(assembly, cursorProperty, cursorMap, cursorPropertyPtr,
					reader.StringsHeap, reader.BlobHeap, assembly.ClrHeader.Metadata.TypeSpecs,
					ulEventListStart, ulEventCount);
				cursorMap.Next();
			}
		}

		public static void WritePropertyMap(Assembly asm, MetadataTableLayout layout, BinaryWriter writer)
		{
			foreach (TypeDef t in asm.TypeDefs)
			{
				if (t.Properties.Count > 0)
				{
					// FirstEvent is the Rid of the type's first property, so Rids must already be
					// assigned in write order.
					object[] o = { t.Rid, t.Properties.FirstEvent };
					layout.WriteRow(o, writer);
				}
			}

		}

		/// <summary>
		/// One map row per type that has properties, matching WritePropertyMap.
		/// </summary>
		public static uint GetPropertyMapRows(Assembly asm)
		{
			uint ulCount = 0;

			foreach (TypeDef t in asm.TypeDefs)
			{
				if (t.Properties.Count > 0)
				{
					ulCount++;
				}
			}

			return ulCount;
		}

		// h9: Bogus property map in Mono.Cecil.Mdb and several other obfuscated assemblies
		public static void WriteBogusPropertyMap(MetadataTableLayout layout, BinaryWriter writer)
		{
			// Two fixed rows written as they stand, without reference to the assembly's types.
			object[] o = { (uint)2, (uint)0 };
			object[] p = { (uint)0xBAAD, (uint)0xF00D };

			layout.WriteRow(o, writer);
			layout.WriteRow(p, writer);
		}

		protected static void _ApplyPropertyMapEntry(Assembly assembly, MetadataTableCursor cursorProperty,
			MetadataTableCursor cursorPropertyMap, MetadataTableCursor cursorPropertyPtr, StringHeap heapStrings,
			BlobHeap heapBlobs, TypeSpecs typespecs, uint ulPropertyListStart, uint ulPropertyCount)
		{
			if (ulPropertyCount == 0)
			{
				return;
			}

			// fetch TypeDef from assembly model
			TypeDef t = assembly.TypeDefs.GetTypeDef(cursorPropertyMap.GetRid("Parent"));

			if (t == null)
			{
				throw new InvalidMetadataException(cursorPropertyMap, MessageTable.Messages.MissingReference);
			}

			// add properties to typedef
			uint ulPropertyRid = cursorPropertyMap.GetRid("PropertyList");

			for (uint i=0; i < ulPropertyCount; i++)
			{
				// Rid 0 is never valid; reaching it means the map pointed at row zero.
				uint ulActualRid = ulPropertyRid + i;
				if (ulActualRid == 0)
				{
					throw new InvalidMetadataException(cursorPropertyMap, MessageTable.Messages.MissingReference);
				}

				// When a PropertyPtr table exists, the map indexes it and each entry gives the
				// real Property row.
				if (cursorPropertyPtr != null)
				{
					// indirect table
					cursorPropertyPtr.Seek(ulActualRid);
					ulActualRid = cursorPropertyPtr.GetRid("Ptr");
				}

				cursorProperty.Seek(ulActualRid);

				Property prop = new Property(
					t.Properties,
					assembly.TypeDefs,
					assembly.TypeRefs,
					typespecs,
					cursorProperty.GetUInt16("Flags"),
					cursorProperty.GetString("Name", heapStrings),
					cursorProperty.GetBlob("Type", heapBlobs)
					);

				// Keeps the Rid from the Property table itself, after PropertyPtr indirection.
				prop.Rid = ulActualRid;

				// insert this property into the index and the type
				t.Properties.AddProperty(prop);
			}
		}

	}
}
