namespace Braretro.Common.Utility.Delta
{
    /// <summary>
    /// Stored as the item's leading byte.
    /// </summary>
    public enum EditScriptItemType : byte
    {
        Copy = 1,
        Insert = 2
    }
}
