/*
 * Copies a sandbox's saved registry files into a temporary, uniquely named key under the current
 * user's hive so they can be queried as a normal registry tree, and removes that key on Dispose.
 * The constructor does the whole import, loading local and roaming data into matching child keys;
 * Key and Path together locate the imported tree relative to HKEY_CURRENT_USER.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Win32;
using PelvaZa.Config;
using Braretro.Common.Utility;

namespace Braretro.Cmd.Commands.Diff
{
    internal class ImportedSandboxRegistry : IDisposable
    {
        private RegistryKey _cmdDiffTempKey;
        private string _path;
        private string _name;
        private RegistryKey _subKey;

        public ImportedSandboxRegistry(string sandboxPath)
        {
            // This needs to be above HKCU\Software\Braretro for queries to fall umbrella it
            _cmdDiffTempKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Braretro\CmdDiffTemp\");

            // Create our sandbox registry as a uniquely named child of CmdDiffTemp
            _name = Guid.NewGuid().ToString();
            _subKey = _cmdDiffTempKey.CreateSubKey(_name);
            _path = @"SOFTWARE\Braretro\CmdDiffTemp\" + _name;

            _Import(sandboxPath + @"\local\xregistry.bin", _subKey.CreateSubKey("local"));
            _Import(sandboxPath + @"\roaming\xregistry.bin", _subKey.CreateSubKey("roaming"));
        }

        public void Dispose()
        {
            // Only the GUID-named subtree is removed, leaving CmdDiffTemp in place.
            _cmdDiffTempKey.DeleteSubKeyTree(_name);
        }

        public RegistryKey Key()
        {
            return Registry.CurrentUser;
        }

        public string Path()
        {
            return _path;
        }

        void _Import(string filePath, RegistryKey registryKey)
        {
            // A sandbox without one of the two files leaves that child key empty.
            if (!LongFile.FileExists(filePath))
            {
                return;
            }

            var registryImporter = new SandboxRegistryImporter();
            using (LongFileStream fileStream = LongFile.OpenRead(filePath))
            {
                // Strings in the file are decoded as big-endian UTF-16.
                using (var reader = new BinaryReader(fileStream, new UnicodeEncoding(true, true)))
                {
                    registryImporter.Import(reader, registryKey);
                }
            }
        }
    }
}
