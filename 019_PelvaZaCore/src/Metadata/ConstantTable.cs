namespace PelvaZa.Core.Metadata
{
	using System;
	using System.IO;

	//=========================================================================
	//
	//	ConstantTable Class
	//		
	/// <summary>
	/// The <c>ConstantTable</c> class represents the 'Constant' MetaData table.
	/// </summary>
	public class ConstantTable
	{
		//---------------------------------------------------------------------
		//	Methods
		//---------------------------------------------------------------------
		#region Methods

		#region public static void ApplyConstantTable(Assembly asm, Metadata reader)
		/// <summary>
		///  Applies the 'Constant' table to the specified <see cref="Assembly"/> instance.
		/// </summary>
		/// <param name="asm">The assembly to reference when searching for tables.</param>
		/// <param name="reader">The reader that contains the 'Constant' table.</param>
		public static void ApplyConstantTable(Assembly asm, Metadata reader)
		{
			MetadataTableCursor cursor = reader.GetCursor(MetadataTables.Constant);

			if (cursor == null)
				return;

			while (!cursor.EOF)
			{
				// The blob is read from the metadata's own blob heap; its meaning depends on the
				// element type.
				ElementType.ElementTypes eltype = (ElementType.ElementTypes)cursor.GetUInt8("Type");
				CodedToken token = cursor.GetCodedToken("Parent");
				byte[] blobValue = cursor.GetBlob("Value", reader.BlobHeap);

				// HasConstant can only name Field, Param or Property, so any other table means a
				// bad Parent.
				switch(token.TableRef)
				{
					case MetadataTables.Param:
					{
						Param param = asm.TypeDefs.GetParam(token.Rid);

						if(param == null)
							throw new InvalidMetadataException(cursor, MessageTable.Messages.UnresolvedParent);

						param.Constant = new Constant(eltype, blobValue);
						break;
					}
					case MetadataTables.Field:
					{
						Field field = asm.TypeDefs.LookupField(token.Rid);

						if(field == null)
							throw new InvalidMetadataException(cursor, MessageTable.Messages.UnresolvedParent);

						field.Constant = new Constant(eltype, blobValue);
						break;
					}
					case MetadataTables.Property:
					{
						Property property = asm.TypeDefs.GetProperty(token.Rid);

						if(property == null)
							throw new InvalidMetadataException(cursor, MessageTable.Messages.UnresolvedParent);

						property.Constant = new Constant(eltype, blobValue);
						break;
					}
					default:
						throw new InvalidMetadataException(cursor, MessageTable.Messages.UnresolvedParent);
				}

				cursor.Next();
			}
		}
		#endregion

		#region public static void WriteConstantTable(Assembly asm, MetadataTableLayout layout, BlobHeap heapBlobs, BinaryWriter writer)
		/// <summary>
		///  Writes the corresponding rows from the 'Constant' table from the specified 
		///  <see cref="Assembly"/> instance.
		/// </summary>
		/// <param name="asm">The assembly to reference when searching for tables.</param>
		/// <param name="layout">The corresponding layout to use.</param>
		/// <param name="heapBlobs">The blob heap to insert the blobs into.</param>
		/// <param name="writer">The stream to write to.</param>
		public static void WriteConstantTable(Assembly asm, MetadataTableLayout layout, BlobHeap heapBlobs, BinaryWriter writer)
		{
			// For each type the order is params, then fields, then properties, and
			// GetConstantTableRows must count the same set of items.
			foreach(TypeDef typedef in asm.TypeDefs)
			{
				foreach(Method method in typedef.Methods)
				{
					foreach(Param param in method.Params)
					{
						if(param.Constant != null)
						{
							object[] aob = new object[] {
															(byte)param.Constant.ElementType,
															new CodedToken(param.Rid, MetadataTables.Param, CodedTokenTypes.HasConstant),
															(uint)heapBlobs.InsertBlob(param.Constant.Value)};

							layout.WriteRow(aob, writer);
						}
					}
				}

				foreach(Field field in typedef.Fields)
				{
					if(field.Constant != null)
					{
						object[] aob = new object[] {
														(byte)field.Constant.ElementType,
														new CodedToken(field.Rid, MetadataTables.Field, CodedTokenTypes.HasConstant),
														(uint)heapBlobs.InsertBlob(field.Constant.Value)};

						layout.WriteRow(aob, writer);
					}
				}

				foreach(Property property in typedef.Properties)
				{
					if(property.Constant != null)
					{
						object[] aob = new object[] {
														(byte)property.Constant.ElementType,
														new CodedToken(property.Rid, MetadataTables.Property, CodedTokenTypes.HasConstant),
														(uint)heapBlobs.InsertBlob(property.Constant.Value)};

						layout.WriteRow(aob, writer);
					}
				}
			}
		}
		#endregion

		#region public static uint GetConstantTableRows(Assembly asm)
		/// <summary>
		/// Returns the number of rows that will be emitted to the 'Constant' 
		/// table from the specified <see cref="Assembly"/> instance.
		/// </summary>
		/// <param name="asm">The assembly to reference.</param>
		public static uint GetConstantTableRows(Assembly asm)
		{
			uint ul = 0;

			// This count must match what WriteConstantTable emits, since it sets the table size
			// before the rows are written.
			foreach(TypeDef typedef in asm.TypeDefs)
			{
				foreach(Method method in typedef.Methods)
				{
					foreach(Param param in method.Params)
					{
						if(param.Constant != null)
						{
							ul++;
						}
					}
				}

				foreach(Field field in typedef.Fields)
				{
					if(field.Constant != null)
					{
						ul++;
					}
				}

				foreach(Property property in typedef.Properties)
				{
					if(property.Constant != null)
					{
						ul++;
					}
				}
			}
			
			return(ul);
		}
		#endregion


		#endregion
	}
}
