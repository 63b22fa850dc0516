/*
 * Gives read access to a host's directories, files, keys and values, copies a file while hashing
 * it, and resolves an MSI shortcut's target; it is disposable, so callers release it after use.
 */
using System;
using System.Collections.Generic;

namespace Braretro.Common.Config
{
    public interface IHost : IDisposable
    {
        IEnumerable<string> GetDirectories(string dirPath);
        HostFileInfo GetDirectoryInfo(string dirPath);
        IEnumerable<string> GetFiles(string dirPath);
        
        HostFile CopyFileAndHash(string source, string target);

        IEnumerable<string> GetSubKeyNames(string keyPath);
        IEnumerable<HostValue> GetValues(string keyPath);
        HostValue GetValue(string keyPath, string valueName);

        string GetMsiShortcutLinkTarget(string linkPath);
    }
}
