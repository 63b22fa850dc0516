/*
 * Holds a method's parameter rows in load or insertion order. The reading constructor takes the
 * given number of consecutive Param rows from the cursor. Every inserted parameter is also
 * registered in the assembly's index, reached through the owning method.
 */
using PelvaZa.Core.Util;
using System;
using System.Collections;
using System.IO;
namespace PelvaZa.Core.Metadata
{
  public class Params : IEnumerable
  {
    protected Method _method;
    protected ArrayList _aParams;


    public uint Count
    {
      get
      {
        return (uint)_aParams.Count;
      }
    }

    public Param this[int i]
    {
      get
      {
        return (Param)_aParams[i];
      }
    }

    public IEnumerator GetEnumerator()
    {
      return _aParams.GetEnumerator();
    }

    public Param GetParam(int i)
    {
      return (Param)_aParams[i];
    }

    public void Insert(Param p)
    {
      // Requires the method to be attached through its Methods collection to a type and assembly,
      // since the index is found along that chain.
      _method.Methods.TypeDef.TypeDefs.Assembly.Idx.IndexParam(p);
      _aParams.Add(p);
    }

    public Params(Method method, uint ulParamCount, StringHeap heapStrings, MetadataTableCursor cursor)
    {
      _method = method;
      _aParams = new ArrayList();

      // The cursor must already sit on the method's first parameter row and is advanced past each
      // row read; a count of 2 starting at row 5 reads rows 5 and 6 and leaves the cursor at row
      // 7.
      for (; ulParamCount>0; ulParamCount--)
      {
        Param param = new Param(cursor.GetUInt16("Flags"),
          cursor.GetUInt16("Sequence"),
          cursor.GetString("Name", heapStrings));
        // The rid is the row position within the Param table.
        param.Rid = cursor.Position;
        Insert(param);
        cursor.Next();
      }
 
    }

    public void Write(MetadataTableLayout layout, StringHeap heapStrings, BinaryWriter writer)
    {
      foreach (Param p in _aParams)
      {
        p.Write(layout, heapStrings, writer);
      }
    }
  }
}
