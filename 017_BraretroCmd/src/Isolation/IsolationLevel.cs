namespace Braretro.Cmd.Isolation
{
    /// <summary>
    /// The isolation a container runs with. The first three share their values with the
    /// configuration's BraretroExeOutputOptions.IsolationLevel; None runs on the clean base image.
    /// </summary>
    public enum IsolationLevel
    {
        Full = 0,
        WriteCopy = 1,
        Merge = 2,
        None = 3,
    }

    /// <summary>Values shared with BraretroExeOutputOptions.IsolationOption.</summary>
    [System.Flags]
    public enum IsolationOption
    {
        None = 0,
        MergeUser = 1,
    }
}
