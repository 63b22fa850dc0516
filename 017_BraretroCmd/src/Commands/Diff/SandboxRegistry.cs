/*
 * Presents a registry subtree under HKEY_CURRENT_USER as a tree whose nodes are subkeys and whose
 * leaves are values, with paths relative to the prefix. The prefix key is opened once in the
 * constructor, and each query opens the requested subkey beneath it. If either key is absent, the
 * query yields nothing. Deletion markers use the same ".__deleted__" suffix on value or subkey
 * names.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace Braretro.Cmd.Commands.Diff
{
    internal class SandboxRegistry : Tree

    {
        private string _prefixPath;
        private RegistryKey _key;

        public SandboxRegistry(string prefixPath)
        {
            // The prefix gets exactly one trailing separator: "Software\Foo" becomes
            // "Software\Foo\", and a prefix that already ends in "\" is kept as is.
            _prefixPath = prefixPath.EndsWith("\\") ? prefixPath : prefixPath + "\\";
            // OpenSubKey returns null when the key does not exist; the query methods check for
            // that null instead of throwing.
            _key = Registry.CurrentUser.OpenSubKey(_prefixPath);
        }

        /// <summary>
        /// Get the path segments of deleted items 
        /// </summary>
        public IEnumerable<string> GetDeletedItems(string path)
        {
            if (_key == null)
                yield break;
            var deletedKey = _key.OpenSubKey(path);
            if (deletedKey == null)
                yield break;
            // Deleted values are yielded before deleted subkeys, each with the suffix removed.
            foreach (var valueName in deletedKey.GetValueNames())
            {
                if (valueName.EndsWith(".__deleted__"))
                    yield return Path.Combine(path, valueName.Substring(0, valueName.Length - ".__deleted__".Length));
            }

            foreach (var subKeyName in deletedKey.GetSubKeyNames())
            {
                if (subKeyName.EndsWith(".__deleted__"))
                    yield return Path.Combine(path,
                        subKeyName.Substring(0, subKeyName.Length - ".__deleted__".Length));
            }
        }

        public IEnumerable<string> GetSubNodes(string path)
        {
            if (_key == null)
                yield break;
            var subKey = _key.OpenSubKey(path);
            if (subKey == null)
                yield break;
            foreach (var name in subKey.GetSubKeyNames())
            {
                yield return Path.Combine(path, name);
            }
        }

        public IEnumerable<string> GetLeaves(string path)
        {
            if (_key == null)
                yield break;
            var subKey = _key.OpenSubKey(path);
            if (subKey == null)
                yield break;
            foreach (var name in subKey.GetValueNames())
            {
                // Leaf paths are joined with a literal backslash, so path "Sub" and value "Name"
                // give "Sub\Name".
                yield return path + "\\" + name;
            }
        }
    }
}
