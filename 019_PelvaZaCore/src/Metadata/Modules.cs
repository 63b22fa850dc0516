/*
 * Keeps the Module table rows as a list, either loaded from metadata with rids taken from row
 * positions or added directly. AssignRids numbers them from 1 in list order, and Write emits each
 * module's row in that same order.
 */
using System.Collections;
using System.IO;
using System.Text;
namespace PelvaZa.Core.Metadata
{
  public class Modules : IEnumerable
  {
    protected ArrayList _aModules;

    public uint Count
    {
      get
      {
        return (uint)_aModules.Count;
      }
    }

    public Module this[int i]
    {
      get
      {
        return (Module)_aModules[i];
      }
    }

    public Modules()
    {
      _aModules = new ArrayList();
    }

    public Modules(Metadata reader) : this()
    {
      MetadataTableCursor cursor = reader.GetCursor(MetadataTables.Module);
      if (cursor == null)
        return;
      for (; !cursor.EOF; cursor.Next())
      {
        // Strings and GUIDs are resolved from their heaps as each row is read.
        Module module = new Module(cursor.GetUInt16("Generation"),
          cursor.GetString("Name", reader.StringsHeap),
          cursor.GetGuid("Mvid", reader.GuidHeap),
          cursor.GetGuid("EncId", reader.GuidHeap),
          cursor.GetGuid("EncBaseId", reader.GuidHeap)
        );
        _aModules.Add(module);
        // The rid is the cursor's row position, set after the module is already in the list.
        module.Rid = cursor.Position;
      }

    }

    public void Add(Module m)
    {
      _aModules.Add(m);
    }

    public Module LookupModule(uint ulRid)
    {
      // Linear search by rid; returns null when no module carries it, which includes directly
      // added modules before rids are assigned, since their rid is still 0.
      foreach (Module module in _aModules)
      {
        if (module.Rid == ulRid)
          return module;
      }

      return null;
    }

    public void AssignRids()
    {
      // Three modules, for example, get rids 1, 2 and 3.
      for (int i = 0; i < _aModules.Count; i++)
        ((Module)_aModules[i]).Rid = (uint) i+1;  
    }

    public void Write(MetadataTableLayout layout, StringHeap heapStrings, GuidHeap heapGuids, BinaryWriter writer)
    {
      foreach (Module module in _aModules)
      {
        module.Write(layout, heapStrings, heapGuids, writer);
      }
    }

    public IEnumerator GetEnumerator()
    {
      return _aModules.GetEnumerator();
    }

  }
}
