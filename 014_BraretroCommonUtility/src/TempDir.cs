using System;
using System.IO;

namespace Braretro.Common.Utility;

/// <summary>
/// A TempDirectory under TempDirLocation, or at a given path itself; Dispose removes it.
/// </summary>
public class TempDir : TempDirectory
{
    public static string TempDirLocation => System.IO.Path.GetTempPath();

    public TempDir() : base(TempDirLocation)
    {
    }

    public TempDir(string path) : base(path, true)
    {
    }

    public string Path => TempPath;

    /// <summary>Deletes the folder now; if some of it stays (files still open), again when the process exits.</summary>
    public void DeleteFileWithProcessExitBackup()
    {
        Dispose();
        if (Directory.Exists(TempPath))
        {
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Dispose();
        }
    }
}
