/*
 * Finds, checks and deletes the stream cache directory of an image, keyed by its hash under the
 * current images directory.
 */
using System;
using System.IO;
using Braretro.Cmd.Images;
using Braretro.Cmd.Images.Base;
using Braretro.Cmd.Repository;
using Braretro.Cmd.Output;
using Braretro.Cmd.Properties;
using Braretro.Common.Logging;
using Braretro.Common.Shared;
using Braretro.Common.Utility;


namespace Braretro.Cmd.XenoStream
{
    internal static class Streams
    {
        public static bool IsStreamDirOnDisk(Hash hash)
        {
            return GetCacheDir(hash).Exists;
        }

        public static Result FailIfStream(Hash hash)
        {
            // Fails only when a stream cache exists for the hash but FindSvmPath returns null. No
            // cache, or a cache together with a found SVM file, succeeds.
            if (IsStreamDirOnDisk(hash) && SvmStorage.FindSvmPath(hash) == null)
            {
                return Result.Failed(Resources.Error_StreamNotAllowed);
            }
            return Result.Success();
        }

        public static DirectoryInfo GetCacheDir(Hash hash)
        {
            return new DirectoryInfo(StreamPaths.GetRootPath(hash));
        }

        /// <summary>
        /// Best effort: every exception is caught and logged at verbose level, so callers never see
        /// a failure.
        /// </summary>
        public static void DeleteCacheDir(DownloadedImage image)
        {
            try
            {
                var rootPath = StreamPaths.GetRootPath(image.Hash);
                if (LongFile.DirectoryExists(rootPath))
                {
                    LongFile.DeleteDirectory(rootPath);
                    LogManager.Current.Trace(LogManager.TraceLevel.Verbose, "Deleted local stream cache {0}", rootPath);
                }
            }
            catch (Exception e)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Verbose, "Failed to delete local stream cache: {0}", e);
            }
        }

        /// <summary>
        /// A new instance is built on each access, so it follows the current
        /// Paths.Current.ImagesDir.
        /// </summary>
        private static StreamRepoPaths StreamPaths { get { return new StreamRepoPaths(Paths.Current.ImagesDir); } }
    }
}
