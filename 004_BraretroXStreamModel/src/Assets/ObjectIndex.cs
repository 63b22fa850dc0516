/*
 * Indexes named page ranges in two ways: a dictionary keyed by name serves counting, saving and
 * enumeration, and a list sorted by StartPage serves page lookups. Add fills both and re-sorts the
 * list. Load reads a count and that many entries, then adds them in one batch so the list is
 * sorted only once.
 */
using System;
using System.Collections;
using System.IO;
using System.Collections.Generic;

namespace Braretro.XStream.Model.Assets
{
  public class ObjectIndex : IEnumerable<ObjectIndexEntry>
  {
    private Model _m;
    /// <summary>
    /// Holds one entry per name; a later entry with the same name replaces the earlier one here.
    /// </summary>
    private Dictionary<string, ObjectIndexEntry> _dictEntries;
    /// <summary>
    /// Keeps every added entry, including duplicates by name, sorted by StartPage.
    /// </summary>
    private List<ObjectIndexEntry> _lEntries;

    ////////////////////////////////////////////////////////////////////////////////////
    #region Properties

    public int Count
    {
      get { return _dictEntries.Count; }
    }

    #endregion // Properties

    ////////////////////////////////////////////////////////////////////////////////////
    #region Constructors

    public ObjectIndex(Model m)
    {
      _m = m;
      _dictEntries = new Dictionary<string, ObjectIndexEntry>();
      _lEntries = new List<ObjectIndexEntry>();
    }

    #endregion // Constructors
    ////////////////////////////////////////////////////////////////////////////////////
    #region Query

    public ObjectIndexEntry QueryPage(int iPage)
    {
      // Query all entries: it's okay, to only a few dlls are loaded
      for (int iEntry = 0; iEntry < _lEntries.Count; iEntry++)
      {
        // The scan runs in StartPage order, so where ranges overlap the entry with the lowest
        // StartPage wins.
        if (_lEntries[iEntry].ContainsPage(iPage))
        {
          return _lEntries[iEntry];
        }
      }

      return null;
    }

    #endregion // Query

    ////////////////////////////////////////////////////////////////////////////////////
    #region Entries

    public void Add(ObjectIndexEntry entry)
    {
      // Wrapped in an array so single adds share the batch path and its sort.
      Add(new ObjectIndexEntry[] { entry });
    }

    public void Add(IEnumerable<ObjectIndexEntry> lEntries)
    {
      foreach (ObjectIndexEntry e in lEntries)
      {
        _dictEntries[e.Name] = e;
        _lEntries.Add(e);
      }

      // List.Sort is not stable, so entries with equal StartPage may change their relative order.
      _lEntries.Sort(delegate(ObjectIndexEntry e1, ObjectIndexEntry e2)
      {
        return e1.StartPage.CompareTo(e2.StartPage);
      });
    }

    #endregion // Entries

    ////////////////////////////////////////////////////////////////////////////////////
    #region Load/Save

    public void Load(BinaryReader reader)
    {
      uint iCount = reader.ReadUInt32();

      List<ObjectIndexEntry> lEntries = new List<ObjectIndexEntry>();

      for (uint i = 0; i < iCount; i++)
      {
        ObjectIndexEntry entry = new ObjectIndexEntry(reader);
        lEntries.Add(entry);
      }

      Add(lEntries);
    }

    public void Save(BinaryWriter writer)
    {
      // Writes the dictionary, so only the last entry added for each name is saved.
      writer.Write((uint)_dictEntries.Count);

      foreach (ObjectIndexEntry entry in _dictEntries.Values)
      {
        entry.Save(writer);
      }
    }

    #endregion // Load/Save

    ////////////////////////////////////////////////////////////////////////////////////
    #region IEnumerable<ObjectEntry> Members

    public IEnumerator<ObjectIndexEntry> GetEnumerator()
    {
      // Enumerates the dictionary by name, not in page order.
      return _dictEntries.Values.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    #endregion // IEnumerable<ObjectEntry> Members
  }
}
