/*
 * Keeps a per-user image list (repos.json) and a single xvm record (xvm.json) in a local
 * repository directory, and merges in read-only views of the same two files from an optional
 * shared all-users directory. The constructor takes an exclusive lock file in the local directory,
 * and that lock is held until Dispose releases it. LoadImages and LoadXvms read and merge both
 * locations, and Store writes the entries back, sending each image to the file it came from by its
 * AllUsers flag. Unreadable or corrupt JSON is logged and treated as an empty list, so callers
 * never see serialization exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Xml;
using Braretro.Common.Logging;
using Braretro.Common.Utility;
using Console=System.Console;
using Braretro.Cmd.Properties;

namespace Braretro.Cmd.Repository
{
    /// <summary>
    /// Instances should be disposed so the lock file is closed, and DeleteOnClose then removes it.
    /// </summary>
    public class LocalExclusiveStorage : IDisposable
    {
        private readonly string _repoDbPath;
        private readonly string _xvmDbPath;
        private readonly FileStream _lockFile;
        /// <summary>
        /// These two stay null when no separate all-users directory was given, and every reader and
        /// writer checks for that.
        /// </summary>
        private readonly string _allUsersRepoDbPath;
        private readonly string _allUsesXvmDbPath;

        private static string RepoDbPath(string localRepo)
        {
            return Path.Combine(localRepo, "repos.json");
        }

        private static string XvmDbPath(string localRepo)
        {
            return Path.Combine(localRepo, "xvm.json");
        }

        public LocalExclusiveStorage(string localRepoDir, string allUsersRepoDir)
        {
            _repoDbPath = RepoDbPath(localRepoDir);
            _xvmDbPath = XvmDbPath(localRepoDir);
            Braretro.Common.Utility.LongFile.CreateDirectory(localRepoDir, true);
            // The shared paths are set only when the directory is non-empty and differs ordinally
            // from the local one, so the same files are never loaded twice and then marked as
            // shared.
            if (!String.IsNullOrEmpty(allUsersRepoDir) && !String.Equals(allUsersRepoDir, localRepoDir, StringComparison.Ordinal))
            {
                _allUsersRepoDbPath = RepoDbPath(allUsersRepoDir);
                _allUsesXvmDbPath = XvmDbPath(allUsersRepoDir);
            }
            var lockFile = Path.Combine(localRepoDir, ".lock");
            try
            {
                // CreateNew with FileShare.None makes a second instance fail while the file
                // exists. The factory lambda is passed so the helper can build the stream again,
                // using the 20000 value and the single listed error code.
                _lockFile = FileExt.RetryCreateFileStream(() =>
                        new FileStream(lockFile, FileMode.CreateNew, FileAccess.ReadWrite,
                        FileShare.None, 4096, FileOptions.DeleteOnClose), 20000, new[] { -2147024816 });
            }
            catch (UnauthorizedAccessException)
            {
                // On a read-only cache the constructor continues without a lock, leaving _lockFile
                // null. Dispose and the later reads allow for that.
                Console.WriteLine(Resources.Config_ImageCache_ReadOnly, Paths.Current.LocalRepoRootDir);
                LogManager.Current.Trace(LogManager.TraceLevel.Info, "The image cache '{0}' is read-only.", Paths.Current.LocalRepoRootDir);
            }
        }

        public void Dispose()
        {
            if (_lockFile != null)
            {
                _lockFile.Dispose();
            }
        }

        /// <summary>
        /// Opening both files with OpenOrCreate and closing them at once creates empty files where
        /// none exist and leaves existing content as it is. Only the local files are touched, and
        /// their two paths are returned.
        /// </summary>
        public List<String> CreateRepoFilesIf()
        {
            using (FileStream fs = File.Open(_repoDbPath, FileMode.OpenOrCreate, FileAccess.Read, FileShare.Read))
            using (FileStream fs2 = File.Open(_xvmDbPath, FileMode.OpenOrCreate, FileAccess.Read, FileShare.Read))
            {
            }
            return new List<string>() { _repoDbPath, _xvmDbPath };
        }

        public IEnumerable<LocalRepository> LoadImages()
        {
            var images = new List<LocalRepository>();
            // Local entries are added first, then shared entries, each marked AllUsers so that
            // Store can split them apart again.
            _LoadImages(_repoDbPath, images, false);
            _LoadImages(_allUsersRepoDbPath, images, true);
            return images;       
        }

        private void _LoadImages(string repoDbPath, List<LocalRepository> images, bool allusers)
        {
            // A missing shared path, a missing file or an empty file adds nothing to the list and
            // throws no error.
            if (string.IsNullOrEmpty(repoDbPath))
            {
                return;
            }
            if (!Braretro.Common.Utility.LongFile.FileExists(repoDbPath))
            {
                return;
            }

            using (FileStream fs = File.Open(repoDbPath, FileMode.OpenOrCreate, FileAccess.Read, FileShare.Read))
            {
                fs.Seek(0, SeekOrigin.Begin);
                if (fs.Length > 0)
                {
                    try
                    {
                        // The file must hold a JSON array of repositories, which is the shape
                        // Store writes.
                        var deserialized = (List<LocalRepository>)(new DataContractJsonSerializer(typeof(List<LocalRepository>)).ReadObject(fs));
                        if (allusers)
                        {
                            foreach (var image in deserialized)
                            {
                                image.AllUsers = true;
                            }
                        }
                        images.AddRange(deserialized);
                        return;
                    }
                    catch (System.Runtime.Serialization.SerializationException se)
                    {
                        // On corrupt content the caller's list keeps what it already had, so a bad
                        // shared file does not drop the local entries.
                        LogManager.Current.Trace(LogManager.TraceLevel.Error,
                            "Images file {0} corrupted. Exception {1}. Returning empty repo list", fs.Name, se);
                    }
                    catch (XmlException xe)
                    {
                        LogManager.Current.Trace(LogManager.TraceLevel.Error,
                            "Images file {0} seems corrupted. Exception {1}. Returning empty repo list", fs.Name, xe);
                    }
                }
            }
            return;
        }

        public LocalRepository LoadXvms()
        {
            // allowCreate is true here, so a missing local xvm.json is created empty and ret is
            // always a repository object, either deserialized or a new empty one.
            var ret = _LoadXvm(_xvmDbPath, true);
            try
            {
                var allusers = _LoadXvm(_allUsesXvmDbPath, false);
                if (allusers != null)
                {
                    // Shared tags are merged by Hash. For example, with local tags A and B and
                    // shared tags A and C, only C is appended. ret.Tags is changed in place.
                    var set = new HashSet<Braretro.Cmd.Images.Hash>();
                    foreach (var tag in ret.Tags)
                    {
                        set.Add(tag.Hash);
                    }
                    foreach (var tag in allusers.Tags)
                    {
                        if (!set.Contains(tag.Hash))
                        {
                            ret.Tags.Add(tag);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure while reading or merging the shared file is logged at Info level,
                // and the local result is returned unchanged.
                LogManager.Current.Trace(LogManager.TraceLevel.Info, "Could not load all users xvm: {0}", e.Message);
            }
            return ret;
        }

        private LocalRepository _LoadXvm(string xvmDbPath, bool allowCreate)
        {
            if (string.IsNullOrEmpty(xvmDbPath))
            {
                return null;
            }

            // Shared files are never created. A missing shared file returns null, and LoadXvms
            // then skips the merge.
            if (!allowCreate && !Braretro.Common.Utility.LongFile.FileExists(xvmDbPath))
            {
                return null;
            }

            using (var fs = File.Open(xvmDbPath, FileMode.OpenOrCreate, FileAccess.Read, FileShare.Read))
            {
                fs.Seek(0, SeekOrigin.Begin);
                if (fs.Length > 0)
                {
                    try
                    {
                        return (LocalRepository)(new DataContractJsonSerializer(typeof(LocalRepository)).ReadObject(fs));
                    }
                    catch (System.Runtime.Serialization.SerializationException se)
                    {
                        LogManager.Current.Trace(LogManager.TraceLevel.Error,
                            "Xvms file {0} corrupted. Exception {1}. Returning empty xvm list", fs.Name, se);
                    }
                    catch (XmlException xe)
                    {
                        LogManager.Current.Trace(LogManager.TraceLevel.Error,
                            "Xvms file {0} corrupted. Exception {1}. Returning empty xvm list", fs.Name, xe);
                    }
                }
            }
            // An empty or corrupt file falls through to here and yields an empty xvm repository
            // rather than null.
            return new LocalRepository("", "xvm", new LocalRepositoryMeta());
        }

        public void Store(IEnumerable<LocalRepository> images, LocalRepository xvm)
        {
            if (images != null)
            {
                // Only entries not marked AllUsers go to the local file. The shared ones are
                // written separately below, and they are written nowhere when no shared path is
                // set.
                var imagesToWrite = images.Where(i => !i.AllUsers);
                // The buffer is built before the file is opened and truncated, so a serialization
                // exception leaves the existing file untouched.
                var bufferToWrite = SerializeIntoBuffer(imagesToWrite);
                try
                {
                    using (FileStream fs = File.Open(_repoDbPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                    {
                        fs.Seek(0, SeekOrigin.Begin);
                        // The file is truncated before the write so that shorter new content
                        // leaves no trailing bytes of the old JSON.
                        fs.SetLength(0);

                        fs.Write(bufferToWrite, 0, bufferToWrite.Length);
                    }
                    // Both writes share one try block, so an I/O or access failure on the local
                    // file also skips the shared write.
                    if (!string.IsNullOrEmpty(_allUsersRepoDbPath))
                    {
                        imagesToWrite = images.Where(i => i.AllUsers);
                        bufferToWrite = SerializeIntoBuffer(imagesToWrite);
                        using (FileStream fs = File.Open(_allUsersRepoDbPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                        {
                            fs.Seek(0, SeekOrigin.Begin);
                            fs.SetLength(0);

                            fs.Write(bufferToWrite, 0, bufferToWrite.Length);
                        }
                    }
                }
                catch (UnauthorizedAccessException ue)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Info,
                        "Images file is read-only and cannot be opened for write. Exception {0}.", ue);
                }
                catch (IOException ioe)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Error, "Images file cannot be opened for write. Exception {0}.", ioe);
                }
            }
            if (xvm != null)
            {
                try
                {
                    var bufferToWrite = SerializeIntoBuffer(xvm);
                    using (FileStream fs = File.Open(_xvmDbPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                    {
                        fs.Seek(0, SeekOrigin.Begin);
                        fs.SetLength(0);

                        fs.Write(bufferToWrite, 0, bufferToWrite.Length);
                    }

                }
                catch (UnauthorizedAccessException ex)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Info, "Xvm file is read-only and cannot be opened for write. Exception {0}.", ex);
                }
                catch (IOException ex)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Error, "Xvm file cannot be opened for write. Exception {0}.", ex);
                }

            }
        }

        /// <summary>
        /// T is inferred from the argument's static type. The images call therefore serializes an
        /// IEnumerable&lt;LocalRepository&gt;, which DataContractJsonSerializer writes as the JSON
        /// array that _LoadImages reads back as a List.
        /// </summary>
        private byte[] SerializeIntoBuffer<T>(T toSerialize)
        {

            using (var ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(ms, toSerialize);
                return ms.ToArray();
            }
        }
    }
}
