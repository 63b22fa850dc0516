/*
 * Copies every .dll and .exe file found in any layer of a downloaded image into one shared cache
 * folder, naming each copy by its content hash so identical content is stored once across layers,
 * images and runs. Precache walks the image's layers through the loaded configuration and skips
 * files whose cache entry already exists. New entries are written to a uniquely named temporary
 * file and then moved into place. When an output sink is given, it reports how many files were
 * copied and how long that took; any exception from the copy reaches the caller.
 */
using System;
using System.IO;
using Braretro.Cmd.Images;
using Braretro.Cmd.Output;
using Braretro.Common.Utility;

namespace Braretro.Cmd.Repository
{
    public class AssemblyCache
    {
        public static Result Precache(DownloadedImage image, LineOutput output)
        {
            DateTime start = DateTime.UtcNow;
            if (output != null)
            {
                output.OutputLine("Precaching assemblies in " + image.NameAndNamespace);
            }
            string imagePath = image.Path;
            int copiedCount = 0;
            // The cache folder is created on first use, so the file opens below can assume it
            // exists.
            if (!LongFile.DirectoryExists(Paths.Current.AssemblyCacheDir))
            {
                LongFile.CreateDirectory(Paths.Current.AssemblyCacheDir);
            }
            using (var config = ConfigurationLoader.GetFull(imagePath))
            {
                foreach (var layer in config.Layers)
                {
                    foreach (var vf in layer.Filesystem.Files())
                    {
                        if (vf.Name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ||
                            vf.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                        {
                            // The cache name is the hash as text plus the file's last four
                            // characters, so "Foo.DLL" with hash text h becomes "h.DLL"; the
                            // extension keeps its original case.
                            string fileName = Util.BlobToString(vf.FileHash) + vf.Name.Substring(vf.Name.Length - 4);
                            string cachedPath = Path.Combine(Paths.Current.AssemblyCacheDir, fileName);
                            // The same content in several layers maps to one name, so only its
                            // first occurrence is copied and counted in copiedCount.
                            if (!LongFile.FileExists(cachedPath))
                            {
                                // The copy takes the hash name only when complete; a failed copy
                                // leaves nothing that a later run would take as cached.
                                string tempPath = cachedPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                                // The Guid in the temporary name keeps two concurrent runs caching
                                // the same hash from writing the same temporary file.
                                using (new TempFile(tempPath))
                                {
                                    using (var dst = LongFile.Open(tempPath, FileMode.CreateNew))
                                    using (var src = vf.CreateStream(true))
                                    {
                                        Util.CopyStream(src, dst);
                                    }
                                    LongFile.Move(tempPath, cachedPath);
                                }
                                copiedCount++;
                            }
                        }
                    }
                }
            }
            var spent = DateTime.UtcNow - start;
            if (output != null)
            {
                output.OutputLine("Precached {0} files in {1}", copiedCount, spent.ToString("g"));
            }
            return Result.Success();
        }
    }
}
