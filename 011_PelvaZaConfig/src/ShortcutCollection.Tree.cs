/*
 * Holds the child nodes of one shortcut or, with no owner, the top level of a layer's shortcut
 * tree, where Desktop, Programs Menu and SendTo sit at fixed positions 0, 1 and 2. Path lookup
 * starts from one of those three through a token or a Shortcuts prefix, then walks child names and
 * can create missing folders. Mutating methods other than the indexer setter mark the layer's
 * configuration as changed. Copying, enumeration, loading, saving and sorting recurse through each
 * node's Children.
 */
using System.Collections.Generic;
using System.Xml;

namespace PelvaZa.Config
{
  public sealed partial class ShortcutCollection : IEnumerable<Shortcut>
  {
    private readonly List<Shortcut> _listShortcuts = new List<Shortcut>();

    public Layer Layer
    {
      get
      {
        return _layer;
      }
    }
    private Layer _layer;

    public Shortcut Owner
    {
      get
      {
        return _owner;
      }
    }
    private Shortcut _owner;

    public ShortcutCollection(Layer layer, Shortcut owner)
    {
      _layer = layer;
      _owner = owner;
    }

    public Shortcut this[int iIndex]
    {
      get
      {
        return _listShortcuts[iIndex];
      }
      // Replacing an entry here does not mark the configuration as changed.
      set
      {
        _listShortcuts[iIndex] = value;
      }
    }

    public void Add(Shortcut item)
    {
      _layer.Config.MarkChanged();
      _listShortcuts.Add(item);
    }

    public void AddRange(IEnumerable<Shortcut> collection)
    {
      _layer.Config.MarkChanged();
      _listShortcuts.AddRange(collection);
    }

    public void Clear()
    {
      if (_listShortcuts.Count > 0)
      {
        _listShortcuts.Clear();
        _layer.Config.MarkChanged();
      }
    }

    public bool Contains(Shortcut item)
    {
      return _listShortcuts.Contains(item);
    }

    public int Count
    {
      get { return _listShortcuts.Count; }
    }

    public void Insert(int index, Shortcut item)
    {
      _listShortcuts.Insert(index, item);
      _layer.Config.MarkChanged();
    }

    public bool Remove(Shortcut item)
    {
      _layer.Config.MarkChanged();
      return _listShortcuts.Remove(item);
    }

    public int CountSubDirs
    {
      get
      {
        int iCount = 0;
        foreach (Shortcut shortcut in this)
        {
          if (shortcut.Folder)
            iCount++;
        }
        return iCount;
      }
    }

    /// <summary>
    /// Counts direct children that are not folders: the total count minus CountSubDirs.
    /// </summary>
    public int CountShortcuts
    {
      get
      {
        return Count - CountSubDirs;
      }
    }

    /// <summary>
    /// Prunes bottom-up. Each folder's own children are cleared first, so a folder holding only
    /// empty folders ends up empty and is removed as well. Non-folder entries stay.
    /// </summary>
    public void ClearEmptyFolders()
    {
      List<Shortcut> items = new List<Shortcut>();

      foreach (Shortcut shortcut in this)
      {
        if (shortcut.Folder)
        {
          shortcut.Children.ClearEmptyFolders();
          if (shortcut.Children.Count == 0)
          {
            items.Add(shortcut);
          }
        }
      }

      foreach (Shortcut shortcut in items)
      {
        Remove(shortcut);
      }
    }

    public Shortcut GetNodeFromPath(string sFullPath, bool fCreate)
    {
      string[] asPath = sFullPath.Split(new[] { '\\' }, System.StringSplitOptions.RemoveEmptyEntries);
      int iStartIndex = 0;

      Shortcut parent = _owner;
      if (parent == null)
      {
        switch (asPath[0])
        {
          case "@DESKTOP@":
          case "@DESKTOPCOMMON@":
          case Desktop:
            parent = _listShortcuts[DesktopIndex];
            iStartIndex = 1;
            break;

          case "@PROGRAMS@":
          case "@PROGRAMSCOMMON@":
          case ProgramsMenu:
            parent = _listShortcuts[ProgramsMenuIndex];
            iStartIndex = 1;
            break;

          case "@SENDTO@":
          case "@SENDTOCOMMON@":
          case SendTo:
            parent = _listShortcuts[SendToIndex];
            iStartIndex = 1;
            break;

          // Shortcuts\Desktop and similar paths skip two parts. Shortcuts alone, or an unknown
          // second part, yields null.
          case Shortcuts:
            {
              // We're visiting the MY folder - we support toplevel paths like "Shortcuts\<something>\" though, so 
              // work out which...
              if (asPath.Length <= 1)
                return null;
              iStartIndex = 2;
              switch (asPath[1])
              {
                case Desktop:
                  parent = _listShortcuts[DesktopIndex];
                  break;

                case ProgramsMenu:
                  parent = _listShortcuts[ProgramsMenuIndex];
                  break;

                case SendTo:
                  parent = _listShortcuts[SendToIndex];
                  break;

                default:
                  return null;
              }
            }
            break;
          default:
            return null;
        }
      }

      // A path that names only the root folder returns that folder itself.
      if (asPath.Length == iStartIndex)
        return parent;

      Shortcut cur = parent;

      for (int i = iStartIndex; i < asPath.Length; i++)
      {
        bool fFound = false;
        for (int j = 0; j < cur.Children.Count; j++)
        {
          Shortcut o = cur.Children[j];
          // A matching non-folder that is not the last part is passed over, and the search
          // continues among the remaining siblings.
          if (string.Compare(asPath[i], o.Filename, true) == 0)
          {
            if (i == asPath.Length - 1)
            {
              // Got the final component in the path.
              return o;
            }
            else if (o.Folder)
            {
              cur = o;
              fFound = true;
              break;
            }
          }
        }
        if (!fFound)
        {
          if (fCreate)
          {
            Shortcut newo = new Shortcut(_layer, cur);
            newo.Filename = asPath[i];
            newo.Folder = true;
            cur.Children.Add(newo);
            cur = newo;
          }
          else
          {
            // Bad path
            return null;
          }
        }
      }
      return cur;
    }

