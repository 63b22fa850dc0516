#region Using Directives

using System;

#endregion

namespace PelvaZa.Platform
{
    /// <summary>
    /// Defines the access permissions for the corresponding file mapping.
    /// </summary>
    [Flags]
    public enum FileMapAccess : uint
    {
        /// <summary>
        /// The values are combined as bit flags; AllAccess already includes the Copy, Write and
        /// Read bits.
        /// </summary>
        Copy = 0x01,
        Write = 0x02,
        Read = 0x04,
        AllAccess = 0xF001F,
    }
}
