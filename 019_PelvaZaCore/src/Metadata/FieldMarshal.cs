using System.IO;

#if !WindowsCE
using System.Xml.XPath;
#endif

namespace PelvaZa.Core.Metadata
{
	public class FieldMarshal
	{
		protected byte[]	_abNativeType;

		public byte[] NativeType { get { return _abNativeType; } }

		///////////////////////////////////////////////////////////////////////////

		public FieldMarshal(byte[] abNativeType)
		{
			_abNativeType = abNativeType;
		}

		///////////////////////////////////////////////////////////////////////////

		static public void ApplyFieldMarshal(Assembly asm, Metadata reader)
		{
			MetadataTableCursor cursor = reader.GetCursor(MetadataTables.FieldMarshal);
			if (cursor == null) return;

			while(!cursor.EOF)
			{
				FieldMarshal marshal = new FieldMarshal(cursor.GetBlob("NativeType", reader.BlobHeap));

				CodedToken	codedtokParent = cursor.GetCodedToken("Parent");

				if (codedtokParent.TableRef == MetadataTables.Field)
				{
					// Find field
					Field field = asm.TypeDefs.LookupField(codedtokParent.Rid);
					if (field == null)
					{
						throw new InvalidMetadataException(cursor, MessageTable.Messages.UnresolvedParent);
					}

					// Apply value
					field.FieldMarshal = marshal;
				}
				else if (codedtokParent.TableRef == MetadataTables.Param)
				{
					// Find parameter
					Param param = asm.TypeDefs.LookupParam(codedtokParent.Rid);
					if (param == null)
					{
						throw new InvalidMetadataException(cursor, MessageTable.Messages.UnresolvedParent);
					}

					// Apply value
					param.FieldMarshal = marshal;
				}
				else
				{
					throw new InvalidMetadataException(cursor, MessageTable.Messages.UnresolvedParent);
				}

				cursor.Next();
			}
		}

		///////////////////////////////////////////////////////////////////////////

		static public uint GetFieldMarshalRows(Assembly asm)
		{
			uint rows = 0;
			foreach(TypeDef typedef in asm.TypeDefs)
			{
				foreach(Field field in typedef.Fields)
				{
					if (field.FieldMarshal != null) rows++;
				}
				foreach(Method meth in typedef.Methods)
				{
					foreach(Param param in meth.Params)
					{
						if (param.FieldMarshal != null) rows++;
					}
				}
			}
			return rows;
		}

		///////////////////////////////////////////////////////////////////////////

		static public void WriteFieldMarshal(Assembly asm, MetadataTableLayout layout, BlobHeap heapBlobs, BinaryWriter writer)
		{
			foreach(TypeDef typedef in asm.TypeDefs)
			{
				foreach(Field field in typedef.Fields)
				{
					if (field.FieldMarshal != null)
					{
						object[] arrVals = new object[]
						{
							new CodedToken(field.Rid, MetadataTables.Field, CodedTokenTypes.HasFieldMarshal),
							heapBlobs.InsertBlob(field.FieldMarshal.NativeType),
						};

						layout.WriteRow(arrVals, writer);
					}
				}
				foreach(Method meth in typedef.Methods)
				{
					foreach(Param param in meth.Params)
					{
						if (param.FieldMarshal != null)
						{
							object[] arrVals = new object[]
							{
								new CodedToken(param.Rid, MetadataTables.Param, CodedTokenTypes.HasFieldMarshal),
								heapBlobs.InsertBlob(param.FieldMarshal.NativeType),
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
