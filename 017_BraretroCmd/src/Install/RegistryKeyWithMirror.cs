/*
 * Wraps a registry key together with a mirror key that records what was written, so those writes
 * can later be removed. Every SetValue and CreateSubKey goes to both keys, and opening a subkey
 * creates the matching mirror subkey. Marker values in the mirror flag which values and subkeys
 * Delete removes from the real key; anything written without a marker stays after Delete.
 */
namespace Braretro.Cmd.Install
{
    using Microsoft.Win32;

    using System;

    public class RegistryKeyWithMirror : IDisposable
    {
        const string RemoveOnDeleteName = "removeOnDelete";
        /// <summary>
        /// A mirror value named "&lt;name&gt;-removeOnDelete" marks value &lt;name&gt; for removal.
        /// A mirror subkey holding a value named removeOnDelete marks that whole subkey.
        /// </summary>
        const string RemoveOnDeleteValNamePostfix = "-removeOnDelete";

        protected RegistryKey Key { get; set; }
        protected RegistryKey MirrorKey { get; private set; }

        public RegistryKeyWithMirror(RegistryKey key, RegistryKey mirrorKey)
        {
            Key = key;
            MirrorKey = mirrorKey;
        }

        public virtual void Dispose()
        {
            if (Key != null) Key.Dispose();
            if (MirrorKey != null) MirrorKey.Dispose();
        }

        public void SetValue(string name, object value, bool removeOnDelete = false)
        {
            // Both keys receive the value, and the marker is an empty binary value of kind None;
            // e.g. SetValue("Icon", p, true) adds "Icon-removeOnDelete" to the mirror.
            Key.SetValue(name, value);
            MirrorKey.SetValue(name, value);

            if (removeOnDelete)
            {
                MirrorKey.SetValue(name + RemoveOnDeleteValNamePostfix, new byte[0], RegistryValueKind.None);
            }
        }

        public object GetValue(string name)
        {
            // Reads use only the real key.
            return Key.GetValue(name);
        }

        public string[] GetValueNames()
        {
            return Key.GetValueNames();
        }

        public string[] GetSubKeyNames()
        {
            return Key.GetSubKeyNames();
        }

        public RegistryKeyWithMirror CreateSubKey(string name, bool removeOnDelete = false)
        {
            RegistryKey key = Key.CreateSubKey(name);
            RegistryKey mirror = MirrorKey.CreateSubKey(name);

            if (removeOnDelete)
            {
                mirror.SetValue(RemoveOnDeleteName, new byte[0], RegistryValueKind.None);
            }

            return new RegistryKeyWithMirror(key, mirror);
        }

        public RegistryKeyWithMirror OpenSubKey(string name, bool writable = true, bool removeOnDelete = false)
        {
            RegistryKey key = Key.OpenSubKey(name, writable);
            // A missing real subkey returns null. Otherwise the mirror subkey is created even on
            // open, so later writes beneath it are recorded.
            if (key == null) return null;

            RegistryKey mirror = MirrorKey.CreateSubKey(name);

            if (removeOnDelete)
            {
                mirror.SetValue(RemoveOnDeleteName, new byte[0], RegistryValueKind.None);
            }
            return new RegistryKeyWithMirror(key, mirror);
        }

        public virtual void Delete()
        {
            // Key stays open here; only the mirror handle is disposed and cleared.
            _Delete(Key, MirrorKey);
            MirrorKey.Dispose();
            MirrorKey = null;
        }

        void _Delete(RegistryKey key, RegistryKey mirror)
        {
            // Walks the mirror, not the real key: each marked value is deleted from the real key,
            // and one already missing is ignored.
            foreach (string name in mirror.GetValueNames())
            {
                if (name.EndsWith(RemoveOnDeleteValNamePostfix))
                {
                    // this is a value of the form <name><removeOnDeletePostfix>.  So it's
                    // a pointer to a value in <key> that we should remove instead of the mirror
                    string keyName = name.Substring(0, name.Length - RemoveOnDeleteValNamePostfix.Length);

                    key.DeleteValue(keyName, throwOnMissingValue: false);
                }
            }

            foreach (string subKeyName in mirror.GetSubKeyNames())
            {
                bool deleteMirror = false;

                using (RegistryKey subMirror = mirror.OpenSubKey(subKeyName, writable: true))
                using (RegistryKey subKey = key.OpenSubKey(subKeyName, writable: true))
                {
                    if (subKey == null)
                    {
                        // this mirror no longer has a counterpart in <key>, should've been
                        // deleted sometime in the past, but don't care now, just continue
                        continue;
                    }

                    // Children are processed before the marker is read, and the real subkey tree
                    // is deleted only after both handles are closed.
                    _Delete(subKey, subMirror);
                    deleteMirror = (subMirror.GetValue(RemoveOnDeleteName) != null);
                }

                if (deleteMirror)
                {
                    key.DeleteSubKeyTree(subKeyName);
                }
            }
        }
    }
}
