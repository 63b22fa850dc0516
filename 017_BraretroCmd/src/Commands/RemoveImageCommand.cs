/*
 * Implements the rmi command, which deletes local images. For each image it removes the storage
 * file, stream cache directory and stored header, and only after that drops the repository entry.
 * When the file cannot be deleted, the image is checked against those used by running sandboxes;
 * with -f those containers are sent a stop command and deletion is retried once they stop.
 * _lastRemoveResult passes the outcome of the latest _RemoveImage call back to its callers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ManyConsole;
using Braretro.Cmd.Containers;
using Braretro.Cmd.Images;
using Braretro.Cmd.Images.Config;
using Braretro.Cmd.Output;
using Braretro.Cmd.Properties;
using Braretro.Cmd.Repository;
using Braretro.Cmd.Rpc;
using PelvaZa.Config;
using Braretro.Common.Logging;
using Braretro.Common.Utility;
using Braretro.Cmd.XenoStream;

namespace Braretro.Cmd.Commands
{
    public class RemoveImageCommand : OutputCommand
    {
        bool _all;
        bool _force;
        LocalRepositories _repos;
        /// <summary>
        /// Written by every _RemoveImage call and read right after it; the loops depend on that
        /// order.
        /// </summary>
        RemoveImageResult _lastRemoveResult;
        Dictionary<Hash, List<string>> _running;
        /// <summary>
        /// Builds the hash-to-container-id map on first use only, because it queries every sandbox.
        /// Later calls in the same run reuse it, so containers that start or stop afterwards are
        /// not seen.
        /// </summary>
        private Dictionary<Hash, List<string>> Running()
        {
            if (_running == null)
            {
                _running = GetRunningImages(_repos);
            }
            return _running;
        }

        string[] _imageIds = new string[0];

        public RemoveImageCommand()
            : base(true)
        {
            IsCommand("rmi", Resources.RemoveImage_Command_ShortDescription, "");
            HasOption("a|all", Resources.RemoveImage_Command_All,
               p => { _all = true; }
            );
            HasOption("f|force", Resources.RemoveImage_Command_Force,
                p => { _force = true; }
            );

            AllowsAnyAdditionalArguments(Resources.RemoveImage_Command_AdditionalArguments);
        }

        /// <summary>
        /// Without --all at least one image id is needed; a lone "*" switches to removing
        /// everything, otherwise the arguments become the ids.
        /// </summary>
        public override ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
        {
            if (!_all && remainingArguments.Length == 0)
            {
                return new ConsoleHelpError(Resources.DeleteContainer_Command_Parameters);
            }

            if (remainingArguments.Length == 1 && remainingArguments[0].Trim() == "*")
            {
                _all = true;
            }
            else
            {
                _imageIds = remainingArguments;
            }
            return null;
        }

        public override Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
        {
            _repos = factory.GetLocalRepositories();
            // With -a and no ids every image is removed; with -a plus ids, each id removes all its
            // best matches instead of one.
            if (_all && _imageIds.Length == 0)
            {
                return new Result { Images = _RemoveAll(factory, lineOutput) };
            }
            var images = new List<ImageResult>();

            var failed = 0;
            var localRepositories = factory.GetLocalRepositories();
            foreach (var imageId in _imageIds)
            {
                var delImgs = new List<LocalImage>();

                if (_all)
                {
                    var imgId = Image.Parse(imageId);
                    if (imgId.IsFailure)
                    {
                        return imgId.ToResult();
                    }

                    delImgs = localRepositories.GetBestMatches(imgId).ToList();
                }

                // Used when -a is not set or matched nothing. A failed single lookup ends the
                // whole command, and removals already done stay done.
                if (delImgs.Count == 0)
                {
                    var local = localRepositories.GetOneBestMatch(imageId);
                    if (local.IsFailure)
                    {
                        return local.ToResult();
                    }

                    var localImage = local.Value;
                    delImgs.Add(localImage);
                }
                if (delImgs.Count > 0)
                {
                    foreach (var localImage in delImgs)
                    {
                        var result = _RemoveImage(lineOutput, localRepositories, localImage.Source, localImage.Hash, localImage.AllUsers);
                        // A failed removal sets exit code -1 and is left out of the result list,
                        // while the remaining images are still processed.
                        if (_lastRemoveResult != RemoveImageResult.Success)
                        {
                            failed = -1;
                            continue;
                        }
                        images.Add(result);
                    }
                }
                else
                {
                    failed = -1;
                }
            }
            return new Result(failed) { Images = images };
        }

        /// <summary>
        /// Removes every tag of every local repository and adds each entry to the results,
        /// including failed ones, unlike the per-id path.
        /// </summary>
        List<ImageResult> _RemoveAll(ApplicationFactory factory, LineOutput lineOutput)
        {
            var images = new List<ImageResult>();

            var needsDeleted = true;
            // With no repository root there is nothing to remove, yet needsDeleted stays true, so
            // the images directory is still deleted.
            if (!LongFile.DirectoryExists(Paths.Current.LocalRepoRootDir))
            {
                lineOutput.OutputLine(Resources.RemoveImage_Command_NoImages);
            }
            else
            {
                var remoteRepositories = factory.GetLocalRepositories();
                foreach (var ns in remoteRepositories.GetRepos(true))
                {
                    foreach (var tag in ns.Tags)
                    {
                        var image = Image.Create(ns.Namespace, ns.Name, tag.Tag, tag.Hash, null);
                        var result = _RemoveImage(lineOutput, remoteRepositories, image, tag.Hash, ns.AllUsers);
                        if (_lastRemoveResult != RemoveImageResult.Success)
                        {
                            needsDeleted = false;
                        }
                        images.Add(result);
                    }
                }
            }
            // needsDeleted is cleared when any image fails to be removed, so the images directory
            // is deleted only after every repo entry was removed.
            if (!needsDeleted)
            {
                lineOutput.OutputLine(Resources.RemoveImage_Command_SomeUsed);
            }
            else
            {
                LongFile.DeleteDirectory(Paths.Current.ImagesDir, true, true);
                lineOutput.OutputLine(Resources.RemoteImage_Command_AllRemoved);
            }
            return images;
        }

        /// <summary>
        /// Prints an in-use or failed-path message on failure, and deletes the repository entry
        /// only on success. It returns an ImageResult either way, so callers check
        /// _lastRemoveResult for the outcome.
        /// </summary>
        ImageResult _RemoveImage(LineOutput lineOutput, LocalRepositories localRepositories, Image image, Hash hash, bool allUsers)
        {
            var result = _RemoveImageFiles(lineOutput, hash, allUsers);
            _lastRemoveResult = result;
            if (result == RemoveImageResult.FailRunning)
            {
                lineOutput.OutputLine(Resources.Image_InUseFormat1, image.PrintIdentifier());
            }
            else if (result == RemoveImageResult.Fail)
            {
                var svmPath = SvmStorage.GetSvmPath(hash, allUsers);
                lineOutput.OutputLine(Resources.Image_RemoveFailedFormat2, image.PrintIdentifier(), svmPath);
            }

            if (result == RemoveImageResult.Success)
            {
                localRepositories.Delete(image, allUsers);
                lineOutput.OutputLine(Resources.RemoveImage_Command_RemovedFormat1, image.PrintIdentifier());
            }
            return ImageResult.FromImage(image);
        }

        /// <summary>
        /// Starts as Fail, becomes FailRunning when the hash is used by a running container, and
        /// becomes Success when the first or the forced retry deletion works. Under -f, deletion is
        /// retried only if every container that accepted the stop command was then seen to stop.
        /// </summary>
        RemoveImageResult _RemoveImageFiles(LineOutput lineOutput, Hash hash, bool allUsers)
        {
            RemoveImageResult result = RemoveImageResult.Fail;

            var svmPath = SvmStorage.GetSvmPath(hash, allUsers);
            var removed = DeleteImageFiles(hash, svmPath.FilePath);
            if (!removed)
            {
                var running = Running();
                if (running.ContainsKey(hash))
                {
                    result = RemoveImageResult.FailRunning;
                    if (_force)
                    {
                        var instancesStopped = new List<string>();
                        var allStopped = true;
                        foreach (var instance in running[hash])
                        {
                            var client = new CmdClient(instance);
                            if (client.SendStopCommand())
                            {
                                instancesStopped.Add(instance);
                            }
                        }
                        foreach (var instance in instancesStopped)
                        {
                            var instPath = Paths.Current.GetContainerSandboxPath(instance);
                            allStopped &= StopCommand.WaitUntilSandboxStops(lineOutput, instPath);
                        }

                        if (allStopped)
                        {
                            removed = DeleteImageFiles(hash, svmPath.FilePath);
                        }
                    }
                }
            }

            if (removed)
            {
                result = RemoveImageResult.Success;
            }
            return result;
        }

        /// <summary>
        /// success is true when the file was absent or deleted, and is then ANDed with the cache
        /// directory and header deletions. So any single failure returns false, but the other
        /// deletions still run.
        /// </summary>
        public static bool DeleteImageFiles(Hash hash, string path)
        {
            var success = !LongFile.FileExists(path);
            if (!success)
            {
                success = LongFile.DeleteFile(path);
            }
            var cacheDir = Streams.GetCacheDir(hash);
            if (cacheDir.Exists)
            {
                success &= LongFile.DeleteDirectory(cacheDir.FullName, true, false);
            }
            var hdrStorage = new ImageHeaderStorage(null, null);
            if (hdrStorage.Exists(hash))
            {
                success &= hdrStorage.Delete(hash).IsSuccess;
            }

            return success;
        }

        /// <summary>
        /// Asks each sandbox's command client for the image files it has open, takes the file name
        /// without extension as the hash, and appends the sandbox's container id under it. The map
        /// is empty when the sandbox root directory does not exist.
        /// </summary>
        public static Dictionary<Hash, List<string>> GetRunningImages(LocalRepositories repos)
        {
            var running = new Dictionary<Hash, List<string>>();
            // What instances of the image are running
            if (LongFile.DirectoryExists(Paths.Current.SandboxRootDir))
            {
                foreach (var sandboxDir in Util.GetSandboxDirs(Paths.Current.SandboxRootDir))
                {
                    var id = Paths.GetContainerIdFromSandboxPath(sandboxDir);

                    var client = new CmdClient(id);
                    foreach (var svmPath in client.TryGetSvm())
                    {
                        var hash = new Hash(Path.GetFileNameWithoutExtension(svmPath));
                        if (!running.ContainsKey(hash))
                        {
                            running.Add(hash, new List<string>());
                        }
                        running[hash].Add(id);
                    }
                }
            }
            return running;
        }
    }
}
