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

    public void Dispose()
    {
        if (LongFile.FileExists(FilePath))
        {
            LongFile.DeleteFile(FilePath, true);
        }
    }
}
