/*
 * Extends the mirrored registry key with a shared backup, so several registrations can write into
 * one key and removing the last one puts the key back as it was. The key holds a Braretro.Backup
 * subkey, which contains a one-time Content snapshot taken before the first registration and an
 * Entries subkey with one mirror per registration id. Create opens the key and that registration's
 * mirror. Delete undoes the registration's recorded changes and drops its mirror. When no entries
 * remain, Delete restores the snapshot, or removes the key entirely if the snapshot was empty.
 */
using Braretro.Common.Utility;
namespace Braretro.Cmd.Install
{
    using Microsoft.Win32;

    using System;
    using System.Diagnostics;
    using System.Linq;
    using Braretro.Common.Logging;

    public class RegistryKeyWithBackup : RegistryKeyWithMirror, IDisposable
    {
        /// <summary>
        /// The copy and delete helpers skip this subkey name, so the backup never copies or erases
        /// itself.
        /// </summary>
        private const string BackupKeyName = "Braretro.Backup";
        private readonly RegistryKey _masterKey;
        private readonly string _subKeyName;
        private readonly string _registrationId;
        private RegistryKey _backup;

        RegistryKeyWithBackup(RegistryKey masterKey, RegistryKey key, RegistryKey mirror, string registrationId)
            : base(key, mirror)
        {
            _masterKey = masterKey;
            // Path.GetFileName splits on backslash and keeps the last part of the full registry
            // name; e.g. "HKEY_CURRENT_USER\Software\Classes\.foo" gives ".foo", the name later
            // used to delete the key from its parent.
            _subKeyName = System.IO.Path.GetFileName(key.Name);
            _registrationId = registrationId;
            _backup = key.CreateSubKey(BackupKeyName);

            // The snapshot is taken only when no Content subkey exists, so later registrations
            // never overwrite the state from before the first one.
            if (!_backup.GetSubKeyNames().Any(n => n.CaseInsensitiveEquals("Content")))
            {
                using (RegistryKey contentBackup = _backup.CreateSubKey("Content"))
                {
                    _CopyKeyTree(key, contentBackup);
                }
            }
        }

