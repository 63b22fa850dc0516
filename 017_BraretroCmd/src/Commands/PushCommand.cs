/*
 * Implements the push command, which uploads a local image to the hub. It resolves the local image
 * by name and refuses stream images and images whose dependencies are not online. It then works
 * out the remote name and uploads the image's storage file, plus an optional header and
 * native-extension package, under one shared progress bar. OverrideAfterHandlingArgumentsBeforeRun
 * fills the name fields before RunWithOutput runs. RunWithOutput sets _hubApi before the
 * dependency checks and _PushSvm, which both read it. PushCommandUtils supplies the
 * default-namespace rule and the public or private message printed after a successful push.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using Braretro.Cmd.Hub;
using Braretro.Cmd.Images;
using Braretro.Cmd.Images.Base;
using Braretro.Cmd.Images.Resolver;
using Braretro.Cmd.Images.Xvm;
using Braretro.Cmd.Install;
using Braretro.Cmd.Ksync;
using Braretro.Cmd.Output;
using Braretro.Cmd.Progress;
using Braretro.Cmd.Properties;
using Braretro.Cmd.Repository;
using PelvaZa.Config;
using Braretro.Common.Logging;
using Braretro.Common.Shared;
using Braretro.Common.Utility;
using Braretro.Sync.Status;
using Braretro.Cmd.XenoStream;

namespace Braretro.Cmd.Commands
{
    public class PushCommand : OutputCommand
    {
        /// <summary>
        /// Filled during argument handling from positional or named arguments; _imageName is
        /// required there, while _newImageName may stay null, in which case the local image name is
        /// reused as the remote name.
        /// </summary>
        string _imageName;
        string _newImageName;
        /// <summary>
        /// Set by --no-default-namespace; it stops GetRemoteImage from putting the current user
        /// name in front of a remote name that has no namespace.
        /// </summary>
        bool _noDefault;
        /// <summary>
        /// Null until RunWithOutput assigns it, so the dependency checks and _PushSvm that read it
        /// can only run after that point.
        /// </summary>
        HubApi _hubApi;

        public PushCommand()
            : base(true)
        {
            IsCommand("push", Resources.Push_Command_ShortDescription, Resources.Push_Command_LongDescription);
            HasOption("no-default-namespace", Resources.Push_Command_NoDefault,
                p => { _noDefault = true; });

            AllowsAnyAdditionalArguments(Resources.Push_Command_AdditionalArguments);
        }

        /// <summary>
        /// Maps zero, one or two positional arguments onto the local and remote names, taking the
        /// missing ones from named arguments. For example, "push app user/app:v2" sets _imageName
        /// to "app" and _newImageName to "user/app:v2". More than two positionals, or a blank local
        /// name, returns a help error; returning null lets the command run.
        /// </summary>
        public override ManyConsole.ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
        {
            switch (remainingArguments.Count())
            {
                case 0:
                    _imageName = GetNamedArg("imageName");
                    _newImageName = GetNamedArg("remoteImageName");
                    break;
                case 1:
                    _imageName = remainingArguments[0];
                    _newImageName = GetNamedArg("remoteImageName");
                    break;
                case 2:
                    _imageName = remainingArguments[0];
                    _newImageName = remainingArguments[1];
                    break;
                default:
                    return new ManyConsole.ConsoleHelpError(Resources.Command_NoParams);
            }

            if (string.IsNullOrWhiteSpace(_imageName))
            {
                return new ManyConsole.ConsoleHelpError(Resources.Command_NoParams);
            }

            return null;
        }

        /// <summary>
        /// The checks run in order (local match, stream rejection, dependencies online, remote name
        /// parse), and each returns its failure at once, so nothing is uploaded unless all of them
        /// pass.
        /// </summary>
        public override Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
        {
            var utils = new PushCommandUtils(factory);
            var localRepos = factory.GetLocalRepositories();
            var bestImageToPush = localRepos.GetOneBestMatch(_imageName);

            if (bestImageToPush.IsFailure)
            {
                return bestImageToPush.ToResult();
            }

            // Must be assigned before _FailIfDependenciesAreMissing, which reaches the hub through
            // this field.
            _hubApi = factory.GetHubApi();

            var localImage = bestImageToPush.Value;
            var localImageName = localImage.Source;

            // Stream images are rejected here, before any network traffic.
            var fail = Streams.FailIfStream(localImage.Hash);
            if (fail.IsFailure)
            {
                return fail;
            }

            fail = _FailIfDependenciesAreMissing(localImage, factory);
            if (fail.IsFailure)
            {
                return fail;
            }

            //Determine the remote name to push
            var remoteImageResult = _newImageName == null
                ? Return.Success<Image>(null)
                : Images.Image.Parse(_newImageName);
            if (remoteImageResult.IsFailure)
            {
                return remoteImageResult.ToResult();
            }

            // Without a remote name the local name is used, and a name without a namespace gets
            // the current user as namespace unless --no-default-namespace was given.
            var remoteImage = utils.GetRemoteImage(localImageName, remoteImageResult.Value, _noDefault);

            var result = _PushSvm(factory, lineOutput, localImage, remoteImage);

            if (result.IsFailure)
            {
                return result.ToResult();
            }

            lineOutput.OutputLine(Resources.Push_Command_Completed);
            // The visibility line comes from the PushResult of the repo upload.
            lineOutput.OutputLine(utils.GetVisibilityStatus(result));

            // The result ties the pushed local hash to the remote name it was stored under and the
            // push outcome.
            var hasImageResult = new Result()
            {
                Image = new PushImageResult(
                     localImage.Hash,
                     remoteImage,
                     result
                )
            };
            return hasImageResult;
        }


        /// <summary>
        /// Uploads the repo file first, then the optional header and native-extension package, then
        /// the icon and file extensions. A failed repo, header or extension upload returns early;
        /// the results of the icon and file-extension calls are not checked. The temp dir holding
        /// the generated header and extension files lives until all uploads finish.
        /// </summary>
        Return<RemoteRepository.PushResult> _PushSvm(ApplicationFactory factory, LineOutput lineOutput, LocalImage localImage, Image remoteImage)
        {
            var pushMsg = _PushMsg(localImage, remoteImage);
            using (var tempDir = new TempDir())
            {
                var rpc = new RpcOutput(pushMsg);
                rpc.Event = "pushing";
                rpc.Name = remoteImage.PrintIdentifier(TagDisplay.Full);
                rpc.Url = remoteImage.GetRemoteDisplayName(_hubApi);
                using (var marquee = lineOutput.OutputMarquee(rpc))
                {
                    // local is the image updated with remoteImage, and every remote call below
                    // uses it rather than localImage.
                    var local = localImage.Update(remoteImage);
                    var remote = new RemoteRepository(_hubApi, factory.GetCredential(), Paths.Current);

                    string headerPath = null;
                    string nativeExtensionSvm = null;
                    var icon = (byte[])null;
                    var repoPath = SvmStorage.GetPath(local.Hash);

                    // Clean or base images skip header, native-extension and icon collection, so
                    // only their repo file is uploaded.
                    if (!BaseImage.IsCleanOrBase(local.Source))
                    {
                        var headerPathResult = _ExtractImageHeader(local, tempDir.Path);
                        if (headerPathResult.IsSuccess)
                        {
                            headerPath = headerPathResult.Value;
                        }
                        else
                        {
                            LogManager.Current.Trace(LogManager.TraceLevel.Info, headerPathResult.ErrorMsg);
                            //Continue on. Header isn't required.
                        }
                        // The configuration is read only when it loads; it is disposed once the
                        // extensions and icon have been taken from it.
                        using (var config = ConfigurationLoader.GetFullNoThrow(repoPath))
                        {
                            // This can be null on empty installs
                            if (config != null)
                            {
                                var nativeExtensions = Extensions.GetNativeExtensions(config);
                                if (nativeExtensions.Any())
                                {
                                    var nativeExtensionDir = Path.Combine(tempDir.Path, "extensions");
                                    var nativeExtPath = Extensions.PrepareNativeExtensionSvm(nativeExtensions, local.Hash, nativeExtensionDir);
                                    // The extension package is kept only if a path came back and
                                    // the file is actually on disk.
                                    if (!string.IsNullOrEmpty(nativeExtPath) && LongFile.FileExists(nativeExtPath))
                                    {
                                        nativeExtensionSvm = nativeExtPath;
                                    }
                                }
                                icon = config.ConvertResourceIcon(System.Drawing.Imaging.ImageFormat.Png);
                            }
                        }
                    }
                    // The progress total covers every file to upload; e.g. a 100 MB repo file plus
                    // a 2 MB header gives 102 MB, so one bar spans all uploads instead of
                    // restarting per file.
                    var fileSize = LongFile.GetFileSize(repoPath);
                    if (headerPath != null)
                    {
                        fileSize += LongFile.GetFileSize(headerPath);
                    }
                    if (nativeExtensionSvm != null)
                    {
                        fileSize += LongFile.GetFileSize(nativeExtensionSvm);
                    }

                    var progressTrans = SyncProgressWrapper.Transfer(marquee, fileSize);

                    var pushResult = remote.PushRepo(local, progressTrans.Progress);

                    if (pushResult.IsFailure)
                    {
                        // If the main repo upload fails, no header, extension, icon or
                        // file-extension data is sent.
                        return pushResult;
                    }
                    if (headerPath != null)
                    {
                        var pushHeaderResult = remote.PushConfig(local, headerPath, progressTrans.Progress);
                        if (pushHeaderResult.IsFailure)
                        {
                            // A header upload failure fails the whole push even though the repo
                            // file has already been uploaded.
                            return Return<RemoteRepository.PushResult>.Failed(string.Format("Failed to push image header for repo {0}: {1}",
                                local.Source,
                                pushHeaderResult.Error));
                        }
                    }
                    if (nativeExtensionSvm != null)
                    {
                        var pushNativeExtResult = remote.PushNativeExtension(local, nativeExtensionSvm, progressTrans.Progress);
                        if (pushNativeExtResult.IsFailure)
                        {
                            return pushNativeExtResult.AsFailed<RemoteRepository.PushResult>();
                        }
                    }

                    // The icon is only set when the configuration produced a PNG icon.
                    if (icon != null)
                    {
                        remote.PutIcon(remoteImage, icon);
                    }

                    if (local.RepoMeta.FileExtensions != null && local.RepoMeta.FileExtensions.Any())
                    {
                        remote.PostFileExtensions(local.Source, local.RepoMeta.FileExtensions);
                    }
                    // The repo upload's result is returned because it carries the visibility used
                    // in the completion message.
                    return pushResult;
                }
            }
        }

        /// <summary>
        /// Sums the sizes of all files under dir, searching subdirectories recursively.
        /// </summary>
        long DirSize(string dir)
        {
            return LongFile.GetFiles(dir, "*", SearchOption.AllDirectories)
                             .Select(LongFile.GetFileSize).Sum();
        }

        static string _PushMsg(LocalImage localImage, Image remoteImage)
        {
            return string.Format(Resources.Push_Command_UploadingFormat2,
                                 localImage.Source.PrintIdentifier(),
                                 remoteImage.PrintIdentifier());
        }

        /// <summary>
        /// Loads the image configuration from its storage file and saves it in binary form as
        /// "&lt;hash&gt;.xreg" inside tempDir. Load errors and write errors are caught separately
        /// so the message names the failing step; the caller logs either one and continues without
        /// a header.
        /// </summary>
        Return<string> _ExtractImageHeader(LocalImage remoteMeta, string tempDir)
        {
            var filePath = SvmStorage.GetPath(remoteMeta.Hash);
            try
            {
                var configuration = ConfigurationLoader.Get(filePath);
                try
                {
                    var streamer = new ConfigStreamerBinary(configuration);
                    var headerPath = Path.Combine(tempDir, remoteMeta.Hash.ToString() + ".xreg");
                    using (var headerStream = new FileStream(headerPath, FileMode.Create, FileAccess.ReadWrite))
                    {
                        streamer.Save(headerStream);
                    }
                    return Return.Success(headerPath);
                }
                catch (Exception ex)
                {
                    return Return<string>.Failed(string.Format("Failed to generate image header for repo {0}, error: {1}",
                        remoteMeta.Source,
                        ex));
                }
            }
            catch (Exception ex)
            {
                return Return<string>.Failed(string.Format("Failed to load image header or repo {0}: {1}",
                    remoteMeta.Source,
                    ex));
            }
        }

        /// <summary>
        /// Fails when any dependency is missing online, joining the trimmed names with ", " and
        /// choosing the plural or singular message by count; e.g. two missing images give "a:1,
        /// b:2" with the plural message.
        /// </summary>
        private Result _FailIfDependenciesAreMissing(LocalImage localMeta, ApplicationFactory factory)
        {
            var missingDependencies = _MissingOnlineDependencies(factory, localMeta.Hash, localMeta.Source);
            if (missingDependencies.Count == 0)
            {
                return Result.Success();
            }
            var missingImageNames = missingDependencies.Select(d => d.Source.PrintIdentifier(TagDisplay.Trimmed));
            var missingDependenciesStr = string.Join(", ", missingImageNames);
            if (missingDependencies.Count > 1)
            {
                return Result.Failed(Resources.Push_Command_Depedencies_Not_Online1, missingDependenciesStr);
            }
            else
            {
                return Result.Failed(Resources.Push_Command_Depedency_Not_Online1, missingDependenciesStr);

            }
        }

        /// <summary>
        /// Reads the dependency list from the downloaded image file and asks the hub for tag info
        /// of all dependencies in one batch. Only if some dependency is absent from the reply, or
        /// none of its tags matches its hash, does it check every dependency with a HEAD request to
        /// list the ones really missing. An empty list means all dependencies were found.
        /// </summary>
        private List<Image> _MissingOnlineDependencies(ApplicationFactory factory, Hash hash, Image localImage)
        {
            var downloader = factory.GetImageDownloader(Verbosity.Quiet);
            var downloadedImageMeta =
                downloader.GetDownloadedImage(hash, localImage);

            var depedencies = DependencyReader.GetDependenciesFromSvm(downloadedImageMeta.Path);

            var creds = factory.GetCredential();
            if (depedencies.Any())
            {
                var result = _TryOnlineTaggedVersions(factory, depedencies, creds);
                foreach (var depedency in depedencies)
                {
                    // A 404 from the batch call gives an empty dictionary, so in that case the
                    // first dependency already leads to the per-image check.
                    if (!result.ContainsKey(depedency))
                    {
                        return _MissingDependencyImages(creds, depedencies);
                    }
                    if (_HashMissingRemotely(result, depedency))
                    {
                        return _MissingDependencyImages(creds, depedencies);
                    }
                }
                return new List<Image>();
            }
            else
            {
                return new List<Image>();
            }
        }

        private List<Image> _MissingDependencyImages(Credential creds, IEnumerable<Image> depedencies)
        {
            // A dependency counts as missing when the HEAD request to its repo URL for the exact
            // hash returns no response.
            var dependenciesThatAreMissing = depedencies.Where(dependency =>
                    !_ImageUrlExists(_hubApi.RemoteRepoImageUrl(dependency, dependency.Hash), creds));
            return dependenciesThatAreMissing.ToList();
        }

        private static bool _ImageUrlExists(Uri uri, Credential creds)
        {
            // The response is disposed right after the null check; only its presence matters.
            using (var response = RestUtils.GetResponse(uri, creds, "HEAD"))
            {
                return response != null;
            }
        }

        /// <summary>
        /// Returns true when no tag's revision matches the dependency hash, that is when the exact
        /// hash was not found remotely.
        /// </summary>
        private static bool _HashMissingRemotely(Dictionary<Image, MutliRequestTagInfo> result, Image depedency)
        {
            // All returns true for an empty Tags list, so a dependency with no tags counts as
            // missing remotely.
            return result[depedency].Tags.All(t => t.Revision.ImageId != depedency.Hash.ToString());
        }


        /// <summary>
        /// Only a WebException with HTTP 404 is turned into an empty map; other statuses and
        /// exceptions propagate to the caller.
        /// </summary>
        private Dictionary<Image, MutliRequestTagInfo> _TryOnlineTaggedVersions(ApplicationFactory factory, IEnumerable<Image> depedencies, Credential creds)
        {
            try
            {
                return _hubApi.BatchStreamHashesRequest(depedencies, creds);
            }
            catch (System.Net.WebException ex)
            {
                var response = ex.Response as System.Net.HttpWebResponse;
                // response is null when no HTTP response was received, and that case is rethrown
                // like any non-404 status.
                if (response != null && response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Verbose, "Could not find all remote repos. {0}", ex);
                    return new Dictionary<Image, MutliRequestTagInfo>();
                }
                else
                {
                    throw;
                }
            }
        }
    }


    /// <summary>
    /// Holds the factory so GetRemoteImage can look up the current user name for the default
    /// namespace.
    /// </summary>
    class PushCommandUtils
    {
        private readonly ApplicationFactory _factory;

        public PushCommandUtils(ApplicationFactory factory)
        {
            _factory = factory;
        }

        /// <summary>
        /// Uses remoteName when given, else the local name. The user name becomes the namespace
        /// only when defaults are allowed, the local image is not an Xvm image and the chosen name
        /// has no namespace. For example, "tool:2" becomes the user's "tool:2", while "org/tool:2"
        /// is returned unchanged.
        /// </summary>
        public Image GetRemoteImage(Image localImage, Image remoteName = null, bool noDefaultNamespace = false)
        {
            var name = remoteName ?? localImage;
            if (!noDefaultNamespace
                && !XvmImage.IsXvm(localImage)
                && string.IsNullOrEmpty(name.Namespace))
            {
                return Images.Image.Create(_factory.GetUsername(), name.Name, name.Tag);
            }
            return name;
        }

        /// <summary>
        /// Virtual, so the message choice can be overridden; the public flag decides which resource
        /// string is returned.
        /// </summary>
        public virtual string GetVisibilityStatus(RemoteRepository.PushResult pushResult)
        {
            if (IsPublic(pushResult))
            {
                return Resources.Push_Command_ImagePublic;
            }
            else
            {
                return Resources.Push_Command_ImagePrivate;
            }
        }

        public bool IsPublic(Repository.RemoteRepository.PushResult pushResult)
        {
            return pushResult.IsPublic;
        }
    }
}
