/*
 * Represents one parameter row with its flags, sequence number and name, and also carries an
 * optional constant, marshaling descriptor and custom attributes for that parameter.
 */
using System;
using System.IO;
namespace PelvaZa.Core.Metadata
{

  public class Param : IHaveCustomAttribs
  {
    protected uint _ulRid;
    protected ushort _uiFlags;
    protected ushort _uiSeq;
    protected string _sName;

    protected Constant _constant;
    protected FieldMarshal _marshal;
    protected CustomAttributeList _attribs;

    public uint Rid
    {
      get
      {
        return _ulRid;
      }
      set
      {
        _ulRid = value;
      }
    }

    /// <summary>
    /// Flags and Seq are fixed at construction; only the name, rid and attached items can change
    /// later.
    /// </summary>
    public ushort Flags
    {
      get
      {
        return _uiFlags;
      }
    }

    public ushort Seq
    {
      get
      {
        return _uiSeq;
      }
    }

    public string Name
    {
      get
      {
        return _sName;
      }
      set
      {
        _sName = value;
      }
    }

    public Constant Constant
    {
      get
      {
        return _constant;
      }
      set
      {
        _constant = value;
      }
    }

    public FieldMarshal FieldMarshal
    {
      get
      {
        return _marshal;
      }
      set
      {
        _marshal = value;
      }
    }

    public CustomAttributeList CustomAttributeList
    {
      get
      {
        return _attribs;
      }
    }

    public Param(ushort uiFlags, ushort uiSeq, string sName)
    {
      _uiFlags = uiFlags;
      _uiSeq = uiSeq;
      _sName = sName;
      _attribs = new CustomAttributeList();
    }

    /// <summary>
    /// Writes only Flags, Sequence and the name's string heap index; the rid is not written, and
    /// the constant, marshaling and attributes are not part of this row.
    /// </summary>
    public void Write(MetadataTableLayout layout, StringHeap heapStrings, BinaryWriter writer)
    {
      object[] aRow = new object[] { _uiFlags, _uiSeq, heapStrings.InsertString(_sName) };
      layout.WriteRow(aRow, writer);
    }

  }

}
