/*
 * Keeps the MethodSpec table as a list whose 1-based position is each spec's rid, with a hash
 * table mapping specs to rids for optional merging of equivalent ones. The reading constructor
 * fills it from the metadata row by row. Write emits one row per spec in list order, storing each
 * instantiation in the blob heap.
 */
using System.Collections;
using System.IO;
using ElementTypes = PelvaZa.Core.Metadata.ElementType.ElementTypes;
using PelvaZa.Core.Util;
namespace PelvaZa.Core.Metadata
{
  public class MethodSpecs
  {
    protected ArrayList _aMethodSpecs;
    /// <summary>
    /// Maps a spec to its rid; only inserts made with duplicate detection add entries.
    /// </summary>
    protected Hashtable _hashMethodSpecs;

    public uint Count
    {
      get
      {
        return (uint) _aMethodSpecs.Count;
      }
    }

    public MethodSpecs()
    {
      _aMethodSpecs = new ArrayList();
      _hashMethodSpecs = new Hashtable();
    }

    public MethodSpecs(TypeDefs typedefs, TypeRefs typerefs, TypeSpecs typespecs, 
      MemberRefs memberrefs, Metadata reader) : this()
    {
      MetadataTableCursor cursor = reader.GetCursor(MetadataTables.MethodSpec);
      if (cursor == null)
        return;
      for (; !cursor.EOF; cursor.Next())
      {
        CodedToken ctkMethod = cursor.GetCodedToken("Method");

        object oMethod = null;
        // Method tokens resolve among type definitions; any other table is looked up as a member
        // reference.
        if (ctkMethod.TableRef == MetadataTables.Method)
          oMethod = typedefs.LookupMethod(ctkMethod.Rid);
        else
          oMethod = memberrefs.LookupMemberRef(ctkMethod.Rid);

        if (oMethod == null)
          throw new InvalidMetadataException(MetadataTables.MethodSpec, cursor.Position);

        MethodSpec ms = new MethodSpec(typedefs, typerefs, typespecs, oMethod,
          cursor.GetBlob("Instantiation", reader.BlobHeap));

        // Loaded rows skip duplicate detection, so every row keeps a rid equal to its row position
        // and none of them enter the hash table.
        this.Insert(ms, false);
      }

    }

    public IEnumerator GetEnumerator()
    {
      return _aMethodSpecs.GetEnumerator();
    }

    public MethodSpec LookupMethodSpec(uint ulRid)
    {
      // Rid 1 is list element 0.
      return (MethodSpec) _aMethodSpecs[(int)(ulRid-1)];
    }

    public uint Insert(MethodSpec methodspec, bool fDetectDuplicates)
    {
      if (fDetectDuplicates)
      {
        // With detection, an equivalent spec already in the hash returns its rid and nothing is
        // added. For example, into an empty list the first insert records and returns rid 1, and
        // an equivalent second insert returns 1 again.
        object oRid = _hashMethodSpecs[methodspec];
        if (oRid != null)
          return (uint) oRid;

        _hashMethodSpecs[methodspec] = (uint) (_aMethodSpecs.Count+1);
      }

      _aMethodSpecs.Add(methodspec);
      return (uint) _aMethodSpecs.Count;
    }

    public void Write(MetadataTableLayout layout, BlobHeap heapBlobs, TypeSpecs typespecs, BinaryWriter writer)
    {

      foreach (MethodSpec ms in _aMethodSpecs)
      {
        object[] aRow;
        CodedToken ctkMethod;
        // The coded token points at the definition's row when one is held, otherwise at the member
        // reference's row.
        if (ms.Method != null)
          ctkMethod = new CodedToken(ms.Method.Rid, MetadataTables.Method, CodedTokenTypes.MethodDefOrRef);
        else
          ctkMethod = new CodedToken(ms.MemberRef.Rid, MetadataTables.MemberRef, CodedTokenTypes.MethodDefOrRef);
        // The second column is the blob heap index of the serialized instantiation.
        aRow = new object[] { ctkMethod,
          heapBlobs.InsertBlob(PelvaZa.Core.Util.Util.WriterToBlob(typespecs, new PelvaZa.Core.Util.Util.BinaryWriterDelegate(ms.Instantiation.Write)))
        };
        layout.WriteRow(aRow, writer);

      }
    }
  }
}