    /// <summary>
    /// These are the placeholder tokens GetNodeFromPath accepts as a first path part.
    /// </summary>
    public static readonly List<string> SnapTokens =
      new List<string>(new[]
                         {
                           "@DESKTOP@",
                           "@DESKTOPCOMMON@",
                           "@PROGRAMS@",
                           "@PROGRAMSCOMMON@",
                           "@SENDTO@",
                           "@SENDTOCOMMON@"
                         });

    public ShortcutCollection CreateCopy(Layer layer)
    {
      return _CreateCopy(layer, null);
    }

    /// <summary>
    /// Makes a recursive deep copy. Each new node receives the old node's values through
    /// CopyMembers and a copy of its children built with the new node as their parent, so parents
    /// in the copy point into the copy.
    /// </summary>
    private ShortcutCollection _CreateCopy(Layer layer, Shortcut newParent)
    {
      ShortcutCollection copy = new ShortcutCollection(layer, newParent);
      foreach (Shortcut shortcut in this)
      {
        Shortcut newShortcut = new Shortcut(layer, newParent);
        shortcut.CopyMembers(newShortcut);
        newShortcut.Children.AddRange(shortcut.Children._CreateCopy(layer, newShortcut));
        copy.Add(newShortcut);
      }
      return copy;
    }

    public const string Shortcuts = "Shortcuts";
    public const string Desktop = "Desktop";
    public const string ProgramsMenu = "Programs Menu";
    public const string SendTo = "SendTo";

    private const int DesktopIndex = 0;
    private const int ProgramsMenuIndex = 1;
    private const int SendToIndex = 2;

    /// <summary>
    /// Yields depth first in pre-order, so each node comes before all of its descendants.
    /// </summary>
    public IEnumerable<Shortcut> GetAllShortcuts()
    {
      foreach (Shortcut shortcut in this)
      {
        yield return shortcut;

        // Now also yield children, if any.
        foreach (Shortcut subshortcut in shortcut.Children.GetAllShortcuts())
        {
          yield return subshortcut;
        }
      }
    }

    /// <summary>
    /// Under a parent, every loaded node is appended. At the top level, nodes named Desktop,
    /// Programs Menu or SendTo replace the entry at their fixed index, so the list must already
    /// hold at least three entries; other names are dropped. The first end element, the closing tag
    /// of this collection, ends the loop.
    /// </summary>
    public void Load(XmlTextReader reader, Shortcut parent)
    {
      // Empty element? Just bail out.
      if (reader.IsEmptyElement)
        return;

      while (reader.Read())
      {
        if (reader.NodeType == XmlNodeType.Element)
        {
          Shortcut shortcut = new Shortcut(_layer, parent);
          shortcut.Load(reader, "");
          if (parent != null)
          {
            Add(shortcut);
          }
          else
          {
            if (shortcut.Filename == Desktop)
              _listShortcuts[DesktopIndex] = shortcut;
            else if (shortcut.Filename == ProgramsMenu)
              _listShortcuts[ProgramsMenuIndex] = shortcut;
            else if (shortcut.Filename == SendTo)
              _listShortcuts[SendToIndex] = shortcut;
          }
        }
        else
          if (reader.NodeType == XmlNodeType.EndElement)
          {
            break;
          }
      }
    }

    public void Save(XmlTextWriter writer)
    {
      foreach (Shortcut shortcut in this)
      {
        shortcut.Save(writer);
      }
    }

    /// <summary>
    /// Folders come before shortcuts and names compare ignoring case. Each child then sorts its own
    /// children.
    /// </summary>
    internal void Sort()
    {
      _listShortcuts.Sort(new SortComparer());

      // Also, sort the children
      foreach (Shortcut shortcut in this)
      {
        shortcut.Sort();
      }
    }

    public IEnumerator<Shortcut> GetEnumerator()
    {
      return _listShortcuts.GetEnumerator();
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
      return _listShortcuts.GetEnumerator();
    }
  }
}
