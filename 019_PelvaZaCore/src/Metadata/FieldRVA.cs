using System.IO;

using PelvaZa.Core;
using PelvaZa.Core.Images;
using PelvaZa.Core.Images.PE;
#if !WindowsCE
using System.Xml.XPath;
#endif

namespace PelvaZa.Core.Metadata
{
	public class FieldRVA
	{
		static public void ApplyFieldRVA(Assembly asm, Metadata reader)
		{
			MetadataTableCursor cursor = reader.GetCursor(MetadataTables.FieldRVA);
			if (cursor == null) return;

			while(!cursor.EOF)
			{
				// Find field
				uint ulField = cursor.GetRid("Field");
				Field field = asm.TypeDefs.LookupField(ulField);
				if (field == null)
				{
					throw new InvalidMetadataException(cursor, MessageTable.Messages.UnresolvedField);
				}
				BinaryReader binReader = null;

				// Apply RVA
				uint ulRVA = cursor.GetUInt32("RVA");
				if (ulRVA != 0)
				{
					binReader = asm.ClrHeader.PortableExecutable.ReadAtRVA(ulRVA);
					field.Value = new FieldValue(field, binReader);

					field.Value.ReadRva = ulRVA;
					Section sect = asm.ClrHeader.PortableExecutable.Sections.FindSectionForRva(ulRVA);
					if (sect != null && (sect.Name == ".data" || sect.Name == ".rdata"))
					{
						field.Value.NativeSection = sect;
						field.Value.NativeOffset = ulRVA - sect.RVA;
					}
				}
				else
				{
					field.Value = new FieldValue(field);
				}

				cursor.Next();
			}
		}
		///////////////////////////////////////////////////////////////////////////

		static public uint GetFieldRVARows(Assembly asm)
		{
			uint rows = 0;
			foreach(TypeDef typedef in asm.TypeDefs)
			{
				foreach(Field field in typedef.Fields)
				{
					if (field.Value != null) rows++;
				}
			}
			return rows;
		}

		///////////////////////////////////////////////////////////////////////////

		static public void Write(Assembly asm, MetadataTableLayout layout, Section section, Section sectData, BinaryWriter writer)
		{
			foreach(TypeDef typedef in asm.TypeDefs)
			{
				foreach(Field field in typedef.Fields)
				{
					if (field.Value != null)
					{
						if (!field.Value.IsNull)
						{

							object[] arrVals = new object[]
							{
								field.Value.WriteOffset,
								field.Rid,
							};

							layout.WriteRowWithRVA(arrVals, section, field.Value.WriteSection, 0);
						}
						else
						{
							object[] arrVals = new object[]
							{
								0u,
								field.Rid,
							};

							layout.WriteRow(arrVals, writer);
						}
					}
				}
			}
		}

		///////////////////////////////////////////////////////////////////////////
	}
}
