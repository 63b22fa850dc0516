/*
 * Ordered list of the fields owned by one TypeDef. The constructor reads a run of Field table
 * rows, going through a pointer table when one is given, creates each Field, records it in the
 * assembly index and adds it here. Add sets each field's back-reference to this list. Lookups scan
 * the list in order, and Write emits the fields in list order.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;

namespace PelvaZa.Core.Metadata
{
	public class Fields : IEnumerable
	{
		protected	ArrayList	_afields;
		protected	TypeDef		_typedef;

		public TypeDef TypeDef { get { return _typedef; } set { _typedef = value; } }

		///////////////////////////////////////////////////////////////////////////

		public IEnumerator GetEnumerator()
		{
			return _afields.GetEnumerator();
		}

		///////////////////////////////////////////////////////////////////////////

		public uint Count	{ get { return (uint)_afields.Count; } }

		///////////////////////////////////////////////////////////////////////////

		public Fields(TypeDef typedef, TypeDefs typedefs, TypeRefs typerefs, TypeSpecs typespecs, uint ulFieldCount, StringHeap heapStrings, BlobHeap heapBlobs, MetadataTableCursor cursor, MetadataTableCursor cursorPtr)
		{
			_typedef = typedef;
			_afields = new ArrayList();

			// Reads exactly ulFieldCount rows starting at the cursors' current positions; a count
			// of zero leaves the list empty and the cursors unmoved.
			while(ulFieldCount > 0)
			{

				// If we are reading from a mixed table, we need to move through the pointer table
				if (cursorPtr != null) cursor.Seek(cursorPtr.GetRid("Ptr"));

				Field field = new Field(this, typedefs, typerefs, typespecs, cursor.GetUInt16("Flags"), cursor.GetString("Name", heapStrings), cursor.GetBlob("Signature", heapBlobs));
				// The Rid is the row number in the Field table itself, not the row of the pointer
				// table.
				field.Rid = cursor.Position;

				// Update the index
				_typedef.TypeDefs.Assembly.Idx.IndexField(field);
				
				Add(field);

				ulFieldCount--;

				// Move to the next cursor
				if (cursorPtr != null)
				{
					// With a pointer table only the pointer cursor advances, and the field cursor
					// jumps on the next pass to the row that pointer names.
					cursorPtr.Next();
				}
				else
				{
					cursor.Next();
				}
			}
		}

		///////////////////////////////////////////////////////////////////////////

		public void	Add(Field field)
		{
			// The back-reference is set before the field is stored, so a field added after
			// construction also knows its owner list.
			field.Fields = this;
			_afields.Add(field);
		}

		///////////////////////////////////////////////////////////////////////////

		public Field GetField(int i)
		{
			return (Field)_afields[i];
		}

		///////////////////////////////////////////////////////////////////////////

		public Field LookupField(string s)
		{
			foreach(Field field in _afields)
			{
				// The first field with that name wins; null when none matches.
				if (field.Name == s) return field;
			}
			return null;
		}

		/////////////////////////////////////////////////////////////////////////

		public Field MatchMemberRef(MemberRef memberref)
		{
			foreach(Field field in _afields)
			{
				// A member reference with no field signature never matches, and both the name and
				// an equivalent signature must agree.
				if (field.Name == memberref.Name && memberref.FieldSig != null && field.FieldSig.IsEquivalent(memberref.FieldSig)) return field;
			}
			return null;

		}

		///////////////////////////////////////////////////////////////////////////

		public void Write(MetadataTableLayout layout, StringHeap heapStrings, BlobHeap heapBlobs, TypeSpecs typespecs, BinaryWriter writer)
		{
			foreach(Field field in _afields)
			{
				field.Write(layout, heapStrings, heapBlobs, typespecs, writer);
			}
		}

		///////////////////////////////////////////////////////////////////////////
	}
}
