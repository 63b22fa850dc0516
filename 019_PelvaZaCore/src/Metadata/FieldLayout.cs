using System.IO;

#if !WindowsCE
using System.Xml.XPath;
#endif

namespace PelvaZa.Core.Metadata
{
	public class FieldLayout
	{
		protected uint	_ulOffset;

		public uint Offset { get { return _ulOffset; } set { _ulOffset = value; } }

		///////////////////////////////////////////////////////////////////////////

		public FieldLayout(uint ulOffset)
		{
			_ulOffset = ulOffset;
		}

		///////////////////////////////////////////////////////////////////////////

		static public void ApplyFieldLayout(Assembly asm, Metadata reader)
		{
			MetadataTableCursor cursor = reader.GetCursor(MetadataTables.FieldLayout);
			if (cursor == null) return;

			while(!cursor.EOF)
			{

				// Find field
				Field field = asm.TypeDefs.LookupField(cursor.GetRid("Field"));
				if (field == null)
				{
					throw new InvalidMetadataException(cursor, MessageTable.Messages.UnresolvedField);
				}

				// Apply offset
				field.FieldLayout = new FieldLayout(cursor.GetUInt32("Offset"));
				cursor.Next();
			}
		}

		///////////////////////////////////////////////////////////////////////////

		static public uint GetFieldLayoutRows(Assembly asm)
		{
			uint rows = 0;
			foreach(TypeDef typedef in asm.TypeDefs)
			{
				foreach(Field field in typedef.Fields)
				{
					if (field.FieldLayout != null) rows++;
				}
			}
			return rows;
		}

		///////////////////////////////////////////////////////////////////////////

		static public void WriteFieldLayouts(Assembly asm, MetadataTableLayout layout, BinaryWriter writer)
		{
			foreach(TypeDef typedef in asm.TypeDefs)
			{
				foreach(Field field in typedef.Fields)
				{
					if (field.FieldLayout != null)
					{
						object[] arrVals = new object[]
						{
							field.FieldLayout.Offset,
							field.Rid,
						};

						layout.WriteRow(arrVals, writer);
					}
				}
			}
		}

		///////////////////////////////////////////////////////////////////////////
	}
}
