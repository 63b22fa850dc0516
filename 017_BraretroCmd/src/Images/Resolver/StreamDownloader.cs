/*
 * Downloads two stream assets of an image, the package configuration and the prefetch data, into a
 * cache keyed by hash and revision, and returns the cached file path. Each download method checks
 * the cache first and, on a hit, returns the cached path without any network access. The package
 * configuration is fetched over HTTP into a temporary directory and then moved into the cache. The
 * prefetch goes through the TSync client, with progress shown on a buffering marquee, and its
 * failures come back as a failed Return instead of an exception.
 */
namespace Braretro.Cmd.Images.Resolver
{
    using System;
    using System.IO;
    using Common.Shared;
    using Hub;
    using Ksync;
    using Repository;
    using Ticket;
    using Commands;
    using Output;
    using Common.Logging;
    using Progress;
    using Properties;
    using Sync;
    using Sync.Status;
    using XStream.Model.Assets;
    using XStream.Model.Build;

    public class StreamDownloader
    {
        /// <summary>
        /// Names under which the two assets are stored in the stream cache, computed once from the
        /// model compiler's naming.
        /// </summary>
        private static readonly string PrefetchAssetName = ModelCompiler.GetStreamFilename(AssetTypes.StreamingPrefetch, 0);
        private static readonly string PackageConfigAssetName = ModelCompiler.GetStreamFilename(AssetTypes.Package, 0);

        private readonly LineOutput _lineOutput;
        private readonly Verbosity _verbosity;
        private readonly Credential _creds;
        private readonly HubApi _hubApi;

        public StreamDownloader(LineOutput lineOutput, HubApi hubApi, Credential creds, Verbosity verbosity)
        {
            _lineOutput = lineOutput;
            _hubApi = hubApi;
            _creds = creds;
            _verbosity = verbosity;
        }

        /// <summary>
        /// Roots the cache at StreamRepoPaths.Current and keys it by the hash argument.
        /// DownloadPrefetch instead roots its cache at the images directory and takes the hash from
        /// streamPaths.
        /// </summary>
        public string DownloadPackageConfig(Image image, Hash hash, StreamPaths streamPaths)
        {
            var repoCache = new StreamRepoCache(StreamRepoPaths.Current, hash, streamPaths.Revision);

            if (repoCache.Contains(PackageConfigAssetName))
                return repoCache.GetPath(PackageConfigAssetName);

            using (_lineOutput.OutputMarquee())
            using (var scope = new Braretro.Common.Utility.TempDir())
            {
                var destinationDir = scope.Path;
                var destinationPath = Path.Combine(destinationDir, new Guid().ToString());

                // The response is copied into the temporary directory first, so an exception
                // during the copy skips the move and nothing lands under the cache name.
                using (var response = RestUtils.GetResponse(streamPaths.PackageConfig, _creds))
                using (var responseStream = response.GetResponseStream())
                using (var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write))
                    responseStream.CopyTo(fileStream);

                // The move runs inside the TempDir scope, before that scope is disposed.
                return repoCache.MoveIntoCache(destinationPath, PackageConfigAssetName);
            }
        }

        public Return<String> DownloadPrefetch(Image image, StreamPaths streamPaths)
        {
            using (Tracer.Current.StartTraceScope(
                "StreamDownloader.DownloadPrefetch",
                string.Format("Downloading prefetch for image: {0}", image.PrintIdentifier(TagDisplay.Trimmed, true))))
            {
                var repoCache = new StreamRepoCache(new StreamRepoPaths(Paths.Current.ImagesDir), streamPaths.Hash, streamPaths.Revision);
                var cachedFile = repoCache.GetPath(PrefetchAssetName);

                // On a cache hit the user is told the local copy is used, and no download happens.
                if (repoCache.Contains(PrefetchAssetName))
                {
                    ImageDownloader.PrintUsingLocalImage(_lineOutput, image, _verbosity);
                    return cachedFile;
                }

                using (var marquee = _BufferingStreamMarquee(image))
                {
                    // TSync writes straight to the cache path, which is then handed to
                    // MoveIntoCache under the prefetch asset name.
                    var prefetchOutputFile = cachedFile;
                    var uri = GetKsyncPrefetchUri(streamPaths);

                    var kSyncWrapper = SyncProgressWrapper.Transfer(marquee);

                    try
                    {
                        TSyncClient.Download(
                            streamPaths.BaseUrl,
                            uri,
                            prefetchOutputFile,
                            _creds, kSyncWrapper.Progress
                            );
                    }
                    catch (Exception ex)
                    {
                        // Any download exception is logged with its stack trace and reported as a
                        // failed Return with a generic message, so the caller never sees the
                        // exception itself.
                        LogManager.Current.Trace(
                            LogManager.TraceLevel.Error,
                            "Stream prefetch failed: {0}\n{1}",
                            ex.Message,
                            ex.StackTrace
                            );

                        return Return.Failed(Resources.Utils_StreamDownload_Failed);
                    }

                    return repoCache.MoveIntoCache(prefetchOutputFile, PrefetchAssetName);
                }
            }
        }

        /// <summary>
        /// Setting Query replaces any query already on the prefetch URL with the fixed t=f
        /// parameter.
        /// </summary>
        private Uri GetKsyncPrefetchUri(StreamPaths streamPaths)
        {
            var ub = new UriBuilder(streamPaths.Prefetch) { Query = "t=f" };
            return ub.Uri;
        }

        /// <summary>
        /// Above Quiet verbosity, shows a marquee with a formatted message and an RPC event named
        /// buffering that carries the same name, type and remote display name. Otherwise it returns
        /// an EmptyMarquee, so callers can always dispose the result in a using block.
        /// </summary>
        public IMarquee _BufferingStreamMarquee(Image image)
        {
            if (_verbosity > Verbosity.Quiet)
            {
                var message = string.Format(
                     Resources.Utils_StreamingPreftchFormat3,
                     image.GetTypeString(),
                     image.PrintNameTag(TagDisplay.Trimmed),
                     image.GetRemoteDisplayName(_hubApi)
                    );

                return _lineOutput.OutputMarquee(
                          new RpcOutput(message)
                          {
                              Event = "buffering",
                              Name = image.PrintNameTag(TagDisplay.Trimmed),
                              Type = image.GetTypeString(),
                              Url = image.GetRemoteDisplayName(_hubApi)
                          });
            }

            return new EmptyMarquee();
        }
    }
}
