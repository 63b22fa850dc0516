using System.Collections.Generic;

namespace Braretro.Cmd.Commands.Diff
{
    /// <summary>
    /// A sandbox store walked by DiffProcessor; every path is relative to the store's root.
    /// </summary>
    internal interface Tree
    {
        IEnumerable<string> GetDeletedItems(string path);
        IEnumerable<string> GetSubNodes(string path);
        IEnumerable<string> GetLeaves(string path);
    }

    internal enum TreeType
    {
        FileSystem,
        Registry
    }

    /// <summary>
    /// Numbered as Change.TypeString's letters: X, A, C, D. Default is how inspect shows an
    /// image's own entries (as added).
    /// </summary>
    public enum ChangeType
    {
        Hide,
        Added,
        Changed,
        Deleted,
        Unchanged,
        Default = Added
    }
}
