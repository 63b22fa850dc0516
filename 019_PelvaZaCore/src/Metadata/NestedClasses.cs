/*
 * Records and re-emits which type definitions are nested in which. ApplyNestedClasses sets each
 * nested type's enclosing class from the NestedClass table. The row counter and the writer both
 * walk type definitions in the same order, producing one row per type that has an enclosing class.
 */
using System.IO;
namespace PelvaZa.Core.Metadata
{
  public class NestedClasses
  {
    public static void ApplyNestedClasses(Assembly assembly, Metadata reader)
    {
      MetadataTableCursor cursor = reader.GetCursor(MetadataTables.NestedClass);
      if (cursor == null)
        return;
      for (; !cursor.EOF; cursor.Next())
      {
        TypeDef typedefNested = assembly.TypeDefs.GetTypeDef(cursor.GetRid("NestedClass"));
        TypeDef typedefEnclosing = assembly.TypeDefs.GetTypeDef(cursor.GetRid("EnclosingClass"));
        // Both rids must name existing type definitions.
        if (typedefNested == null || typedefEnclosing == null)
          throw new InvalidMetadataException(cursor, MessageTable.Messages.MissingReference);

        // A type can have only one enclosing class; a second row for the same nested type is
        // rejected rather than overwriting the first.
        if (typedefNested.EnclosingClass != null)
          throw new InvalidMetadataException(cursor, MessageTable.Messages.MultipleNestedClasses);

        typedefNested.EnclosingClass = typedefEnclosing;
      }

    }

    public static uint GetNestedClassesRows(Assembly asm)
    {
      uint ulRows = 0;
      foreach (TypeDef typedef in asm.TypeDefs)
      {
        if (typedef.EnclosingClass != null)
          ulRows++;
      }
      return ulRows;
    }

    public static void WriteNestedClasses(Assembly asm, MetadataTableLayout layout, BinaryWriter writer)
    {
      foreach (TypeDef typedef in asm.TypeDefs)
      {
        if (typedef.EnclosingClass != null)
        {
          // The row holds the nested type's rid, then its enclosing type's rid, as they stand at
          // write time.
          layout.WriteRow(new object[] { typedef.Rid, typedef.EnclosingClass.Rid }, writer);
        }
      }
    }

  }
}
