using System.Collections.Generic;
using System.IO;
using Braretro.Common.Utility;

namespace Braretro.Cmd.FileSystem
{
    /// <summary>
    /// Copies the files named by sourceName (a name or a '*'/'?' pattern) out of a container or the
    /// local disk into destinationDir. Files on disk in sourceVersion (the sandbox's or the host's
    /// copy of the folder) win; the images' layers (fileSystem, at the container path sourceDir)
    /// give the rest. A null destinationName keeps each file's own name.
    /// </summary>
    public class CopyWorker
    {
        private readonly ConfigurationsFileSystem _fileSystem;
        private readonly string _sourceDir;
        private readonly string _sourceVersion;
        private readonly string _sourceName;
        private readonly string _destinationDir;
        private readonly string _destinationName;

        public CopyWorker(ConfigurationsFileSystem fileSystem, string sourceDir, string sourceVersion, string sourceName,
            string destinationDir, string destinationName)
        {
            _fileSystem = fileSystem;
            _sourceDir = sourceDir;
            _sourceVersion = sourceVersion;
            _sourceName = sourceName;
            _destinationDir = destinationDir;
            _destinationName = destinationName;
        }

        public void PerformCopy()
        {
            var copied = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            if (_sourceVersion != null && LongFile.DirectoryExists(_sourceVersion))
            {
                foreach (string file in LongFile.GetFiles(_sourceVersion, _sourceName, SearchOption.TopDirectoryOnly))
                {
                    LongFile.CopyFile(file, _Target(LongFile.GetFileName(file)), overwrite: false);
                    copied.Add(LongFile.GetFileName(file));
                }
                foreach (string dir in LongFile.GetDirectories(_sourceVersion, _sourceName, SearchOption.TopDirectoryOnly))
                {
                    _CopyDirectory(dir, _Target(LongFile.GetFileName(dir)));
                    copied.Add(LongFile.GetFileName(dir));
                }
            }
            if (_fileSystem == null)
                return;
            foreach (var file in _fileSystem.GetFiles(_sourceDir, _sourceName))
            {
                if (copied.Contains(file.Name))
                    continue;
                using (Stream from = file.CreateStream())
                using (Stream to = new FileStream(_Target(file.Name), FileMode.CreateNew, FileAccess.Write))
                {
                    from.CopyTo(to);
                }
            }
        }

        private string _Target(string name)
        {
            return Path.Combine(_destinationDir, _destinationName ?? name);
        }

        private static void _CopyDirectory(string from, string to)
        {
            LongFile.CreateDirectory(to, true);
            foreach (string file in LongFile.GetFiles(from, "*", SearchOption.TopDirectoryOnly))
                LongFile.CopyFile(file, Path.Combine(to, LongFile.GetFileName(file)), overwrite: false);
            foreach (string dir in LongFile.GetDirectories(from, "*", SearchOption.TopDirectoryOnly))
                _CopyDirectory(dir, Path.Combine(to, LongFile.GetFileName(dir)));
        }
    }
}
