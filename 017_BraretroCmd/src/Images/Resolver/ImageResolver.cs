/*
 * Turns a requested image reference into a ResolvedImage by choosing between the best local
 * repository match and a revision looked up on the hub, following an ImageFetchRule. Resolve
 * drives the choice through _SelectLocalOrRemoteImage, which may call _QueryRemoteImage and
 * _ResolveRemote. A successful but empty selection is turned into an ImageNotFound failure, and
 * the throwing variants raise that error instead. When nothing is found, the message lists
 * available local and remote tags, with a separate listing for XVM images.
 * IsHubRequiredToResolveImages predicts, without contacting the hub, whether resolving a set of
 * images would need it.
 */
namespace Braretro.Cmd.Images.Resolver
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using Common.Shared;
    using Hub;
    using Ticket;
    using Repository;
    using Commands;
    using Output;
    using Xvm;
    using Common.Logging;
    using Properties;

    public class ImageResolver
    {
        private readonly HubApi _hubApi;
        private readonly LocalRepositories _repo;
        private readonly Credential _creds;
        private readonly LineOutput _lineOutput;

        /// <summary>
        /// Age after which AutoUpdate treats a locally resolved image as stale and asks the hub
        /// again.
        /// </summary>
        private static readonly TimeSpan CheckOnlineEveryDay = TimeSpan.FromDays(1);

        public ImageResolver(HubApi hubApi, LocalRepositories repo, Credential creds, LineOutput lineOutput)
        {
            _hubApi = hubApi;
            _repo = repo;
            _creds = creds;
            _lineOutput = lineOutput;
        }

        /// <summary>
        /// Same as Resolve, but throws instead of returning a failure. The failure Resolve carries
        /// is discarded and rebuilt by ImageHashNotFound, so the thrown error is always the
        /// tag-listing not-found message.
        /// </summary>
        public ResolvedImage ResolveOrThrows(Image image, ImageFetchRule fetch)
        {
            var resolveResult = Resolve(image, fetch);
            if (resolveResult.IsFailure)
                throw ImageHashNotFound(image, fetch);

            return resolveResult.Value;
        }

        public Return<ResolvedImage> Resolve(Image image, ImageFetchRule fetch)
        {
            // The marquee stays on screen for the whole selection, including any hub queries.
            using (_lineOutput.OutputMarquee())
            {
                var selectResult = _SelectLocalOrRemoteImage(image, fetch);
                if (selectResult.IsSuccess)
                {
                    // _SelectLocalOrRemoteImage reports success with a null value when the hub has
                    // no match, for example when there is no local copy and no remote revision.
                    // That case becomes a not-found failure here.
                    if (null == selectResult.Value)
                        return Return.Failed(ImageHashNotFound(image, fetch));
                }

                return selectResult;
            }
        }

        /// <summary>
        /// Select is lazy, so nothing is resolved and nothing throws until the caller enumerates
        /// the result. Enumerating twice resolves every image twice.
        /// </summary>
        public IEnumerable<ResolvedImage> ResolveImagesOrThrow(IEnumerable<Image> toResolve, ImageFetchRule fetchOrigin)
        {
            return toResolve.Select(i => ResolveOrThrows(i, fetchOrigin));
        }

        public Return<IEnumerable<ResolvedImage>> ResolveImages(IEnumerable<Image> toResolve, ImageFetchRule fetchOrigin)
        {
            return Return.Collect(toResolve.Select(i => Resolve(i, fetchOrigin)));
        }

         /// <summary>
         /// Returns true as soon as any image has a failed local lookup, no local match, no hash,
         /// or no stored SVM file for its hash. It also returns true when the user is logged in and
         /// the fetch rule calls for a hub check. LocalOnly short-circuits to false. Only the
         /// stored credential counts as logged in here, while _SelectLocalOrRemoteImage also
         /// accepts the bearer environment variable.
         /// </summary>
         public bool IsHubRequiredToResolveImages(IEnumerable<Image> images, ImageFetchRule fetchRule)
        {
            if (fetchRule == ImageFetchRule.LocalOnly)
                return false;

            var isUserLoggedIn = LoginUtils.IsCredentialValid(_creds);

            foreach (var i in images)
            {
                var localResult = _repo.GetBestMatch(i);
                if (localResult.IsFailure)
                    return true;

                var localImage = localResult.Value;

                if (null == localImage
                    || null == localImage.Hash
                    || (isUserLoggedIn && _ShouldQueryHub(localImage, i, fetchRule))
                    || null == SvmStorage.FindSvmPath(localImage.Hash)
                   )
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Decides whether a local match should be checked against the hub. Online rules and
        /// unrecognised values always query, and local rules never do.
        /// </summary>
        private static bool _ShouldQueryHub(LocalImage localImage, Image requested, ImageFetchRule fetchRule)
        {
            switch (fetchRule)
            {
                case ImageFetchRule.AutoUpdate:
                    // AutoUpdate queries only when the last resolve is more than a day old and the
                    // request did not pin the hash the local image already has. Example: resolved
                    // 30 hours ago with no hash requested gives true, and resolved 2 hours ago
                    // gives false. A requested hash equal to the local one gives false at any age.
                    var specified = requested.Hash.IsSpecified && localImage.Hash.Equals(requested.Hash);
                    var expiry = (DateTime.UtcNow.Subtract(localImage.ResolveTimeOrMin) > CheckOnlineEveryDay);
                    return expiry && !specified;

                case ImageFetchRule.LocalFirst:
                case ImageFetchRule.LocalOnly:
                    return false; ;

                case ImageFetchRule.OnlineFirst:
                case ImageFetchRule.OnlineOnly:
                default:
                    return true;
            }
        }

        /// <summary>
        /// Adapts one tag of a hub revision to the interface ReleaseMatchingRules matches on. A
        /// revision with several tags yields several instances that share the same revision and
        /// hash.
        /// </summary>
        private class MatchingRelease : ReleaseMatchingRules.IWithRevision
        {
            private readonly Release release;
            private readonly TaggedRevision hubRevision;

            public MatchingRelease(Release release, TaggedRevision backingRevision)
            {
                this.release = release;
                hubRevision = backingRevision;
            }
            public TaggedRevision HubRevision { get { return hubRevision; } }
            public Release Tag { get { return release; } }
            public Hash Hash { get { return new Hash(hubRevision.ImageId); } }
        }

        /// <summary>
        /// Local lookup errors pass through unchanged. With no local match, LocalOnly fails with a
        /// message and every other rule goes to the hub. OnlineOnly goes to the hub even when a
        /// local copy exists. Otherwise the local image is the default result, replaced by the
        /// hub's answer only when a check is due and the user counts as logged in.
        /// </summary>
        private Return<ResolvedImage> _SelectLocalOrRemoteImage(Image image, ImageFetchRule fetchRule)
        {
            var localResult = _repo.GetBestMatch(image);

            if (localResult.IsFailure)
                return localResult.AsFailed();

            var localImage = localResult.Value;


            if (null == localImage && ImageFetchRule.LocalOnly == fetchRule)
                return Return.Failed(string.Format(Resources.Utils_ImageNotFound, image.PrintIdentifierFull));

            // The remote result may be null here, and Resolve turns that into a not-found failure.
            if (null == localImage || ImageFetchRule.OnlineOnly == fetchRule)
                return Return.Success(_QueryRemoteImage(image) as ResolvedImage);

            ResolvedImage result = localImage;

            var credentialValid = LoginUtils.IsCredentialValid(_creds);
            // A non-empty TURBOIMAGEACCESS environment variable counts as being logged in, even
            // without a valid stored credential.
            var believeBearer = !string.IsNullOrEmpty(EnvVars.GetEnvVar(EnvVars.TURBOIMAGEACCESS));

            var isUserLoggedIn = credentialValid || believeBearer;

            if (_ShouldQueryHub(localImage, image, fetchRule) && isUserLoggedIn)
            {
                // An unqualified request inherits the namespace of the local copy, so the hub is
                // asked about the repository the local image came from.
                image = image.UpdateNamespaceIfUnspecified(localImage.Source.Namespace);

                try
                {
                    var online = _QueryRemoteImage(image);

                    // The local copy is kept, with its resolve time refreshed so that AutoUpdate
                    // waits another day, in three cases: the hub has no match, neither the request
                    // nor the local source names a tag, or the local tag orders after the remote
                    // one. Otherwise the online image wins, for example when the remote tag orders
                    // after the local tag.
                    if (online == null || ((image.Tag.IsEmpty && (localImage.Source.Tag.IsEmpty)) || IsLocalHigherRelease(localImage, online)))
                    {
                        localImage.SetResolveTime();
                        result = localImage;
                    }
                    else
                    {
                        result = online;
                    }
                }

                catch (TicketExpiredException)
                {
                }
                catch (TicketForbiddenException)
                {
                }
            }

            // Expired or forbidden hub tickets are caught above without action, which leaves the
            // local image as the result.
            return Return.Success(result);
        }

        /// <summary>
        /// Compares with Release ordering on the two source tags. A tie counts as not higher, so
        /// the online image is chosen.
        /// </summary>
        private static bool IsLocalHigherRelease(LocalImage localResult, RemoteImage online)
        {
            return localResult.Source.Tag.CompareTo(online.Source.Tag) > 0;
        }

        /// <summary>
        /// Returns null instead of throwing in three cases: the name is unspecified, no revision
        /// matches, or a WebException occurs. Any other exception propagates to the caller.
        /// </summary>
        private RemoteImage _QueryRemoteImage(Image image)
        {
            if (!image.Name.IsSpecified)
                return null;

            try
            {
                var remote = _ResolveRemote(image);

                if (null != remote)
                    return remote;

                //Search for Namespace
                if (string.IsNullOrEmpty(image.Namespace))
                {
                    // With no namespace the first lookup may miss. The hub is then searched by
                    // name, the owner of the first case-insensitive exact name match becomes the
                    // namespace, and a second lookup is made. Results that do not match the name
                    // exactly are ignored.
                    var results = _hubApi.SearchImage(image.Name, _creds);

                    if (results.Count > 0)
                    {
                        var match = results.Find(r => r.Name.Equals(image.Name, StringComparison.OrdinalIgnoreCase));
                        if (null != match)
                        {
                            var matchImage = image.Update((Namespace)match.Owner, image.Tag, image.Hash);
                            remote = _ResolveRemote(matchImage);
                            return remote;
                        }
                    }
                }
            }
            catch (WebException ex)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Info,
                    "Exception while checking for remote updates for {0}: {1}", image.PrintIdentifierFull, ex);
            }

            return null;
        }

        /// <summary>
        /// Fetches the revision history for the image and picks the revision that matches the
        /// requested tag and hash. A WebException while fetching is logged and yields null, and any
        /// other exception is logged and rethrown.
        /// </summary>
        private RemoteImage _ResolveRemote(Image image)
        {
            List<TaggedRevision> tagRevisions;
            try
            {
                var hashIssue = image;
                // When a hash is requested, the history request uses Release.Unspecified as the
                // release. That way revisions are not narrowed by the tag the caller named, and
                // they are filtered by hash below.
                if (image.Hash.IsSpecified)
                    hashIssue = image.Update(null, null, Release.Unspecified, null, null);

                tagRevisions = _hubApi.GetRevisions(hashIssue, _creds);
            }
            catch (Exception ex)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Warn, "Failed to get history of {0}: {1}", image, ex);
                if (ex is WebException)
                    return null;
                throw;
            }

            // Each revision becomes one candidate per tag, or a single Unspecified candidate when
            // it has no tags. Only candidates whose ImageId begins with the requested hash are
            // kept. Example: a revision tagged 1.0 and latest gives two candidates with the same
            // hash.
            var tagMatch = ReleaseMatchingRules.ReleaseForTagAndHash(tagRevisions
                .SelectMany(rev => (rev.Tags.Any() ? rev.Tags.Select(t => new Release(t)) : new[] { Release.Unspecified }),
                    (rev, release) => new { rev, release })
                .Where(a => image.Hash.IsPrefixOf(a.rev.ImageId))
                .Select(a => new MatchingRelease(a.release, a.rev)),

                image.Tag,
                image.Hash);

            if (null == tagMatch)
                return null;

            var taggedRev = tagMatch.HubRevision;
            // The result carries the request with its release set to the matched tag, so callers
            // see the concrete tag that was chosen, along with that revision's download size.
            return new RemoteImage(
                image.Update(null, null, tagMatch.Tag, null, null),
                taggedRev,
                taggedRev.DownloadSize);
        }

        /// <summary>
        /// XVM images get a message listing supported versions, and all other images get the
        /// generic tag listing.
        /// </summary>
        private ImageNotFound ImageHashNotFound(Image image, ImageFetchRule fetch)
        {
            if (XvmImage.IsXvm(image))
                return XvmImageNotFound(image);
            else
                return RegularImagesNotFound(image, fetch);
        }

        /// <summary>
        /// The version list is left out of the message when no local or remote version passes the
        /// minimum-version filter.
        /// </summary>
        private ImageNotFound XvmImageNotFound(Image image)
        {
            var imageName = image.GetRemoteDisplayName(_hubApi);
            var tags = FormatAllXvmVersions(image.Namespace, image.Name);
            if (string.IsNullOrEmpty(tags))
                return new ImageNotFound(Properties.Resources.Utils_DownloadXvmFailedNoTagList,
                  image.Tag, imageName);
            else
                return new ImageNotFound(Properties.Resources.Utils_DownloadXvmFailedTagList,
                  image.Tag, imageName, tags);
        }

        /// <summary>
        /// Local tags are gathered unless the rule is OnlineOnly, and remote tags unless it is
        /// LocalOnly, so the suggestions cover only the places the lookup was allowed to search.
        /// </summary>
        private ImageNotFound RegularImagesNotFound(Image image, ImageFetchRule fetch)
        {
            var imageLongName = image.PrintIdentifierFull;
            var imageDisplayName = image.GetRemoteDisplayName(_hubApi);
            var local = Enumerable.Empty<Release>();
            var remote = Enumerable.Empty<Release>();
            if (ImageFetchRule.OnlineOnly != fetch)
                local = _repo.GetRepoTags(image.Namespace, image.Name);
            if (ImageFetchRule.LocalOnly != fetch)
                remote = _hubApi.RemoteTagsOrEmpty(image.Namespace, image.Name, _creds);

            var tags = ReleasesFormatter.FormatAllTags(local, remote);
            if (!string.IsNullOrEmpty(tags))
                return new ImageNotFound(Properties.Resources.Utils_DownloadFailedFormat3, imageLongName, imageDisplayName, tags);
            else
                return new ImageNotFound(Properties.Resources.Utils_DownloadFailedFormat2, imageLongName, imageDisplayName);
        }

        /// <summary>
        /// Merges local tags with the hub's tags for the repository, and lists only local tags if
        /// the hub call fails with a WebException. Tags below the minimum supported XVM version are
        /// dropped, and the rest are listed newest first, one per line. Local tags are wrapped in
        /// the local-marker format. Returns an empty string when no tag survives the filter.
        /// </summary>
        private string FormatAllXvmVersions(string ns, string imageName)
        {
            var localTags = _repo.GetRepoTags(ns, imageName);
            // Used below to mark which listed tags are already present locally.
            var localTagSet = new HashSet<Release>(localTags);
            var merged = localTags;
            try
            {
                var repo = _hubApi.Get(_creds, ns, imageName);
                // Union drops duplicates, so a tag present both locally and online appears once.
                merged = merged.Union(repo.GetTagObjs());
            }
            catch (WebException wexc)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Info, "Could not get tags online: {0}", wexc);
            }


            var tagsString = new System.Text.StringBuilder();
            foreach (var tag in merged.Where(t => XvmMinimumSupportedVersion.IsSatisfied(t)).OrderByDescending(t => t))
            {
                if (localTagSet.Contains(tag))
                    tagsString.AppendFormat(Properties.Resources.Vms_Command_RemoteImageLocalFormat1, tag.ToString());
                else
                    tagsString.Append(tag.ToString());
                tagsString.AppendLine();
            }
            return tagsString.ToString();
        }
    }
}
