/*
 * Caches downloaded stream assets on disk, one file per asset under
 * <root>/<hash>.stream/<revision>/, with paths from StreamRepoPaths. Files are moved into the
 * cache after download and read back as streams. They are removed one at a time, or through Clear
 * for every revision of the hash at once. Failures to store, delete or clear are only logged as
 * warnings, while read failures are rethrown wrapped.
 */
using Braretro.Cmd.Images;
using System;
using System.IO;
using System.Linq;
using Braretro.Common.Logging;
using Braretro.Common.Utility;

namespace Braretro.Cmd.Repository
{
    public class StreamRepoCache
    {
        private readonly StreamRepoPaths _paths;
        private readonly Hash _hash;
        private readonly string _revisionDir;

        public StreamRepoCache(StreamRepoPaths paths, Hash hash, string streamRevision)
        {
            // The revision names a directory, so a blank value is rejected here rather than
            // producing a path that points at the hash root.
            if (string.IsNullOrWhiteSpace(streamRevision))
            {
                throw new ArgumentException("streamRevision");
            }
            _hash = hash;
            _paths = paths;
            _revisionDir = Path.Combine(_paths.GetRootPath(hash), streamRevision);
        }

        public Stream Get(string assetName)
        {
            var path = GetPath(assetName);
            try
            {
                // The caller owns the returned stream and must dispose of it.
                return new FileStream(path, FileMode.Open, FileAccess.Read);
            }
            catch (FileNotFoundException fileNotFound)
            {
                throw new Exception("Resource is not cached", fileNotFound);
            }
            catch (Exception e)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.WARN, "Exception while retrieving cache item: {0}\n{1}", e.Message, e.StackTrace);
                throw new Exception("Failed to access resource in cache", e);
            }
        }

        public string GetPath(string assetName)
        {
            return Path.Combine(_revisionDir, assetName);
        }

        /// <summary>
        /// Checks only that the file exists; it does not open or validate it.
        /// </summary>
        public bool Contains(string assetName)
        {
            var path = GetPath(assetName);
            return File.Exists(path);
        }

        public string MoveIntoCache(string filepath, string assetName)
        {
            var path = GetPath(assetName);
            try
            {
                // The revision directory is created lazily, on the first store.
                _Init();
                // An asset already in the cache wins: the new file is deleted instead of moved,
                // unless it is the cached file itself.
                if (LongFile.FileExists(path) == false)
                {
                    LongFile.Move(filepath, path);
                    LogManager.Current.Trace(LogManager.TraceLevel.DEBUG, "Resource {0} stored in cache", assetName);
                }
                else if (path != filepath)
                {
                    LongFile.DeleteFile(filepath);
                }
                return path;
            }
            catch (Exception e)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.WARN, "Failed to store {0} in cache {1}: {2}\n{3}",
                    filepath, path, e.Message, e.StackTrace);
            }
            // The cache path is returned whether or not storing succeeded; Contains tells whether
            // the file is actually there.
            return path;
        }

        public void Delete(string assetName)
        {
            var path = GetPath(assetName);
            try
            {
                LongFile.DeleteFile(path);
            }
            catch (Exception deleteFailed)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.WARN, "Failed to remove {0} from cache: {1}\n{2}", path,
                    deleteFailed.Message, deleteFailed.StackTrace);
            }
        }

        public void Clear()
        {
            try
            {
                // Removes the whole <hash>.stream directory, including every other revision.
                LongFile.DeleteDirectory(_paths.GetRootPath(_hash), true);
            }
            catch (Exception failedToClearCache)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.WARN, "Failed to delete local stream cache after download completed: {0}\n{1}", failedToClearCache.Message, failedToClearCache.StackTrace);
            }
        }

        private void _Init()
        {
            if (LongFile.DirectoryExists(_revisionDir))
            {
                return;
            }

            LongFile.CreateDirectory(_revisionDir, true);
        }
    }
}
