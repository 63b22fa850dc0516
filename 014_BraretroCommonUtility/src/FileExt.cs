using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace Braretro.Common.Utility;

/// <summary>Opens files again and again while another process holds them.</summary>
public static class FileExt
{
    const int ErrorSharingViolation = unchecked((int)0x80070020);
    const int ErrorLockViolation = unchecked((int)0x80070021);
    const int DefaultTimeoutMs = 10000;

    public static FileStream RetryingOpenRead(string path) =>
        RetryCreateFileStream(() => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read), DefaultTimeoutMs, new[] { ErrorSharingViolation, ErrorLockViolation });

    public static FileStream RetryingCreate(string path) =>
        RetryCreateFileStream(() => new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None), DefaultTimeoutMs, new[] { ErrorSharingViolation, ErrorLockViolation });

    /// <summary>
    /// Calls create until it succeeds; an IOException whose HResult is in retryHResults is retried
    /// every 100 ms until timeoutMs have passed, then thrown. Other exceptions pass at once.
    /// </summary>
    public static FileStream RetryCreateFileStream(Func<FileStream> create, int timeoutMs, int[] retryHResults)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (true)
        {
            try
            {
                return create();
            }
            catch (IOException e) when (retryHResults.Contains(e.HResult) && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(100);
            }
        }
    }
}
