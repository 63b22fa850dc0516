/*
 * Holds the ProgId entries of one layer and reports each add, remove or non-empty clear to the
 * layer's configuration as a change. ProgIds are read from and written to XML one element at a
 * time. They can be deep-copied into another layer together with their verbs and icons. Sorting
 * orders them by name before each ProgId sorts its own content.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace PelvaZa.Config
{
  public sealed class ProgIdCollection : IEnumerable<ProgId>
  {
    private readonly List<ProgId> _listProgIds = new List<ProgId>();

    public Layer Layer
    {
      get
      {
        return _layer;
      }
    }
    private Layer _layer;

    public ProgIdCollection(Layer layer)
    {
      _layer = layer;
    }

    public void Add(ProgId item)
    {
      _layer.Config.MarkChanged();
      _listProgIds.Add(item);
    }

    public void Clear()
    {
      if (_listProgIds.Count > 0)
      {
        _listProgIds.Clear();
        _layer.Config.MarkChanged();
      }
    }

    public bool Contains(ProgId item)
    {
      return _listProgIds.Contains(item);
    }

    public int Count
    {
      get
      {
        return _listProgIds.Count;
      }
    }

    public bool Remove(ProgId item)
    {
      _layer.Config.MarkChanged();
      return _listProgIds.Remove(item);
    }

    /// <summary>
    /// Returns the first ProgId whose name matches without regard to case, or null when none does.
    /// </summary>
    public ProgId GetFromName(string sProgIdName)
    {
      foreach (ProgId progId in this)
      {
        if (String.Compare(progId.Name, sProgIdName, true) == 0)
        {
          return progId;
        }
      }
      return null;
    }

    /// <summary>
    /// Builds fresh ProgIds bound to the target layer and gives each copied verb the new ProgId as
    /// its parent. Adding them through Add marks the target layer's configuration as changed.
    /// </summary>
    public ProgIdCollection CreateCopy(Layer layer)
    {
      ProgIdCollection copy = new ProgIdCollection(layer);
      foreach (ProgId progId in this)
      {
        ProgId newProgId = new ProgId(layer);
        newProgId.Description = progId.Description;
        newProgId.UrlProtocol = progId.UrlProtocol;

        foreach (Verb verb in progId.Verbs)
        {
          newProgId.Verbs.Add(verb.Copy(layer, newProgId));
        }

        newProgId.Name = progId.Name;
        if (progId.ResourceIcon != null)
          newProgId.ResourceIcon = progId.ResourceIcon.Copy();

        copy.Add(newProgId);
      }
      return copy;
    }

    /// <summary>
    /// Empty ProgIds are gathered first and removed afterwards, because removing from the list
    /// while enumerating it would make the enumerator throw.
    /// </summary>
    public void ClearEmptyProgIds()
    {
      List<ProgId> emptyProgIds = new List<ProgId>();
      foreach (ProgId progId in this)
      {
        if (progId.Verbs.Count == 0)
        {
          emptyProgIds.Add(progId);
        }
      }

      foreach (ProgId progId in emptyProgIds)
      {
        Remove(progId);
      }
    }

    /// <summary>
    /// Each child element becomes a ProgId that loads itself from the reader. The first end element
    /// reached ends the section.
    /// </summary>
    public void Load(XmlTextReader reader)
    {
      // Empty element? Just bail out.
      if (reader.IsEmptyElement)
        return;

      while (reader.Read())
      {
        if (reader.NodeType == XmlNodeType.Element)
        {
          ProgId id = new ProgId(_layer);
          id.Load(reader);
          Add(id);
        }
        else if (reader.NodeType == XmlNodeType.EndElement)
        {
          break;
        }
      }
    }

    public void Save(XmlTextWriter writer)
    {
      foreach (ProgId progId in this)
      {
        progId.Save(writer);
      }
    }

    /// <summary>
    /// Orders by name ignoring case, then lets each ProgId sort its own content.
    /// </summary>
    internal void Sort()
    {
      _listProgIds.Sort(new SortComparer());

      // Also, sort the children
      foreach (ProgId progId in this)
      {
        progId.Sort();
      }
    }

    private class SortComparer : IComparer<ProgId>
    {
      public int Compare(ProgId x, ProgId y)
      {
        return StringComparer.OrdinalIgnoreCase.Compare(x.Name, y.Name);
      }
    }

    public IEnumerator<ProgId> GetEnumerator()
    {
      return _listProgIds.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return _listProgIds.GetEnumerator();
    }
  }
}
