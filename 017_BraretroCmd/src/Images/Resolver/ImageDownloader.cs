/*
 * Turns image references into locally available images: each image is resolved through
 * ImageResolver, looked up in local SVM storage, and downloaded from the hub only when missing or
 * forced, either as a whole package or as a stream. After each download, the local repository
 * catalogue is updated, and RecursiveDownloader then reads the downloaded image's dependency list
 * and fetches and nests every dependency the same way. The higher-level methods assemble runnable
 * sets from an optional Xvm image, a base image, layers and temp images, sharing one progress
 * tracker sized from the bytes still missing locally. Cache misses are also written to the
 * "cachelog" trace source.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Braretro.Cmd.XenoStream;
using Braretro.Cmd.Commands;
using Braretro.Cmd.Hub;
using Braretro.Cmd.Ksync;
using Braretro.Cmd.Output;
using Braretro.Cmd.Repository;
using Braretro.Common.Logging;
using Braretro.Common.Shared;

namespace Braretro.Cmd.Images.Resolver
{
    public class ImageDownloader
    {
        private const int CACHE_MISS_EVENT_ID = 1;

        private readonly HubApi _hubApi;
        private readonly LocalRepositories _repo;

        /// <summary>
        /// Internal so RecursiveDownloader can resolve dependencies with the same resolver before
        /// downloading them.
        /// </summary>
        internal readonly ImageResolver _resolver;
        private readonly Credential _creds;
        private readonly StreamDownloader _streamDownloader;
        private readonly Verbosity _verbosity;
        private readonly LineOutput _lineOutput;
        static readonly TraceSource _cacheLog = new TraceSource("cachelog");

        static ImageDownloader()
        {
            // Runs once before any instance is built, removing the listener named "default" from
            // the shared cache-miss trace source.
            _cacheLog.Listeners.Remove("default");
        }
        
        public ImageDownloader(HubApi hubApi, LocalRepositories repo, LineOutput lineOutput, ImageResolver resolver, 
            Credential creds, Verbosity verbosity)
        {
            _hubApi = hubApi;
            _repo = repo;
            _resolver = resolver;
            _lineOutput = lineOutput;
            _creds = creds;
            _verbosity = verbosity;
            _streamDownloader = new StreamDownloader(lineOutput, hubApi, creds, _verbosity);
        }

        /// <summary>
        /// Returns null when SvmStorage has no path for the hash, which callers treat as a cache
        /// miss; a hit also prints the "using" message.
        /// </summary>
        public DownloadedImage GetDownloadedImage(Hash hash, Image img)
        {
            var path = SvmStorage.FindSvmPath(hash);
            if (path != null)
            {
                PrintUsingLocalImage(_lineOutput, img, _verbosity);
                return new DownloadedImage(path, hash, img, null);
            }
            return null;
        }

        /// <summary>
        /// With force set, the local lookup is skipped, so the image is always fetched again. A
        /// stream download is used only when enableStream is set and the image lists at least one
        /// stream; otherwise the full package is downloaded. Local metadata is updated for both
        /// hits and downloads.
        /// </summary>
        public DownloadedImage DownloadResolvedImage(ResolvedImage remote,
            Func<IMarquee, SyncProgressWrapper> progressHandler, bool enableStream, bool pin = false, bool force = false)
        {
            if (remote.Hash == null)
            {
                throw new ArgumentNullException();
            }

            DownloadedImage file = null;
            if (!force)
            {
                file = GetDownloadedImage(remote.Hash, remote.Source);
            }

            if (file == null)
            {
                // Every miss, forced or not, is logged with event id 1 as the full identifier
                // followed by the hash.
                _cacheLog.TraceEvent(TraceEventType.Information, CACHE_MISS_EVENT_ID, "{0} {1}", remote.Source.PrintIdentifierFull, remote.Hash);
                if (enableStream && remote.Streams.Any())
                {
                    file = _DownloadRemoteStream(remote);
                }
                else
                {
                    file = _DownloadRemoteImage(remote, _creds, progressHandler);
                    // Runs only on the full-package path, right after the download.
                    Streams.DeleteCacheDir(file);
                }
            }

            if (file != null)
            {
                _AddOrUpdateLocalMeta(remote, file, pin);
            }
            return file;
        }

        /// <summary>
        /// Images whose SVM path is marked for all users get no catalogue entry. A new or changed
        /// hash gets a fresh creation date and online repository info. An unchanged hash is
        /// rewritten only for RemoteImage instances, keeping the stored creation date and metadata
        /// but refreshing resolve time and pin.
        /// </summary>
        private void _AddOrUpdateLocalMeta(ResolvedImage remote, DownloadedImage file, bool pin)
        {
            if (file.SvmPath.AllUsers)
            {
                return;
            }
            var existingTag = _repo.GetExactMatch(remote.Source);
            if (existingTag == null || !Equals(existingTag.Hash, remote.Hash))
            {
                using (_lineOutput.OutputMarquee())
                {
                    var created = ImagesCreateDate(remote, file, existingTag);
                    var repoMeta = TryOnlineMeta(remote);
                    _repo.UpdateImage(remote.Source, remote.Hash, remote.Streams, created, repoMeta, remote.ResolveTime, pin);
                }
            }
            else if (remote is RemoteImage)
            {
                _repo.UpdateImage(remote.Source, remote.Hash, remote.Streams, existingTag.Created, existingTag.RepoMeta, remote.ResolveTime, pin);
            }

            if (remote.Source.Root.Tag.IsEmpty)
            {
                // We don't store meta data for tag repositories, so don't create one if it's not there
                if (existingTag == null || remote.ResolveTime > existingTag.ResolveTimeOrMin)
                {
                    _repo.UpdateRepo(remote.Source.Namespace, remote.Source.Name, null, lastOnlineCheck: remote.ResolveTime);
                }
            }
        }

        /// <summary>
        /// A remote date more than one year past DateTime.MinValue is trusted. Anything earlier,
        /// such as an unset default value, falls back to the existing tag's date or, for a new
        /// entry, the downloaded file's last write time.
        /// </summary>
        private DateTime ImagesCreateDate(ResolvedImage remote, DownloadedImage file, LocalImage existingTag)
        {
            var created = remote.Created;
            var min = DateTime.MinValue;
            if (created > min.AddYears(1))
            {
                return remote.Created;
            }
            return existingTag == null ? File.GetLastWriteTime(file.Path) : existingTag.Created;
        }

        /// <summary>
        /// Only WebException is absorbed, giving null metadata and a trace line; other exceptions
        /// propagate to the caller.
        /// </summary>
        private LocalRepositoryMeta TryOnlineMeta(ResolvedImage remote)
        {
            try
            {
                return new LocalRepositoryMeta(_hubApi.Get(_creds, remote.Source.Namespace, remote.Source.Name));
            }
            catch (System.Net.WebException ex)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Info, "No info online for: {0}\n{1}", remote, ex);
                return null;
            }
        }

        /// <summary>
        /// The marquee is created and disposed around the transfer only, so the progress display
        /// ends before the result is wrapped as an SVM path.
        /// </summary>
        private DownloadedImage _DownloadRemoteImage(ResolvedImage remote, Credential creds, 
            Func<IMarquee, SyncProgressWrapper> progressHandler)
        {
            var image = remote.Source;
            string zipPath;
            using (var marquee = PrintDownloadingImageMarquee(image))
            {
                var progress = progressHandler(marquee);
                zipPath = _hubApi.DownloadImage(creds, image, remote.Hash, progress.Progress);
            }
            var unzipped = new SvmPath(zipPath, AllUsers.Enabled);
            return new DownloadedImage(unzipped, remote.Hash, remote.Source);
        }

        /// <summary>
        /// The highest entry of Streams picks the stream URL. The package config is downloaded and
        /// wrapped first, and then the prefetch data is fetched; a prefetch failure aborts the
        /// whole download. InvalidDataException and ImageDownloadFailed pass through unchanged,
        /// while any other exception is logged and replaced by a generic ImageDownloadFailed. The
        /// URL lookup sits outside the try, so its exceptions are not converted.
        /// </summary>
        internal DownloadedImage _DownloadRemoteStream(ResolvedImage stream)
        {
            if (stream.Streams == null || stream.Streams.Count() == 0) 
            {
                throw new ArgumentException("stream");
            }
            var pkgCfg = _hubApi.RemoteRepoStreamUrl(stream.Source, stream.Hash, stream.Streams.Max());
            try
            {
                var image = stream.Source;

                var downloadedImage = new DownloadedImage(
                    new SvmPath(_streamDownloader.DownloadPackageConfig(image, stream.Hash, pkgCfg), AllUsers.Enabled),
                    stream.Hash, image, pkgCfg.Model);
                var prefetchResult = _streamDownloader.DownloadPrefetch(image, pkgCfg);
                if (prefetchResult.IsFailure)
                {
                    throw new ImageDownloadFailed(prefetchResult.ErrorMsg);
                }

                return downloadedImage;
            }
            catch (InvalidDataException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Warning, 
                    "Exception while downloading p.xreg file '{0}': {1}\n{2}", pkgCfg.PackageConfig, ex.Message, ex.StackTrace);
                if (ex is ImageDownloadFailed)
                {
                    throw ex;
                }
                throw new ImageDownloadFailed(Properties.Resources.Utils_StreamDownload_Failed);
            }
        }

        public static void PrintUsingLocalImage(LineOutput output, Image image, Verbosity verbosity)
        {
            // Quiet and lower verbosity print nothing here, whereas the downloading marquee still
            // appears at Quiet.
            if (verbosity > Verbosity.Quiet)
            {

                output.OutputLine(new RpcOutput(image.UsingMessage())
                {
                    Event = "using",
                    Type = image.GetTypeString(),
                    Name = image.PrintNameTag()
                });  
            }
        }

        /// <summary>
        /// Each call builds a new RecursiveDownloader, so deduplication state is not shared between
        /// calls.
        /// </summary>
        public DownloadedImages DownloadDependencies(DownloadedImage image, Func<IMarquee, SyncProgressWrapper> progressHandler)
        {
            var recursiveDownloader = new RecursiveDownloader(this, progressHandler);
            return recursiveDownloader.RecursiveResolve(image);
        }
            
        /// <summary>
        /// A resolve failure is returned as a failed Return. Progress is sized from this single
        /// image and its dependency sizes, not counting parts already stored locally.
        /// </summary>
        public Return<DownloadedImages> DownloadImageFully(Image image, ImageFetchRule fetch = ImageFetchRule.LocalFirst,
            bool allowStream = false, bool pin = false, bool force = false)
        {
            var resolvedImage = _resolver.Resolve(image, fetch);
            if (resolvedImage.IsFailure)
            {
                return resolvedImage.AsFailed();
            }
            var progress = OverallDownloadProgress(new[] { resolvedImage.Value });
            return DownloadResolvedImageWithDependency(resolvedImage, progress.Transfer, allowStream, pin, force); 
        }

        private DownloadedImages DownloadResolvedImageWithDependency(ResolvedImage remote,
            Func<IMarquee, SyncProgressWrapper> progressHandler, bool allowStream, bool pin = false, bool force = false)
        {
            var image = DownloadResolvedImage(remote, progressHandler, allowStream, pin, force);
            return DownloadDependencies(image, progressHandler);
        }

        public List<DownloadedImages> DownloadImagesFully(IEnumerable<Image> layerImages, IEnumerable<Image> tempImages,
            ImageFetchRule fetch = ImageFetchRule.LocalFirst, bool allowStream = false)
        {
            // Temp images are resolved and materialised before the layers, so a failing temp image
            // throws first.
            var tempResolved = _resolver.ResolveImagesOrThrow(tempImages, fetch).ToList();
            var layersResolved = _resolver.ResolveImagesOrThrow(layerImages, fetch);
            
            return DownloadResolvedImagesList(layersResolved, tempResolved, allowStream);
        }

        public IEnumerable<DownloadedImages> DownloadImagesOrConfig(IEnumerable<Image> images, 
            bool allowStream = true)
        {
            // Passes no temp images and flattens the nested per-layer results into one sequence.
            var resolved = DownloadImagesFully(images, Enumerable.Empty<Image>(), ImageFetchRule.LocalFirst, allowStream);
            return DownloadedImages.Flatten(resolved);
        }

        /// <summary>
        /// Resolves the Xvm image local-first and downloads it with its dependencies, never as a
        /// stream. The result has no main image and empty layer lists.
        /// </summary>
        public RunnableImageSet DownloadRunnableXvm(Release xvmOverwrite = null)
        {
            var resolvedXvm = _ResolveXvmFromVersion(xvmOverwrite, ImageFetchRule.LocalFirst);
            var progress = OverallDownloadProgress(new[] { resolvedXvm.Value });
            var xvm = DownloadResolvedImageWithDependency(resolvedXvm.Value, progress.Transfer, false);

            return new RunnableImageSet(xvm, null,
                new DownloadedImages[0], new ResolvedImage[0]);
        }

        public Return<RunnableImageSet> DownloadRunnableImageSet(IEnumerable<Image> layerImages,
            IEnumerable<Image> tempImages, ImageFetchRule imageFetch = ImageFetchRule.LocalFirst,
            Isolation.IsolationLevel isolation = Isolation.IsolationLevel.Full, Release xvm = null, 
            bool allowStream = true, bool includeBaseImages = true, bool includeXvm = true)
        {
            // Resolves the layer references first and hands off to the pre-resolved overload,
            // returning on the first resolve failure.
            var preResolved = _resolver.ResolveImages(layerImages, imageFetch);
            if (preResolved.IsFailure)
            {
                return preResolved.AsFailed();
            }
            return DownloadRunnableImageSet(preResolved.Value.ToList(), tempImages, 
                imageFetch, isolation, xvm, allowStream, includeBaseImages, includeXvm);
        }

        public Return<RunnableImageSet> DownloadRunnableImageSet(IEnumerable<ResolvedImage> preResolvedLayerImages,
            IEnumerable<Image> tempImages, ImageFetchRule imageFetch = ImageFetchRule.LocalFirst,
            Isolation.IsolationLevel isolation = Isolation.IsolationLevel.Full, Release xvm = null,
            bool allowStream = true, bool includeBaseImages = true, bool includeXvm = true)
        {
            // The order of work is: check the Xvm version, add a base image if none is present,
            // resolve temp images, size progress over everything, then download the Xvm followed
            // by the layers. The returned set carries the caller's original pre-resolved layers,
            // without any inserted base image.
            ResolvedImage xvmResolved = null;
            if (includeXvm)
            {
                var resolvedXvm = _ResolveXvmFromVersion(xvm, imageFetch);
                if (resolvedXvm.IsFailure)
                {
                    return resolvedXvm.AsFailed();
                }
                xvmResolved = resolvedXvm.Value;
                if (!Images.Xvm.XvmMinimumSupportedVersion.IsSatisfied(xvmResolved.Source.Tag))
                {
                    // The minimum version string is passed as the format argument of the too-old
                    // message.
                    return Return.Failed(Properties.Resources.XvmImage_TooOld1, "11.6.372");
                }
            }
            // The main image is taken before any base image is inserted, so it stays the caller's
            // first layer.
            var mainImage = preResolvedLayerImages.FirstOrDefault();
            var resolvedLayers = preResolvedLayerImages.ToList();
            var tempImageSource = new List<Image>();
            if (includeBaseImages)
            {
                // A base image is added only when no layer already is one: Clean for
                // IsolationLevel.None, Base otherwise. It goes at index 0, so it is downloaded as
                // the lowest layer.
                var baseImage = resolvedLayers.Select(image => image.Source).OfType<Images.Base.BaseImage>().FirstOrDefault();
                if (baseImage == null)
                {
                    baseImage = isolation == Isolation.IsolationLevel.None 
                        ? Images.Base.BaseImage.Clean : Images.Base.BaseImage.Base;
                    var resolvedBase = _resolver.Resolve(baseImage, imageFetch);
                    if (resolvedBase.IsFailure)
                    {
                        return resolvedBase.AsFailed();
                    }
                    resolvedLayers.Insert(0, resolvedBase.Value);
                }
            }
            tempImageSource.AddRange(tempImages);
            var resolvedTempImages = _resolver.ResolveImages(tempImageSource,
                imageFetch);
            if (resolvedTempImages.IsFailure)
            {
                return resolvedTempImages.AsFailed();
            }

            var orderedImages = resolvedLayers.Concat(resolvedTempImages.Value);
            if (xvmResolved != null)
            {
                orderedImages = orderedImages.Concat(new[] {xvmResolved});
            }
            // If image has been previously downloaded and has all required images, but no repo meta info
            // the images wouldn't be added to catalogue, so the following commands don't know the image
            // This always ensures that image repo gets updated
            var progress = OverallDownloadProgress(orderedImages);
            // The Xvm image is downloaded before the layers, with streaming off regardless of
            // allowStream.
            var xvmDownloaded = xvmResolved != null
                ? DownloadResolvedImageWithDependency(xvmResolved, progress.Transfer, false) : null;
            var downloadedLayers = DownloadResolvedImagesList(resolvedLayers, resolvedTempImages.Value, allowStream, progress.Transfer);
            DownloadedImages main = null;
            if (mainImage != null)
            {
                // Matches by Source, so main stays null if no downloaded layer has the same source
                // as the first pre-resolved layer.
                main = downloadedLayers.Find(di => di.Source == mainImage.Source);
            }
            return new RunnableImageSet(xvmDownloaded, main, downloadedLayers.ToArray(), preResolvedLayerImages.ToArray());
        }

        private SyncProgressWrapper.OverallDownloadProgress OverallDownloadProgress(IEnumerable<ResolvedImage> images)
        {
            return new SyncProgressWrapper.OverallDownloadProgress(CalculateDownloadSize(images));
        }

        /// <summary>
        /// Temp images that are Clean or Base, or that already appear among the layers, are
        /// dropped. Layers are deduplicated so that a repeat moves to its last position. Only the
        /// final layer, the main one, may stream; all others download in full. Because the LINQ
        /// chain is lazy, ToList runs each download in order (layers, main, temps), and each
        /// image's dependencies are fetched before the next image starts.
        /// </summary>
        public List<DownloadedImages> DownloadResolvedImagesList(IEnumerable<ResolvedImage> layerImages,
            IEnumerable<ResolvedImage> tempImages, bool allowStream, Func<IMarquee, SyncProgressWrapper> progressHandler = null)
        {
            var tempImageList = new List<ResolvedImage>();
            foreach (var t in tempImages)
            {
                if (!Images.Base.BaseImage.IsCleanOrBase(t.Source))
                {
                    tempImageList.Remove(t);

                    // Don't add temp images if they are already defined in the layer list
                    // (e.g. Clean or Base will be renamed to Temp, otherwise)
                    if (!layerImages.Contains(t))
                    {
                        tempImageList.Add(t);
                    }
                }
            }
            var layerImageList = new List<ResolvedImage>();
            foreach (var t in layerImages)
            {
                layerImageList.Remove(t);
                layerImageList.Add(t);
            }
            // Without a supplied handler, SyncProgressWrapper.Transfer is used, so progress is not
            // tied to an overall total.
            progressHandler = progressHandler ?? SyncProgressWrapper.Transfer;
            var downloadedLayers = layerImageList
                .Take(layerImageList.Count - 1).Select(image => DownloadResolvedImage(image, progressHandler, false));
            var downloadedMainLayer = layerImageList.Skip(layerImageList.Count - 1)
                .Select(image => DownloadResolvedImage(image, progressHandler, allowStream));
            var downloadedTempSet = tempImageList.Select(image => DownloadResolvedImage(image, progressHandler, false));
            return downloadedLayers.Concat(downloadedMainLayer).Concat(downloadedTempSet)
                .Select(i => DownloadDependencies(i, progressHandler)).ToList();
        }

        /// <summary>
        /// A null version becomes Release.Unspecified and is left empty for the resolver. A
        /// non-empty version below the supported minimum is replaced by the minimum, and the user
        /// is told. The image is built with an unspecified hash, so the resolver chooses the
        /// concrete build.
        /// </summary>
        private Return<ResolvedImage> _ResolveXvmFromVersion(Release verOrNull, ImageFetchRule imageFetch)
        {
            var ver = verOrNull ?? Release.Unspecified;
            if (!ver.IsEmpty && !Images.Xvm.XvmMinimumSupportedVersion.IsSatisfied(ver))
            {
                _lineOutput.OutputLine(Properties.Resources.XvmImage_UseMinimumVersion, "11.6.372");
                ver = Images.Xvm.XvmMinimumSupportedVersion.MinimumVersion;
            }
            var xvm = new Images.Xvm.XvmImage(ver, Hash.Unspecified);
            return _resolver.Resolve(xvm, imageFetch);
        } 
        
        private IMarquee PrintDownloadingImageMarquee(Image image)
        {
            // Upgrade wording is used when the requested tag is newer than the highest local tag,
            // and fetch wording when it is not. With no local tags, only Base and Xvm images get
            // version-specific wording; others keep the generic "downloading from" text. Below
            // Quiet, an EmptyMarquee is returned, so callers can always dispose the result.
            if (_verbosity >= Verbosity.Quiet)
            {
                var text = string.Format(Properties.Resources.Generic_DownloadingImageFrom, image.GetTypeString(), image.PrintNameTag(),
                    image.GetRemoteDisplayName(_hubApi));
                if (!image.Tag.IsEmpty)
                {
                    var versions = _repo.GetRepoTags(image.Namespace, image.Name);
                    if (versions.Count() > 0)
                    {
                        var latestLocal = versions.OrderByDescending(r => r).First();
                        if (image.Tag.CompareTo(latestLocal) > 0)
                        {
                            if (image is Images.Xvm.XvmImage)
                            {
                                text = string.Format(Properties.Resources.Generic_UpgradingVmTo, image.PrintTag());
                            }
                            else
                            {
                                text = string.Format(Properties.Resources.Generic_UpgradingImageTo, image.Name, image.PrintTag());
                            }
                        }
                        else
                        {
                            if (image is Images.Xvm.XvmImage)
                            {
                                text = string.Format(Properties.Resources.Generic_FetchingVmVersion, image.PrintTag());
                            }
                            else
                            {
                                text = string.Format(Properties.Resources.Generic_FetchingImageVersion, image.Name, image.PrintTag());
                            }
                        }
                    }
                    else
                    {
                        if (image is Images.Base.BaseImage)
                        {
                            text = string.Format(Properties.Resources.Generic_DownloadingImageVersion, image.Name, image.PrintTag());
                        }
                        else if (image is Images.Xvm.XvmImage)
                        {
                            text = string.Format(Properties.Resources.Generic_DownloadingVmVersion, image.PrintTag());
                        }
                    }
                }
                return _lineOutput.OutputMarquee(new RpcOutput(text)
                {
                    Event = "downloading",
                    Name = image.PrintNameTag(),
                    Type = image.GetTypeString(),
                    Url = image.GetRemoteDisplayName(_hubApi)
                });
            }
            else
            {
                return new EmptyMarquee();
            }
        }

        /// <summary>
        /// Sizes are keyed by hash, so a dependency shared by several images is counted once, with
        /// later entries overwriting earlier ones. Only hashes missing from local SVM storage are
        /// summed. Example: images of 50 and 70 sharing a 100 dependency, with the first image
        /// already local, total 170.
        /// </summary>
        private long CalculateDownloadSize(IEnumerable<ResolvedImage> images)
        {
            Dictionary<Hash, long> allImages = new Dictionary<Hash, long>();
            foreach (var image in images)
            {
                allImages[image.Hash] = image.Size;
                foreach (var dep in image.DependencySizes)
                {
                    allImages[dep.Key] = dep.Value;
                }
            }
            return allImages
                .Where(img => SvmStorage.FindSvmPath(img.Key) == null)
                .Select(img => img.Value).Sum();
        }

    }

    /// <summary>
    /// Works in two passes. First, dependencies are downloaded depth-first, and every downloaded
    /// image, including the root, is recorded. Second, the tree is rebuilt from each image's SVM
    /// dependency list by looking up the recorded images by hash. The instance holds state from its
    /// first pass, so each root needs a new downloader.
    /// </summary>
    public class RecursiveDownloader
    {
        private readonly ImageDownloader _downloader;
        private readonly Func<IMarquee, SyncProgressWrapper> _progress;

        public RecursiveDownloader(ImageDownloader downloader, Func<IMarquee, SyncProgressWrapper> progressHandler)
            : this(downloader, progressHandler, Enumerable.Empty<DownloadedImages>())
        { }
        /// <summary>
        /// Holds every downloaded image from the first pass; the second pass indexes it by hash, so
        /// each dependency named there must have been recorded.
        /// </summary>
        private readonly HashSet<DownloadedImage> _dependencies = new HashSet<DownloadedImage>();
        /// <summary>
        /// Dependency references already walked; an entry is added only after its subtree has been
        /// fetched.
        /// </summary>
        private readonly HashSet<Image> _allreadyIncluded = new HashSet<Image>();
        private readonly Dictionary<Hash, DownloadedImages> _alreadyResolved = new Dictionary<Hash, DownloadedImages>();

        public RecursiveDownloader(ImageDownloader downloader, Func<IMarquee, SyncProgressWrapper> progressHandler, IEnumerable<DownloadedImages> alreadyResolved)
        {
            _downloader = downloader;
            _progress = progressHandler;
            foreach (var res in alreadyResolved)
            {
                // Entries whose hash prints as empty are not indexed, so they can never be reused
                // as already resolved.
                if (!string.IsNullOrEmpty(res.Hash.ToString()))
                {
                    _alreadyResolved[res.Hash] = res;
                }
            }
        }
        public DownloadedImages RecursiveResolve(DownloadedImage image)
        {
            _FetchAllDependencies(image);
            var byHash = _dependencies.ToDictionary(d => d.Hash);
            return RecursiveResolve(image, byHash);
        }

        private DownloadedImages RecursiveResolve(DownloadedImage image, IDictionary<Hash, DownloadedImage> byHash)
        {
            // Nested results are rebuilt for each occurrence, so a dependency shared by two
            // parents produces two subtrees.
            var resolvedDependencies =
                DependencyReader.GetDependenciesFromSvm(image.Path).Select(dependency => RecursiveResolve(byHash[dependency.Hash], byHash));
            return DownloadedImages.Create(image, resolvedDependencies);
        }

        /// <summary>
        /// An image is added to the set only after its dependencies are fetched, so the set fills
        /// bottom-up.
        /// </summary>
        private void _FetchAllDependencies(DownloadedImage image)
        {
            if (_dependencies.Contains(image))
            {
                return;
            }
            _FetchDependencies(image, _progress);
            _dependencies.Add(image);
        }

        private void _FetchDependencies(DownloadedImage metaInfo, Func<IMarquee, SyncProgressWrapper> progressHandler)
        {
            foreach (var dependency in DependencyReader.GetDependenciesFromSvm(metaInfo.Path))
            {
                if (!_allreadyIncluded.Contains(dependency))
                {
                    var resolved = _ResolveImageItselfOnly(dependency, progressHandler);
                    _FetchAllDependencies(resolved);
                    _allreadyIncluded.Add(dependency);
                }
            }
        }
        
        /// <summary>
        /// Images supplied at construction are reused by hash; anything else is resolved
        /// local-first and downloaded without streaming, which also updates the local catalogue.
        /// </summary>
        private DownloadedImage _ResolveImageItselfOnly(Image dependency, Func<IMarquee, SyncProgressWrapper> progressHandler)
        {
            if (_alreadyResolved.ContainsKey(dependency.Hash))
            {
                return _alreadyResolved[dependency.Hash];
            }
            var resolved = _downloader._resolver.Resolve(dependency, ImageFetchRule.LocalFirst);
            return _downloader.DownloadResolvedImage(resolved, progressHandler, false);
        }
    }

}
