/*
 * Gives file-system, registry and MSI shortcut access through IHost, returning results in the
 * small HostFileInfo, HostFile and HostValue holders declared below. Directory and file listings
 * go through LongFile and cover only the top level. CopyFileAndHash copies a file in 4096-byte
 * blocks while feeding the same blocks to one MD5 instance, which the object keeps between calls
 * and releases in Dispose. Registry reads split a full hive-prefixed path in _OpenKey and open
 * keys read-only. GetShortcutLinkTarget resolves an MSI shortcut to its component path on a
 * separate STA thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using Braretro.Common.Utility;
using System.Runtime.InteropServices;
using System.Threading;

namespace PelvaZa.Config
{
    public class ManagedHost : IHost, IDisposable
    {
        /// <summary>
        /// Created on the first copy and then reused. Initialize resets it before each file so that
        /// one file's hash does not carry into the next.
        /// </summary>
        MD5 _hasher = null;

        public void Dispose()
        {
            if (_hasher != null)
            {
                _hasher.Clear();
            }
            _hasher = null;
        }

        public IEnumerable<string> GetDirectories(string dirPath)
        {
            return LongFile.GetDirectories(dirPath, "*", SearchOption.TopDirectoryOnly);
        }

        public HostFileInfo GetDirectoryInfo(string dirPath)
        {
            DateTime created;
            DateTime modified;
            DateTime accessed;
            LongFile.GetFileTimes(dirPath, out created, out modified, out accessed);
            return new HostFileInfo(LongFile.GetAttributes(dirPath), created, modified, accessed);
        }

        public IEnumerable<string> GetFiles(string dirPath)
        {
            return LongFile.GetFiles(dirPath, "*", SearchOption.TopDirectoryOnly);
        }

        public HostFile CopyFileAndHash(string source, string target)
        {
            try
            {
                if (_hasher == null)
                {
                    _hasher = MD5.Create();
                }
                _hasher.Initialize();
                DateTime created;
                DateTime modified;
                DateTime accessed;
                FileAttributes attribs;
                // The source opens with FileShare.ReadWrite, so it can be copied while another
                // process still has it open for writing.
                using (BinaryReader sourceReader = new BinaryReader(LongFile.Open(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                using (BinaryWriter targetWriter = new BinaryWriter(LongFile.Create(target)))
                {
                    int blockSize = 4096;
                    byte[] block = new byte[blockSize];
                    int actualBlockSize = 0;
                    long totalSize = 0;
                    while (true)
                    {
                        // Each block is written first. The hash step is skipped for the block that
                        // reaches the source length, because TransformFinalBlock below hashes that
                        // block instead.
                        actualBlockSize = sourceReader.Read(block, 0, blockSize);

                        targetWriter.Write(block, 0, actualBlockSize);
                        totalSize += actualBlockSize;
                        // Ending on the stream length rather than on a zero read means an empty
                        // source breaks on the first pass with zero bytes read, and the final step
                        // then hashes zero bytes.
                        if (totalSize >= sourceReader.BaseStream.Length)
                        {
                            break;
                        }

                        _hasher.TransformBlock(block, 0, actualBlockSize, null, 0);
                    }

                    // Reuses the last block read. For example, a 5000-byte file hashes 4096 bytes
                    // in the loop and the remaining 904 here.
                    _hasher.TransformFinalBlock(block, 0, actualBlockSize);
                }
                // Times and attributes come from the source after copying, not from the new
                // target.
                LongFile.GetFileTimes(source, out created, out modified, out accessed);
                attribs = LongFile.GetAttributes(source);
                return new HostFile()
                {
                    Hash = _hasher.Hash,
                    Info = new HostFileInfo(attribs, created, modified, accessed)
                };
            }
            catch (Exception ex)
            {
                // Any failure in opening, copying or hashing is logged and turned into a null
                // result instead of an exception.
                Trace.WriteLine(string.Format("Exception while copying file: {0}", ex));
                return null;
            }
        }

        public IEnumerable<string> GetSubKeyNames(string keyPath)
        {
            using (RegistryKey key = _OpenKey(keyPath))
            {
                // Returns null rather than an empty list when the key cannot be opened.
                return (key != null) ? key.GetSubKeyNames() : null;
            }
        }

        /// <summary>
        /// As an iterator, this opens the key only when enumeration starts and disposes it when
        /// enumeration ends, so an unknown hive throws at that point rather than at the call.
        /// </summary>
        public IEnumerable<HostValue> GetValues(string keyPath)
        {
            using (RegistryKey key = _OpenKey(keyPath))
            {
                if (key == null)
                {
                    yield break;
                }

                foreach (string name in key.GetValueNames())
                {
                    yield return new HostValue(name, key.GetValueKind(name), key.GetValue(name));
                }
            }
        }

        public HostValue GetValue(string keyPath, string valueName)
        {
            using (RegistryKey key = _OpenKey(keyPath))
            {
                if (key == null)
                {
                    return null;
                }

                // The name check ignores case, and a missing value gives null rather than a
                // default.
                if (!key.GetValueNames().Where(n => n.Equals(valueName, StringComparison.OrdinalIgnoreCase)).Any())
                {
                    return null;
                }

                return new HostValue(valueName, key.GetValueKind(valueName), key.GetValue(valueName));
            }
        }

        [DllImport("msi", SetLastError=false, CharSet=CharSet.Unicode)]
        public static extern int MsiGetShortcutTarget(String szShortcutTarget, StringBuilder szProductCode, StringBuilder szFeatureId, StringBuilder szComponentCode);

        [DllImport("msi.dll", EntryPoint="MsiGetComponentPath", CharSet=CharSet.Unicode)]
        public static extern int MsiGetComponentPath(string szProduct, string szComponent, StringBuilder lpPathBuf, ref int pcchBuf);

        public string GetShortcutLinkTarget(string linkPath)
        {
            int compPathLen = 500;
            StringBuilder componentPath = new StringBuilder(compPathLen);
            // The MSI calls run on a new thread set to STA, whatever the caller's apartment, and
            // write into componentPath captured from this method.
            Thread openingThread = new Thread(() =>
                {
                    StringBuilder productCode = new StringBuilder(40);
                    StringBuilder featureID = new StringBuilder(40);
                    StringBuilder componentCode = new StringBuilder(40);
                    if (MsiGetShortcutTarget(linkPath, productCode, featureID, componentCode) == 0)
                    {
                        // compPathLen is passed by reference, so the call can change it.
                        if (MsiGetComponentPath(productCode.ToString(),
                            componentCode.ToString(),
                            componentPath, ref compPathLen) != 3) // 3 represents a local install when querying for a component path
                        {
                            componentPath.Length = 0; // clears the string
                        }
                    }
                });

            openingThread.SetApartmentState(ApartmentState.STA);
            openingThread.Start();
            // Join makes sure the worker has finished writing componentPath before it is read.
            openingThread.Join(); // waits until the other thread is done

            // An empty string means the shortcut could not be resolved or the component path query
            // did not report a local install.
            return componentPath.ToString();
        }

        private RegistryKey _OpenKey(string keyPath)
        {
            // Splits at the first backslash: "HKEY_LOCAL_MACHINE\Software\App" gives hive
            // "HKEY_LOCAL_MACHINE" and subkey "Software\App", and a path with no backslash is the
            // hive alone.
            int separatorIndex = keyPath.IndexOf('\\');
            string hive = keyPath;
            string subkey = string.Empty;
            if (separatorIndex != -1)
            {
                hive = keyPath.Substring(0, separatorIndex);
                subkey = keyPath.Substring(separatorIndex + 1);
            }

            RegistryKey root = null;
            // Only these four full hive names match, compared case-sensitively, so an abbreviation
            // such as "HKLM" throws ArgumentException.
            switch (hive)
            {
                case "HKEY_CURRENT_USER":
                    root = Registry.CurrentUser;
                    break;

                case "HKEY_LOCAL_MACHINE":
                    root = Registry.LocalMachine;
                    break;

                case "HKEY_CLASSES_ROOT":
                    root = Registry.ClassesRoot;
                    break;

                case "HKEY_USERS":
                    root = Registry.Users;
                    break;

                default:
                    throw new ArgumentException("Unknown registry hive: " + hive);
            }

            if (string.IsNullOrEmpty(subkey))
            {
                // A bare hive returns the shared root key itself.
                return root;
            }

            try
            {
                // Opened read-only. A subkey that does not exist gives null, and errors such as
                // denied access are logged and also give null.
                return root.OpenSubKey(subkey, false);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format("Exception while opening registry key '{0}': {1}", keyPath, ex));
                return null;
            }
        }
    }

    /// <summary>
    /// Attributes and time stamps of a file or directory, as read through LongFile by ManagedHost.
    /// </summary>
    public class HostFileInfo
    {
        public FileAttributes Attributes;
        public DateTime Created;
        public DateTime LastModified;
        public DateTime LastAccess;

        public HostFileInfo(FileAttributes attribs, DateTime created, DateTime modified, DateTime accessed)
        {
            Attributes = attribs;
            Created = created;
            LastModified = modified;
            LastAccess = accessed;
        }
    }

    /// <summary>
    /// Result of CopyFileAndHash: the MD5 digest of the copied bytes and the source's file info.
    /// </summary>
    public class HostFile
    {
        public byte[] Hash;
        public HostFileInfo Info;
    }

    /// <summary>
    /// One registry value with its name, registry type and data as returned by
    /// RegistryKey.GetValue.
    /// </summary>
    public class HostValue
    {
        public string Name;
        public RegistryValueKind Kind;
        public object Value;

        public HostValue(string name, RegistryValueKind kind, object value)
        {
            Name = name;
            Kind = kind;
            Value = value;
        }
    }
}
