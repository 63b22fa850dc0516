using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Braretro.Common.Utility.Win32;
using Microsoft.Win32.SafeHandles;

namespace Braretro.Common.Utility;

/// <summary>
/// The file and directory API for long paths. Enumerations return the given path joined with each
/// name, as Directory.GetFiles does. Times are UTC.
/// </summary>
public static class LongFile
{
    public class Details
    {
        public string Path;
        public DateTime Created;
        public DateTime Modified;
    }

    public static bool FileExists(string path) => File.Exists(path);
    public static bool DirectoryExists(string path) => Directory.Exists(path);
    public static bool FileOrDirectoryExists(string path) => File.Exists(path) || Directory.Exists(path);

    public static string GetFileName(string path) => Path.GetFileName(path);
    public static string GetDirectoryName(string path) => Path.GetDirectoryName(path);
    public static string GetFullPath(string path) => Path.GetFullPath(path);
    public static string GetCurrentDirectory() => Directory.GetCurrentDirectory();

    /// <summary>
    /// Without recursive only the last level is made: it returns false when the parent is missing.
    /// An existing directory counts as made.
    /// </summary>
    public static bool CreateDirectory(string path, bool recursive = false)
    {
        var parent = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!recursive && parent != null && !Directory.Exists(parent))
        {
            return false;
        }
        Directory.CreateDirectory(path);
        return true;
    }

    /// <summary>
    /// Returns true when the directory is gone afterwards. A missing directory returns
    /// ignoreNotExists. ignoreReadOnly clears read-only attributes below it first. Other failures
    /// throw, or return false when throwOnFailure is false.
    /// </summary>
    public static bool DeleteDirectory(string path, bool recursive = true, bool ignoreNotExists = false, bool ignoreReadOnly = false, bool throwOnFailure = true)
    {
        if (!Directory.Exists(path))
        {
            return ignoreNotExists;
        }
        try
        {
            if (ignoreReadOnly)
            {
                TempDirectory.UnprotectDirectory(path);
            }
            Directory.Delete(path, recursive);
            return true;
        }
        catch (Exception) when (!throwOnFailure)
        {
            return false;
        }
    }

    /// <summary>Returns false when the file could not be deleted, unless throwOnError.</summary>
    public static bool DeleteFile(string path, bool throwOnError = false)
    {
        try
        {
            File.Delete(path);
            return true;
        }
        catch (Exception) when (!throwOnError)
        {
            return false;
        }
    }

    /// <summary>With ignoreReadonly a read-only target does not stop an overwrite.</summary>
    public static void CopyFile(string source, string target, bool overwrite = false, bool ignoreReadonly = false)
    {
        if (ignoreReadonly && File.Exists(target))
        {
            File.SetAttributes(target, File.GetAttributes(target) & ~FileAttributes.ReadOnly);
        }
        File.Copy(source, target, overwrite);
    }
    public static void Move(string source, string target) => File.Move(source, target);

    /// <summary>Makes link a second name of existing; false when the system can't.</summary>
    public static bool CreateHardLink(string link, string existing)
    {
        try
        {
            return Win32Api.CreateHardLink(link, existing, IntPtr.Zero);
        }
        catch (DllNotFoundException)
        {
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
    }

    public static LongFileStream Open(string path, FileMode mode) =>
        new LongFileStream(path, mode, mode == FileMode.Append ? FileAccess.Write : FileAccess.ReadWrite, FileShare.Read);
    public static LongFileStream Open(string path, FileMode mode, FileAccess access, FileShare share) =>
        new LongFileStream(path, mode, access, share);
    public static LongFileStream OpenRead(string path) => Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
    public static LongFileStream Create(string path) => Open(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None);

    public static string ReadAllText(string path) => File.ReadAllText(path);
    public static void WriteAllText(string path, string text) => File.WriteAllText(path, text);

    public static long GetFileSize(string path) => new FileInfo(path).Length;
    public static FileAttributes GetAttributes(string path) => File.GetAttributes(path);
    public static void SetAttributes(string path, FileAttributes attributes) => File.SetAttributes(path, attributes);

    public static DateTime GetLastAccessTimeUtc(string path) => File.GetLastAccessTimeUtc(path);
    public static void SetLastWriteTime(string path, DateTime time) => File.SetLastWriteTime(path, time);

    /// <summary>Works on files and directories.</summary>
    public static void GetFileTimes(string path, out DateTime created, out DateTime accessed, out DateTime modified)
    {
        created = File.GetCreationTimeUtc(path);
        accessed = File.GetLastAccessTimeUtc(path);
        modified = File.GetLastWriteTimeUtc(path);
    }

    [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
    static extern IntPtr readlink(string path, byte[] buffer, IntPtr size);

    /// <summary>On Unix the handle is a descriptor: the link /proc/self/fd/N names its file.</summary>
    public static void GetFileTimes(SafeFileHandle handle, out DateTime created, out DateTime accessed, out DateTime modified)
    {
        if (Environment.OSVersion.Platform == PlatformID.Unix)
        {
            var buffer = new byte[4096];
            long length = (long)readlink("/proc/self/fd/" + handle.DangerousGetHandle(), buffer, (IntPtr)buffer.Length);
            if (length < 0)
            {
                throw new IOException("readlink failed", System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            }
            GetFileTimes(System.Text.Encoding.UTF8.GetString(buffer, 0, (int)length), out created, out accessed, out modified);
            return;
        }
        if (!Win32Api.GetFileTime(handle, out long c, out long a, out long m))
        {
            throw new IOException("GetFileTime failed", System.Runtime.InteropServices.Marshal.GetHRForLastWin32Error());
        }
        created = DateTime.FromFileTimeUtc(c);
        accessed = DateTime.FromFileTimeUtc(a);
        modified = DateTime.FromFileTimeUtc(m);
    }

    /// <summary>Works on files and directories.</summary>
    public static void SetFileTimes(string path, DateTime created, DateTime accessed, DateTime modified)
    {
        if (Directory.Exists(path))
        {
            Directory.SetCreationTimeUtc(path, created.ToUniversalTime());
            Directory.SetLastAccessTimeUtc(path, accessed.ToUniversalTime());
            Directory.SetLastWriteTimeUtc(path, modified.ToUniversalTime());
            return;
        }
        File.SetCreationTimeUtc(path, created.ToUniversalTime());
        File.SetLastAccessTimeUtc(path, accessed.ToUniversalTime());
        File.SetLastWriteTimeUtc(path, modified.ToUniversalTime());
    }

    /// <summary>Throws ArgumentException (ArgumentNullException) when the file has no version.</summary>
    public static Version GetFileVersion(string path) => new Version(GetFileVersionString(path));
    public static string GetFileVersionString(string path) => FileVersionInfo.GetVersionInfo(path).FileVersion;

    public static string[] GetFiles(string path, string pattern = "*", SearchOption option = SearchOption.TopDirectoryOnly, FileAttributes? attributesToSkip = null) =>
        _Find(path, pattern, option, true, false, attributesToSkip).Select(d => d.Path).ToArray();

    public static string[] GetDirectories(string path, string pattern = "*", SearchOption option = SearchOption.TopDirectoryOnly) =>
        Directory.GetDirectories(path, pattern, option);

    public static string[] GetFilesAndDirectories(string path, string pattern) =>
        Directory.GetFileSystemEntries(path, pattern);

    public static List<Details> GetFilesEx(string path, string pattern, SearchOption option = SearchOption.TopDirectoryOnly, FileAttributes? attributesToSkip = null) =>
        _Find(path, pattern, option, true, false, attributesToSkip);

    public static List<Details> GetDirectoriesEx(string path, string pattern, SearchOption option, FileAttributes? attributesToSkip) =>
        _Find(path, pattern, option, false, true, attributesToSkip);

    public static List<Details> GetFilesAndDirectoriesEx(string path, string pattern, SearchOption option, FileAttributes? attributesToSkip) =>
        _Find(path, pattern, option, true, true, attributesToSkip);

    /// <summary>Entries with any of attributesToSkip set are left out.</summary>
    static List<Details> _Find(string path, string pattern, SearchOption option, bool files, bool dirs, FileAttributes? attributesToSkip)
    {
        var result = new List<Details>();
        foreach (var entry in Directory.EnumerateFileSystemEntries(path, pattern, option))
        {
            var info = new FileInfo(entry);
            var attributes = info.Attributes;
            bool isDir = (attributes & FileAttributes.Directory) != 0;
            if ((isDir ? !dirs : !files) || (attributesToSkip.HasValue && (attributes & attributesToSkip.Value) != 0))
            {
                continue;
            }
            result.Add(new Details { Path = entry, Created = info.CreationTimeUtc, Modified = info.LastWriteTimeUtc });
        }
        return result;
    }
}

public class LongFileStream : FileStream
{
    public LongFileStream(string path, FileMode mode, FileAccess access, FileShare share)
        : base(path, mode, access, share)
    {
    }
}
