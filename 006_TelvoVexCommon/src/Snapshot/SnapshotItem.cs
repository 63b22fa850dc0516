using System;

namespace TelvoVex.Common.Snapshot
{
    /// <summary>
    /// One captured file, folder, key, value or variable. Its full path is the parent's full path
    /// and its name joined by a backslash; an item without a parent has its name as full path.
    /// </summary>
    public abstract class SnapshotItem
    {
        protected SnapshotItem(SnapshotItem parent, String name)
        {
            Parent = parent;
            Name = name;
            FullPath = parent == null ? name : parent.FullPath + @"\" + name;
        }

        public SnapshotItem Parent { get; private set; }
        public String Name { get; private set; }
        public String FullPath { get; private set; }
        public Boolean IsContainer { get; set; }
        public Boolean IsRoot { get; set; }

        /// <summary>True when the other item of the same path holds the same content.</summary>
        public abstract Boolean ContentsEqual(SnapshotItem item);
    }
}
