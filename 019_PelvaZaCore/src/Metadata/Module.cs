/*
 * Represents one row of the Module table, with its generation, name, module id and
 * edit-and-continue ids, plus its custom attributes, and writes itself back as a row.
 */
using System;
using System.IO;
namespace PelvaZa.Core.Metadata
{
  public class Module : IHaveCustomAttribs
  {
    /// <summary>
    /// Not set by the constructor; the owning collection assigns it from the row position or by
    /// numbering.
    /// </summary>
    public uint Rid;
    public ushort Generation;
    public string Name;
    public Guid Mvid;
    public Guid EncId;
    public Guid EncBaseId;
    protected CustomAttributeList _attribs;


    public CustomAttributeList CustomAttributeList
    {
      get
      {
        return _attribs;
      }
    }

    public Module(ushort uiGeneration, string sName, Guid guidMvid, Guid guidEncId, Guid guidEncBaseId)
    {
      this.Generation = uiGeneration;
      this.Name = sName;
      this.Mvid = guidMvid;
      this.EncId = guidEncId;
      this.EncBaseId = guidEncBaseId;
      _attribs = new CustomAttributeList();
    }

    public void Write(MetadataTableLayout layout, StringHeap heapStrings, GuidHeap heapGuids, BinaryWriter writer)
    {
      // Column order is Generation, Name, Mvid, EncId, EncBaseId, with the strings and GUIDs
      // replaced by their heap indexes.
      object[] oRow = new object[] { this.Generation, heapStrings.InsertString(this.Name),
          heapGuids.InsertGuid(this.Mvid), heapGuids.InsertGuid(this.EncId), heapGuids.InsertGuid(this.EncBaseId)
        };
      layout.WriteRow(oRow, writer);
    }

  }

}
