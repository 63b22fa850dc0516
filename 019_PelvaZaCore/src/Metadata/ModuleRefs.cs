/*
 * Holds the ModuleRef table as a list, either read from metadata with each rid taken from its row
 * or built up by name lookup. AssignRids renumbers the list before writing, and WriteModuleRefs
 * emits one name row per entry in the same order.
 */
using System.Collections;
using System.IO;
namespace PelvaZa.Core.Metadata
{
  public class ModuleRefs 
  {
		protected ArrayList _arefs;

    public uint Count
    {
      get
      {
        return (uint) _arefs.Count;
      }
    }

    public ModuleRefs()
    {
			_arefs = new ArrayList();
    }

    public ModuleRefs(Metadata reader) : this()
    {
      MetadataTableCursor cursor = reader.GetCursor(MetadataTables.ModuleRef);
      if (cursor == null)
        return;
      for (; !cursor.EOF; cursor.Next())
      {
        ModuleRef mref = new ModuleRef(
          cursor.GetString("Name", reader.StringsHeap));
        // The row position becomes the rid, so loaded refs keep their table numbers until
        // AssignRids runs.
        mref.Rid = cursor.Position;
        _arefs.Add(mref);
      }

    }

    public void Add(ModuleRef mref)
    {
      _arefs.Add(mref);
    }

    public void AssignRids()
    {
      // Numbers refs 1, 2, 3 and so on in list order, matching the order in which WriteModuleRefs
      // writes them.
      uint uiRid = 1;
      foreach (ModuleRef mref in _arefs)
      {
        mref.Rid = uiRid++;
      }
    }

    public ModuleRef GetModuleRef(uint ulRid)
    {
      // Linear search; the first ref with that rid wins, and null is returned if none has it.
      foreach (ModuleRef mref in _arefs)
      {
        if (mref.Rid == ulRid)
          return mref;
      }

      return null;
    }

    public ModuleRef GetModuleRef(string sName)
    {
      foreach (ModuleRef mref in _arefs)
      {
        if (mref.Name == sName)
          return mref;
      }

      // An unknown name is added rather than failing; the new ref keeps rid 0 until AssignRids
      // runs.
      ModuleRef newref = new ModuleRef(sName);
      _arefs.Add(newref);

      return newref;

    }

    public void WriteModuleRefs(MetadataTableLayout layout, StringHeap heapStrings, BinaryWriter writer)
    {
      foreach (ModuleRef mref in _arefs)
      {
        layout.WriteRow(new object[] { heapStrings.InsertString(mref.Name) }, writer);
      }
    }

  }
}
