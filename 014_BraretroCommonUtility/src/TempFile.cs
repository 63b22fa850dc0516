using System;
using System.IO;

namespace Braretro.Common.Utility;

public class TempFile : IDisposable
{
    public string FilePath { get; private set; }

    public TempFile()
    {
        // GetTempFileName creates an empty file, so the path already exists on disk.
        FilePath = Path.GetTempFileName();
    }

    /// <summary>Guards a file made elsewhere: it is deleted on Dispose.</summary>
    public TempFile(string filePath)
    {
        FilePath = filePath;
    }

    public void Dispose()
    {
        if (LongFile.FileExists(FilePath))
        {
            LongFile.DeleteFile(FilePath, true);
        }
    }
}
