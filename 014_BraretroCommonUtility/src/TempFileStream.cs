/*
 * Read-write stream over a temp file named by Util.GetTempFileName; the file is deleted once the
 * stream closes.
 */
using System.IO;

namespace Braretro.Common.Utility;

public sealed class TempFileStream : FileStream
{
    public TempFileStream()
        : this(null)
    {}

    public TempFileStream(string tempPath)
        : base(Util.GetTempFileName(tempPath), FileMode.Open, FileAccess.ReadWrite, FileShare.Read, 4096, FileOptions.DeleteOnClose)
    {
    }
}
