using System;
using System.Collections.Generic;

namespace PelvaZa.Config
{
  public sealed partial class ShortcutCollection
  {
    /// <summary>
    /// Orders folders ahead of plain shortcuts, then by name ignoring case, so the tree lists
    /// subfolders first.
    /// </summary>
    private class SortComparer : IComparer<Shortcut>
    {
      public int Compare(Shortcut x, Shortcut y)
      {
        // Folders become before files 
        if (x.Folder && !y.Folder)
          return -1;
        if (!x.Folder && y.Folder)
          return 1;

        // If both of the same type, sort on their filenames.
        return StringComparer.OrdinalIgnoreCase.Compare(x.Filename, y.Filename);
      }
    }
  }
}
