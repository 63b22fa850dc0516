namespace PelvaZa.Core.Metadata
{
	using System.IO;

	//=========================================================================
	//
	//	ClassLayout Class
	//		
	/// <summary>
	/// The <c>ClassLayout</c> class represents the 'ClassLayout' MetaData table.
	/// </summary>
	public class ClassLayout
	{
		//---------------------------------------------------------------------
		//	Methods
		//---------------------------------------------------------------------
		#region Methods

		#region public static void ApplyClassLayout(Assembly asm, Metadata reader)
		/// <summary>
		///  Applies the 'ClassLayout' table to the specified <see cref="Assembly"/> instance.
		/// </summary>
		/// <param name="asm">The assembly to reference when searching for tables.</param>
		/// <param name="reader">The reader that contains the 'ClassLayout' table.</param>
		public static void ApplyClassLayout(Assembly asm, Metadata reader)
		{
			// A null cursor means the image has no ClassLayout table, so there is nothing to
			// apply.
			MetadataTableCursor cursor = reader.GetCursor(MetadataTables.ClassLayout);

			if (cursor == null)
				return;

			while (!cursor.EOF)
			{
				ushort	ulPackingSize = cursor.GetUInt16("PackingSize");
				uint	ulClassSize = cursor.GetUInt32("ClassSize");
				// Parent is a TypeDef row number, and the row must already be loaded or the image
				// is rejected.
				uint	ulRidParent = cursor.GetRid("Parent");
			
				TypeDef typedef = asm.TypeDefs.GetTypeDef(ulRidParent);

				if(typedef == null)
					throw new InvalidMetadataException(cursor, MessageTable.Messages.UnresolvedTypeDef);

				// Adjust this type def.
				typedef.HasLayout = true;
				typedef.PackingSize = ulPackingSize;
				typedef.ClassSize = ulClassSize;

				cursor.Next();
			}
		}
		#endregion

		#region public static void WriteClassLayouts(Assembly asm, MetadataTableLayout layout,BinaryWriter writer)
		/// <summary>
		///  Writes the corresponding rows from the 'ClassLayout' table from the specified 
		///  <see cref="Assembly"/> instance.
		/// </summary>
		/// <param name="asm">The assembly to reference when searching for tables.</param>
		/// <param name="layout">The corresponding layout to use.</param>
		/// <param name="writer">The stream to write to.</param>
		public static void WriteClassLayouts(Assembly asm, MetadataTableLayout layout, BinaryWriter writer)
		{
			// Rows come out in TypeDef order, so they stay sorted by Parent as long as TypeDefs
			// enumerates by ascending Rid.
			foreach(TypeDef typedef in asm.TypeDefs)
			{
				if(typedef.HasLayout)
				{
					object[] aob = new object[] {
						typedef.PackingSize,
						typedef.ClassSize,
						typedef.Rid};

					layout.WriteRow(aob, writer);
				}
			}
			
		}
		#endregion

		#region public uint GetClassLayoutRows(Assembly asm)
		/// <summary>
		/// Returns the number of rows that will be emitted to the 'ClassLayout' 
		/// table from the specified <see cref="Assembly"/> instance.
		/// </summary>
		/// <param name="asm">The assembly to reference.</param>
		public static uint GetClassLayoutRows(Assembly asm)
		{
			// This must count the same types that WriteClassLayouts writes, or the row count in
			// the table header will not match the rows emitted.
			uint ul = 0;

			foreach(TypeDef typedef in asm.TypeDefs)
			{
				if(typedef.HasLayout)
					ul++;
			}
			
			return(ul);
		}
		#endregion

		#endregion
	}
}
