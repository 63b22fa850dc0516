using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Braretro.Common.Logging;
using Microsoft.Win32;

namespace Braretro.Common.Utility;

public static class Util
{
    /// <summary>Called after each chunk with the number of bytes that chunk held.</summary>
    public delegate void CopyStatus(long bytes);

    public static readonly UTF8Encoding UTF8Encoding = new UTF8Encoding(false);

    public static bool IsOS64Bit => Environment.Is64BitOperatingSystem;
    public static bool IsRunning64Bit => Environment.Is64BitProcess;

    /// <summary>False under Mono on Unix, which lacks Windows' access control lists, message-mode pipes, SIDs and process calls.</summary>
    public static bool IsWindows => Environment.OSVersion.Platform != PlatformID.Unix;

    /// <summary>The current user's SID; under Mono, which gives no SID, the user's name stands for it.</summary>
    public static string CurrentUserId => IsWindows ? System.Security.Principal.WindowsIdentity.GetCurrent().User.ToString() : Environment.UserName;

    /// <summary>The installed Internet Explorer version, or null when there is none.</summary>
    public static Version IEVersion
    {
        get
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer"))
            {
                var value = (key?.GetValue("svcVersion") ?? key?.GetValue("Version")) as string;
                return value != null && Version.TryParse(value, out var version) ? version : null;
            }
        }
    }

    public static void CopyStream(Stream source, Stream target) => CopyStreamStatus(source, target, null);

    /// <summary>Copies at most length bytes; it stops early at the end of source.</summary>
    public static void CopyStream(Stream source, Stream target, long length)
    {
        var buffer = new byte[64 * 1024];
        int read;
        while (length > 0 && (read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, length))) > 0)
        {
            target.Write(buffer, 0, read);
            length -= read;
        }
    }

    /// <summary>Copies source to its end; status (may be null) hears of every chunk.</summary>
    public static void CopyStreamStatus(Stream source, Stream target, CopyStatus status, int chunkSize = 64 * 1024)
    {
        var buffer = new byte[chunkSize];
        int read;
        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
        {
            target.Write(buffer, 0, read);
            status?.Invoke(read);
        }
    }

    /// <summary>Rounds position up to the next multiple of alignment.</summary>
    public static long AlignToNearest(long position, long alignment) => (position + alignment - 1) / alignment * alignment;

    /// <summary>Upper-case hex, two digits a byte, no separators.</summary>
    public static string BlobToString(byte[] blob) => BitConverter.ToString(blob).Replace("-", "");

    public static byte[] StringToBlob(string hex)
    {
        var blob = new byte[hex.Length / 2];
        for (int i = 0; i < blob.Length; i++)
        {
            blob[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        }
        return blob;
    }

    /// <summary>MD5 of the file's content.</summary>
    public static byte[] FileHash(string path)
    {
        using (var md5 = MD5.Create())
        using (var stream = LongFile.OpenRead(path))
        {
            return md5.ComputeHash(stream);
        }
    }

    /// <summary>"ns.name", or name alone when the namespace is empty.</summary>
    public static string FullName(string ns, string name) => string.IsNullOrEmpty(ns) ? name : ns + "." + name;

    /// <summary>
    /// Splits a command line as Windows does: spaces separate arguments, quotes group them,
    /// backslashes escape a quote (2n backslashes before a quote give n, 2n+1 give n and a quote).
    /// </summary>
    public static string[] CommandLineToArgs(string commandLine)
    {
        var args = new List<string>();
        var current = new StringBuilder();
        bool inQuotes = false, hasArg = false;
        for (int i = 0; i < commandLine.Length; i++)
        {
            char c = commandLine[i];
            if (c == '\\')
            {
                int count = 0;
                while (i < commandLine.Length && commandLine[i] == '\\') { count++; i++; }
                bool beforeQuote = i < commandLine.Length && commandLine[i] == '"';
                current.Append('\\', beforeQuote ? count / 2 : count);
                if (beforeQuote && count % 2 == 1) { current.Append('"'); } else { i--; }
                hasArg = true;
            }
            else if (c == '"') { inQuotes = !inQuotes; hasArg = true; }
            else if (char.IsWhiteSpace(c) && !inQuotes)
            {
                if (hasArg) { args.Add(current.ToString()); current.Clear(); hasArg = false; }
            }
            else { current.Append(c); hasArg = true; }
        }
        if (hasArg) { args.Add(current.ToString()); }
        return args.ToArray();
    }

    /// <summary>
    /// Reads up to four leading numeric parts ("1.2.3 beta" gives 1.2.3). With fillAllParts the
    /// missing parts are 0 up to four; otherwise only up to the two a Version needs.
    /// </summary>
    public static Version ParseVersion(string version, bool fillAllParts = true)
    {
        var parts = (version ?? "").Split('.')
            .Select(p => new string(p.Trim().TakeWhile(char.IsDigit).ToArray()))
            .TakeWhile(p => p.Length > 0).Take(4).Select(int.Parse).ToList();
        while (parts.Count < (fillAllParts ? 4 : 2))
        {
            parts.Add(0);
        }
        return parts.Count == 2 ? new Version(parts[0], parts[1])
            : parts.Count == 3 ? new Version(parts[0], parts[1], parts[2])
            : new Version(parts[0], parts[1], parts[2], parts[3]);
    }

    /// <summary>Shortens text longer than maxLength by putting "..." in its middle.</summary>
    public static string TruncMiddleIf(string text, int maxLength)
    {
        if (text == null || text.Length <= maxLength)
        {
            return text;
        }
        int keep = Math.Max(maxLength - 3, 0);
        return text.Substring(0, keep - keep / 2) + "..." + text.Substring(text.Length - keep / 2);
    }

    /// <summary>Makes an empty file with a unique name in tempPath (the system temp folder when null).</summary>
    public static string GetTempFileName(string tempPath = null)
    {
        if (tempPath == null)
        {
            return Path.GetTempFileName();
        }
        var path = Path.Combine(tempPath, Path.GetRandomFileName());
        new FileStream(path, FileMode.CreateNew).Dispose();
        return path;
    }

    /// <summary>Type, message and stack of the exception and of each inner one.</summary>
    public static string GetExceptionDetails(Exception e)
    {
        var sb = new StringBuilder();
        for (; e != null; e = e.InnerException)
        {
            sb.AppendFormat("{0}: {1}\n{2}\n", e.GetType().FullName, e.Message, e.StackTrace);
        }
        return sb.ToString();
    }

    public static void TraceException(Exception e) => LogManager.Current.Trace(LogManager.TraceLevel.Error, "{0}", GetExceptionDetails(e));

    public static string RenderJson(Dictionary<string, object> values) => new JavaScriptSerializer().Serialize(values);
}