        public static RegistryKeyWithBackup Create(string registrationId, RegistryKey masterKey, string subKeyName)
        {
            // The mirror lives under Braretro.Backup\Entries\<registrationId>, so each registration
            // records its own changes separately.
            RegistryKey key = masterKey.CreateSubKey(subKeyName);
            // The backup and Entries handles are disposed here; only the key and mirror handles
            // pass to the new object.
            using (var containerBackup = key.CreateSubKey(BackupKeyName))
            using (var registrationsBackup = containerBackup.CreateSubKey("Entries"))
            {
                RegistryKey mirror = registrationsBackup.CreateSubKey(registrationId);
                return new RegistryKeyWithBackup(masterKey, key, mirror, registrationId);
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            // Releases the backup handle in addition to the key and mirror handles the base
            // disposes.
            if (_backup != null) _backup.Dispose();
        }

        public override void Delete()
        {
            // A second Delete after the backup has been removed throws.
            if (Key == null || _backup == null) throw new InvalidOperationException("The registry key has already been deleted");

            bool deleteMasterKey = false;
            bool deleteBackup = false;

            using (RegistryKey registrationsBackup = _backup.OpenSubKey("Entries", writable: true))
            {
                // A missing Entries key means no registration is recorded, so the backup is
                // treated as finished.
                if (registrationsBackup == null)
                {
                    deleteBackup = true;
                }
                else
                {
                    // base.Delete undoes this registration's mirror before its subtree is removed.
                    // The backup counts as finished only when Entries has no subkeys and no values
                    // left.
                    registrationsBackup.DeleteValue(_registrationId, false);
                    base.Delete();
                    registrationsBackup.DeleteSubKeyTree(_registrationId);
                    deleteBackup = (registrationsBackup.GetSubKeyNames().Length == 0 && registrationsBackup.GetValueNames().Length == 0);
                }
            }

            if (deleteBackup)
            {
                using (RegistryKey contentBackup = _backup.OpenSubKey("Content"))
                {
                    // A non-empty snapshot is restored over the current content, skipping keys
                    // that can't be written. An empty or missing snapshot means the key held
                    // nothing before, so the whole key is removed.
                    if (!_IsKeyEmpty(contentBackup))
                    {
                        _DeleteKeyChildren(Key);
                        _CopyKeyTree(contentBackup, Key, skipFailedCopies: true);
                    }
                    else
                    {
                        deleteMasterKey = true;
                    }
                }
            }

            if (deleteBackup)
            {
                _backup.Dispose();
                _backup = null;
                // The backup handle is disposed before its subtree is deleted.
                Key.DeleteSubKeyTree(BackupKeyName, throwOnMissingSubKey: false);
            }

            if (deleteMasterKey)
            {
                Key.Dispose();
                Key = null;
                // Key is nulled so that Dispose and any later Delete treat it as gone.
                _masterKey.DeleteSubKeyTree(_subKeyName, throwOnMissingSubKey: false);
            }
        }

        /// <summary>
        /// A key is empty when it has no subkeys and either no values or only the unnamed default
        /// value with no string content. For example, a key holding only a default value of "" is
        /// empty, but one with a named value is not.
        /// </summary>
        static bool _IsKeyEmpty(RegistryKey key)
        {
            if (key == null) return true;
            if (key.SubKeyCount != 0) return false;
            if (key.ValueCount == 0) return true;
            if (key.ValueCount > 1) return false;
            if (!string.IsNullOrEmpty(key.GetValueNames()[0])) return false;
            if (!string.IsNullOrEmpty(key.GetValue(null) as string)) return false;
            return true;
        }

        void _CopyKeyTree(RegistryKey source, RegistryKey destination, bool skipFailedCopies = false)
        {
            foreach (string name in source.GetValueNames())
            {
                Microsoft.Win32.RegistryValueKind kind = source.GetValueKind(name);
                Debug.Assert(kind != RegistryValueKind.Unknown);

                // Values keep their original kind and are read without expanding environment
                // names, so an expandable string such as "%SystemRoot%\x" keeps its placeholder.
                object val = source.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                destination.SetValue(name, val, kind);
            }

            foreach (string subKeyName in source.GetSubKeyNames())
            {
                // Skip the backup key itself
                if (subKeyName == BackupKeyName)
                {
                    continue;
                }

                // Source subkeys are opened read-only, and the recursion carries skipFailedCopies
                // down the tree.
                using (RegistryKey sourceSubKey = source.OpenSubKey(subKeyName))
                {
                    try
                    {
                        using (RegistryKey destinationSubKey = destination.CreateSubKey(subKeyName))
                        {
                            _CopyKeyTree(sourceSubKey, destinationSubKey, skipFailedCopies);
                        }
                    }
                    catch (System.UnauthorizedAccessException e)
                    {
                        // A subkey that can't be created or written is logged and skipped only
                        // when skipFailedCopies is set, as in the restore; otherwise the access
                        // error propagates.
                        if (skipFailedCopies)
                        {
                            LogManager.Current.Trace(LogManager.TraceLevel.Text,
                                "Failed to copy to {0}\\{1}. Probably this is a specially protected Windows key we cannot write to. {2}", destination, subKeyName, e);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
        }

        void _DeleteKeyChildren(RegistryKey key)
        {
            // All values are removed, then every subkey except the backup. A subkey delete that
            // throws ArgumentException is logged and left in place.
            foreach (string name in key.GetValueNames())
            {
                key.DeleteValue(name, throwOnMissingValue: false);
            }

            foreach (string subKeyName in key.GetSubKeyNames())
            {
                // Don't delete the backup key
                if (subKeyName == BackupKeyName)
                {
                    continue;
                }

                try
                {
                    key.DeleteSubKeyTree(subKeyName, throwOnMissingSubKey: false);
                }
                catch (System.ArgumentException e)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Text,
                        "Failed to delete registry tree {0}\\{1}. Probably this is a specially protected Windows key we cannot delete. {2}", key, subKeyName, e);
                }
            }
        }
    }
}
