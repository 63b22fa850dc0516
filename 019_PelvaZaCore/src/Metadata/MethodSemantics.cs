/*
 * Links methods to the events and properties they serve, in both directions of the metadata
 * MethodSemantics table. ApplyMethodSemantics reads each row and resolves its method and its Event
 * or Property owner. It then stores the row's semantics flags on the method and adds the method to
 * the owner's related methods. GetMethodSemanticsRows and Write later walk every type's events,
 * then its properties, in the same order, so the count matches the rows written.
 */
using System.IO;
using ElementTypes = PelvaZa.Core.Metadata.ElementType.ElementTypes;
namespace PelvaZa.Core.Metadata
{
  public class MethodSemantics
  {
    /// <summary>
    /// Flag values of the Semantics column; a row value is cast straight to this enum, so a
    /// combination of bits is kept as it is.
    /// </summary>
    public enum SemanticAttributes
    {
      Setter = 0x0001,
      Getter = 0x0002,
      Other = 0x0004,
      AddOn = 0x0008,
      RemoveOn = 0x0010,
      Fire = 0x0020
    }

    public static void ApplyMethodSemantics(Assembly assembly, Metadata reader)
    {
      MetadataTableCursor cursor = reader.GetCursor(MetadataTables.MethodSemantics);
      if (cursor == null)
        return;
      // Rows are read in table order; when the table is absent, methods are left untouched.
      for (; !cursor.EOF; cursor.Next())
      {
        uint ulMethodRid = cursor.GetRid("Method");
        Method method = assembly.TypeDefs.LookupMethod(ulMethodRid);
        if (method == null)
          throw new InvalidMetadataException(cursor, MessageTable.Messages.MissingReference);

        CodedToken ctkAssociation = cursor.GetCodedToken("Association");
        // Rid 0 is a null token and is treated as a missing reference, like an unresolved method.
        if (ctkAssociation.Rid == 0)
          throw new InvalidMetadataException(cursor, MessageTable.Messages.MissingReference);

        switch (ctkAssociation.TableRef)
        {
          case MetadataTables.Event:
            uint ulEventRid = ctkAssociation.Rid;

            // When an EventPtr table is present, the association rid indexes that table and its
            // Ptr column gives the real Event row; without it the rid is used directly. For
            // example, association rid 2 with EventPtr row 2 holding 5 looks up event 5.
            MetadataTableCursor eventcursorPtr = reader.GetCursor(MetadataTables.EventPtr);
            if (eventcursorPtr != null)
            {
              eventcursorPtr.Seek(ctkAssociation.Rid);
              ulEventRid = eventcursorPtr.GetRid("Ptr");
            }

            Event evt = assembly.TypeDefs.LookupEvent(ulEventRid);
            // Flags are stored on the method itself, so a method named by more than one row keeps
            // the flags of the last row read.
            method.SemanticAttributes = (SemanticAttributes)cursor.GetUInt16("Semantics");
            evt.AddRelatedMethod(method);
            break;
          case MetadataTables.Property:
            uint ulPropertyRid = ctkAssociation.Rid;
            // Same indirection as for events: a PropertyPtr table, when present, maps the
            // association rid to the real Property row.
            MetadataTableCursor cursorPtrProperty = reader.GetCursor(MetadataTables.PropertyPtr);
            if (cursorPtrProperty != null)
            {
              cursorPtrProperty.Seek(ctkAssociation.Rid);
              ulPropertyRid = cursorPtrProperty.GetRid("Ptr");
            }
            Property prop = assembly.TypeDefs.LookupProperty(ulPropertyRid);
            method.SemanticAttributes = (SemanticAttributes) cursor.GetUInt16("Semantics");
            prop.AddRelatedMethod(method);
            break;
          // Any owner table other than Event or Property is rejected as a missing reference.
          default:
            throw new InvalidMetadataException(cursor, MessageTable.Messages.MissingReference);
        }

      }

    }

    public static uint GetMethodSemanticsRows(Assembly asm)
    {
      uint ulCount = 0;

      foreach (TypeDef typedef in asm.TypeDefs)
      {
        foreach (Event evt in typedef.Events)
        {
          foreach (Method method in evt.RelatedMethods)
          {
            ulCount++;
          }
        }

        foreach (Property prop in typedef.Properties)
        {
          foreach (Method method in prop.RelatedMethods)
          {
            ulCount++;
          }
        }
      }

      return ulCount;
    }

    public static void Write(Assembly asm, MetadataTableLayout layout, BinaryWriter writer)
    {

      foreach (TypeDef typedef in asm.TypeDefs)
      {
        foreach (Event evt in typedef.Events)
        {
          foreach (Method method in evt.RelatedMethods)
          {
            // Each row takes the method's stored flags and the Rid values of the method and event
            // as they stand at write time, so both must already hold their final row numbers.
            layout.WriteRow(new object[] {(ushort) method.SemanticAttributes, method.Rid,
              new CodedToken(evt.Rid, MetadataTables.Event, CodedTokenTypes.HasSemantics)},
              writer);
          }
        }

        foreach (Property prop in typedef.Properties)
        {
          foreach (Method method in prop.RelatedMethods)
          {
            layout.WriteRow(new object[] {(ushort) method.SemanticAttributes, method.Rid,
              new CodedToken(prop.Rid, MetadataTables.Property, CodedTokenTypes.HasSemantics)},
              writer);
          }
        }
      }

    }

  }
}
