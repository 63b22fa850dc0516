/*
 * Exports container images and their whole dependency graph as .svm files into a directory,
 * resolving each reference against the images the client lists locally and pulling through the
 * client when nothing matches; it also wraps hub browsing, searching, release listing and category
 * lookups. Export runs depth-first: an image is resolved and exported, its package config is read
 * from the exported file for dependencies, those are exported recursively with soft matching
 * allowed, and the image is appended after them, so the result lists dependencies before their
 * dependents. One case-insensitive set of hashes, shared across the whole export, keeps any
 * revision from being exported twice. Hub calls go to the client's own commands when the
 * credential is a client sign-in, and otherwise to a HubApi built for the credential's server
 * domain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Braretro.Cmd;
using Braretro.Cmd.Hub;
using Braretro.Cmd.Images;
using Braretro.Cmd.Images.Resolver;
using Braretro.Cmd.Images.Base;
using Braretro.Common.Shared;
using Braretro.Common.Utility;
using TelvoVex.Common.Logging;
using PelvaZa.Config;
using PelvaZa.Core;
using Guid = System.Guid;
using Path = System.IO.Path;

namespace TelvoVex.Common.Container
{
    public static class ContainerUtil
    {
        public class ExportedImage
        {
            public string Name { get; set; }
            public string Path { get; set; }
            public string Hash { get; set; }
        }

        /// <summary>
        /// Shared factory used only to supply line output to each HubApi; Downloader builds its own
        /// factory instead.
        /// </summary>
        private static ApplicationFactory _appFactory = new ApplicationFactory();

        /// <summary>
        /// Query sent to the client search when browsing under a client sign-in, so that path
        /// returns the full listing whatever startsWith, page and pageSize are.
        /// </summary>
        internal const string ClientListAllQuery = "/";

        public const int ClientHubSearchLimit = 1000;

        /// <summary>
        /// Exports all of the specified images and all of their dependencies into 'directory'. If an image is not in the repository, it will try to pull it first.
        /// </summary>
        public static List<ExportedImage> ExportImagesWithDependencies(IEnumerable<Image> images, bool includeBaseImage, string directory, Credential creds)
        {
            // Materialized so the base image can be inserted and the input is enumerated only
            // once.
            var imageList = images.ToList();
            if (includeBaseImage && !imageList.OfType<BaseImage>().Any())
            {
                // Inserted first, and only when no BaseImage was passed, so the base image and its
                // dependencies lead the result.
                imageList.Insert(0, BaseImage.Base);
            }

            var result = new List<ExportedImage>();
            // Shared by all top-level images, so a dependency common to two requested images is
            // exported once.
            var seenHashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var image in imageList)
            {
                // Top-level images get no soft match: a pinned hash must be found as given or the
                // export fails.
                _ExportWithDependencies(image, false, directory, creds, result, seenHashes);
            }

            return result;
        }

        public static string PullImage(string image, Credential creds)
        {
            // Null on success, the client's error message otherwise.
            var result = BraretroCli.Run(creds, "pull", image);
            return result.IsSuccess ? null : result.ErrorMessage;
        }

        private static void _ExportWithDependencies(Image image, bool allowSoftMatch, string directory, Credential creds, List<ExportedImage> result, HashSet<string> seenHashes)
        {
            // Null means this revision's hash was already exported, so its dependencies were
            // handled then and are skipped now.
            var exported = _ExportOrPull(image, allowSoftMatch, directory, creds, seenHashes);
            if (exported == null)
            {
                return;
            }

            // Recorded before recursing, so a dependency cycle such as A needing B needing A ends
            // at the second A instead of recursing forever.
            seenHashes.Add(exported.Hash);
            List<Image> dependencies;
            // The config is read from the just-exported .svm file and disposed before any
            // recursion starts.
            using (var config = ConfigStreamerBinary.GetPackageConfig(exported.Path, false))
            {
                dependencies = DependencyReader.DependenciesOf(config).ToList();
            }

            foreach (var d in dependencies)
            {
                // Dependencies may soft-match: a pinned hash that cannot be found falls back to
                // the same name and tag with any hash.
                _ExportWithDependencies(d, true, directory, creds, result, seenHashes);
            }

            // Appended after its dependencies, giving post-order: every image follows what it
            // depends on.
            result.Add(exported);
        }

        private static ExportedImage _ExportOrPull(Image image, bool allowSoftMatch, string directory, Credential creds, HashSet<string> seenHashes)
        {
            // Exact reference first; with soft matching and a pinned hash, the same namespace and
            // tag with no hash second, e.g. ns/app:1.2 pinned to a hash, then ns/app:1.2 with any
            // hash.
            var candidates = new List<Image> { image };
            if (allowSoftMatch && image.Hash != null && image.Hash.IsSpecified)
            {
                candidates.Add(image.Update(image.Namespace, image.Tag, Hash.Unspecified));
            }

            string lastError = null;
            foreach (var candidate in candidates)
            {
                BraretroCli.LocalImage match;
                try
                {
                    // Look locally first; only when nothing matches is a pull attempted, after
                    // which the local list is searched again.
                    match = _FindBestMatch(candidate, BraretroCli.GetImages());
                    if (match == null)
                    {
                        // Keeps the latest pull error so the final exception can report why the
                        // image could not be obtained.
                        lastError = PullImage(candidate.PrintIdentifierFull, creds);
                        if (lastError == null)
                        {
                            match = _FindBestMatch(candidate, BraretroCli.GetImages());
                        }
                    }
                }
                catch when (candidate != candidates.Last())
                {
                    continue;
                }

                if (match != null)
                {
                    if (candidate != image)
                    {
                        LogManager.Current.Trace(LogManager.TraceLevel.Medium, "Using a soft dependency match for missing image '{0}'", image.PrintIdentifierFull);
                    }

                    // Another reference already resolved to this revision, so nothing is exported
                    // and the caller skips its dependencies.
                    if (seenHashes.Contains(match.Hash))
                    {
                        return null;
                    }

                    // A fresh GUID in "N" format (32 hex digits, no hyphens) names each file, so
                    // exports never collide in the directory.
                    var svmPath = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".svm");
                    // Exports by name, tag and the matched hash together so the client exports
                    // exactly the revision that was selected.
                    var error = ExportImage(_NameAndTag(match) + "#" + match.Hash, svmPath);
                    if (error != null)
                    {
                        throw new Exception(string.Format("Unable to get image {0}: {1}", image.PrintIdentifierFull, error));
                    }

                    var exported = Image.FromString(_NameAndTag(match));
                    // Reported name uses the local name and tag with the candidate's hash, so a
                    // soft match reports no pinned hash while an exact match keeps the requested
                    // one.
                    var exportedDisplay = exported.Update(exported.Namespace, exported.Tag, candidate.Hash ?? Hash.Unspecified);
                    return new ExportedImage { Name = exportedDisplay.PrintIdentifierFull, Path = svmPath, Hash = match.Hash };
                }
            }

            // Reached when the last candidate still had no local match, either because the pull
            // failed or because the pulled image did not match.
            throw new Exception(string.Format("Unable to get image {0}: it is not in the local repository and could not be pulled{1}", image.PrintIdentifierFull, lastError == null ? string.Empty : ": " + lastError));
        }

        private static string _NameAndTag(BraretroCli.LocalImage image)
        {
            // E.g. namespace "acme", name "tool", tag "2" gives "acme/tool:2"; with empty
            // namespace and tag it gives just "tool".
            var display = string.IsNullOrEmpty(image.Namespace) ? image.Name : image.Namespace + "/" + image.Name;
            return string.IsNullOrEmpty(image.Tag) ? display : display + ":" + image.Tag;
        }

        // Finds the local revision matching the image reference. When a hash is specified it selects
        // revisions by that hash, otherwise the revisions that most closely match the requested
        // namespace / tag.
        internal static BraretroCli.LocalImage _FindBestMatch(Image image, IEnumerable<BraretroCli.LocalImage> localImages)
        {
            var ns = image.Namespace == null ? null : image.Namespace.ToString();
            // A missing namespace becomes empty, which also enables the any-namespace fallback
            // below.
            if (ns == null)
            {
                ns = string.Empty;
            }

            var name = image.Name.ToString();
            var tag = image.Tag == null || image.Tag.IsEmpty ? Release.Unspecified : image.Tag;
            var hash = image.Hash ?? Hash.Unspecified;
            // Only same-name images, compared case-insensitively, that carry a hash can be
            // selected.
            var all = localImages.Where(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(i.Hash)).ToList();
            var matchingImages = all.Where(i => string.Equals(i.Namespace ?? string.Empty, ns, StringComparison.OrdinalIgnoreCase)).ToList();
            // A request with no namespace that finds no empty-namespace image falls back to every
            // namespace.
            if (!matchingImages.Any() && ns.Length == 0)
            {
                matchingImages = all;
            }

            // Picks at most one revision per namespace (each group ordered newest first by
            // Created), then orders the picks by tag, highest first.
            var matches = matchingImages
                .GroupBy(i => i.Namespace ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .Select(r => _ReleaseForTagAndHash(r.OrderByDescending(i => i.Created).Select(_ToRevision).ToList(), tag, hash))
                .Where(m => m != null)
                .OrderByDescending(m => m.Tag)
                .ToList();
            // A pinned hash found in more than one namespace is ambiguous and throws; without a
            // pinned hash the highest tag simply wins.
            if (hash.IsSpecified && matches.Count > 1)
            {
                throw new Exception(string.Format("{0} matched multiple images: {1}", image.PrintIdentifierFull, string.Join(", ", matches.Select(m => _NameAndTag(m.Image)))));
            }

            return matches.Select(m => m.Image).FirstOrDefault();
        }

        private static Revision _ToRevision(BraretroCli.LocalImage i)
        {
            // An empty local tag becomes Release.Unspecified so it compares as an untagged
            // revision.
            return new Revision { Image = i, Tag = string.IsNullOrEmpty(i.Tag) ? Release.Unspecified : new Release(i.Tag), Hash = new Hash(i.Hash) };
        }

        private static Revision _ReleaseForTagAndHash(List<Revision> revisions, Release tag, Hash hash)
        {
            // Revisions with exactly the requested hash win outright; among them the requested tag
            // is preferred, else the latest release.
            var hashMatches = hash.IsSpecified ? revisions.Where(r => hash.Equals(r.Hash)).ToList() : new List<Revision>();
            if (hashMatches.Any())
            {
                return _ReleaseForTag(hashMatches, tag) ?? _LatestRelease(hashMatches);
            }

            // With no exact hash match, revisions are filtered by Hash.IsPrefixOf and chosen by
            // tag alone, which can yield null.
            return _ReleaseForTag(revisions.Where(r => hash.IsPrefixOf(r.Hash)).ToList(), tag);
        }

        private static Revision _ReleaseForTag(List<Revision> revisions, Release tag)
        {
            // An empty tag asks for the latest release.
            if (tag.IsEmpty)
            {
                return _LatestRelease(revisions);
            }

            var taggedReleases = revisions.Where(r => !r.Tag.IsEmpty).OrderByDescending(r => r.Tag).ToList();
            // Exact tag first, then the highest-ordered tag that starts with the request, e.g.
            // "1.2" takes "1.2.5" over "1.2.3" when no "1.2" exists; untagged revisions never
            // match a non-empty tag.
            return taggedReleases.FirstOrDefault(r => r.Tag.Equals(tag)) ?? taggedReleases.FirstOrDefault(r => r.Tag.StartsWith(tag));
        }

        private static Revision _LatestRelease(List<Revision> revisions)
        {
            // Highest tagged revision, else the first untagged one, which is the newest because
            // callers keep the Created-descending order.
            return revisions.Where(r => !r.Tag.IsEmpty).OrderByDescending(r => r.Tag).FirstOrDefault() ?? revisions.FirstOrDefault(r => r.Tag.IsEmpty);
        }

        private class Revision
        {
            /// <summary>
            /// Pairs a local image with its parsed tag and hash so matching can compare Release and
            /// Hash values.
            /// </summary>
            public BraretroCli.LocalImage Image;
            public Release Tag;
            public Hash Hash;
        }

        public static string ExportImage(string image, string svmPath)
        {
            // Null on success, the client's error message otherwise.
            var result = BraretroCli.Export(image, svmPath);
            return result.IsSuccess ? null : result.ErrorMessage;
        }

        public static string ExportImage(Image image, string svmPath)
        {
            return ExportImage(image.PrintIdentifierFull, svmPath);
        }

        public static void MergeTopLevelImage(PelvaZa.Config.Configuration committed, PelvaZa.Config.Config.NamedConfiguration input)
        {
            // The committed dependency list is replaced wholesale by the input's, not merged.
            committed.Dependencies.Clear();
            foreach (var d in input.Configuration.Dependencies)
            {
                committed.Dependencies.Add(d);
            }

            // The input's startup files are cleared before merging, so the input contributes none
            // to the merge.
            input.Configuration.StartupFiles.Clear(true);
            Merger.FastMergeConfigs(new Progress(), committed, new List<PelvaZa.Config.Config.NamedConfiguration> { input }, true);
        }

        public static Dependency GetBakedInDependency(string imageName)
        {
            var image = BraretroCli.FindImage(Image.Parse(imageName, null), null, true);
            // Null when the image is not found locally or has no hash; the dependency is pinned to
            // that hash.
            if (image == null || string.IsNullOrEmpty(image.Hash))
            {
                return null;
            }

            return new Dependency(imageName, image.Hash);
        }

        public static IEnumerable<string> GetAllLocalImageNames()
        {
            // Image ids sorted with the default string comparer.
            return BraretroCli.GetImages().Select(i => i.Id).OrderBy(i => i);
        }

        /// <summary>
        /// The local repository (017's), at the paths the client uses (Paths.Current), read afresh
        /// on each use.
        /// </summary>
        public static Braretro.Cmd.Repository.LocalRepositories LocalRepos
        {
            get { return new Braretro.Cmd.Repository.LocalRepositories(Paths.Current.LocalRepoRootDir, Paths.CurrentAllUsers.LocalRepoRootDir); }
        }

        /// <summary>
        /// The client's image downloader for the credential's hub, into the local repository.
        /// </summary>
        public static ImageDownloader Downloader(Credential creds)
        {
            // A fresh factory per call, given repositories and credential before the downloader is
            // requested.
            var factory = new ApplicationFactory();
            factory.SetLocalRespositories(LocalRepos);
            factory.SetCredential(creds);
            return factory.GetImageDownloader(Verbosity.Quiet);
        }

        /// <summary>
        /// The .svm file of the local image that best matches 'image', or null when the local
        /// repository holds none.
        /// </summary>
        public static string GetSvmPathForImage(string image)
        {
            // Null both when no local image matches and when no .svm file is found for the matched
            // hash.
            var match = LocalRepos.GetOneBestMatch(image);
            if (match.IsFailure)
            {
                return null;
            }
            var path = Braretro.Cmd.Repository.SvmStorage.FindSvmPath(match.Value.Hash, match.Value.AllUsers);
            return path == null ? null : path.FilePath;
        }

        /// <summary>
        /// Browses the hub one page at a time. When signed in through the client, the client answers
        /// the request itself.
        /// </summary>
        public static IEnumerable<Repo> BrowseHubRepos(Credential creds, string startsWith, int page, int pageSize, bool isBraretroNet)
        {
            // Under a client sign-in, startsWith, page, pageSize and isBraretroNet are ignored.
            if (_IsClientSignIn(creds))
            {
                return _SearchThroughClient(creds, ClientListAllQuery);
            }

            return GetHubApi(creds).BrowseImage(startsWith, creds, isBraretroNet, pageSize, page);
        }

        /// <summary>The repo id: namespace/name[:version].</summary>
        public static string HubImageId(string owner, string name, string version)
        {
            // E.g. ("acme", "tool", "3") gives "acme/tool:3"; an empty owner gives "tool:3".
            var id = owner == null || string.IsNullOrEmpty(owner) ? name : owner + "/" + name;
            return string.IsNullOrEmpty(version) ? id : id + ":" + version;
        }

        /// <summary>
        /// Searches the hub for images. When signed in through the client, the client answers the query
        /// itself.
        /// </summary>
        public static IEnumerable<Repo> SearchHubRepos(Credential creds, string query, bool isBraretroNet)
        {
            if (_IsClientSignIn(creds))
            {
                return _SearchThroughClient(creds, query);
            }

            return GetHubApi(creds).SearchImage(query, creds, isBraretroNet);
        }

        public static IEnumerable<Repo> BrowseHubCategory(Credential creds, string categoryId, int page, int pageSize)
        {
            return GetHubApi(creds).BrowseCategory(categoryId, creds, true, pageSize, page);
        }

        private static bool _IsClientSignIn(Credential creds)
        {
            var c = creds as StudioCredential;
            return c != null && c.IsClientSignIn;
        }

        private static IEnumerable<Repo> _SearchThroughClient(Credential creds, string query)
        {
            // A failed search throws with the client's error message rather than returning an
            // empty list.
            var result = BraretroCli.Run(creds, "search", query, "--number=-1");
            if (!result.IsSuccess)
            {
                throw new Exception(result.ErrorMessage);
            }

            return _ReposOf(result);
        }

        // The client's search answer holds an "images" array; each image carries its
        // namespace, name, description and tag.
        internal static List<Repo> _ReposOf(BraretroCli.CommandResult search)
        {
            // A missing or non-array "images" value yields an empty list.
            var images = search.Result["images"] as JArray;
            if (images == null)
            {
                return new List<Repo>();
            }

            // Entries without a name are dropped; a tag becomes a one-element Releases array,
            // otherwise Releases is null.
            return images.OfType<JObject>().Where(i => !string.IsNullOrEmpty((string)i["name"])).Select(i =>
            {
                var owner = (string)i["namespace"];
                var name = (string)i["name"];
                var tag = (string)i["tag"];
                return new Repo
                {
                    Owner = owner,
                    Name = name,
                    DisplayName = string.IsNullOrEmpty(owner) ? name : owner + "/" + name,
                    Description = (string)i["description"],
                    Releases = string.IsNullOrEmpty(tag) ? null : new[] { tag }
                };
            }).ToList();
        }

        // The client lists remote image tags as {"isLocal": false, "version": "..."}.
        public static HubReleases GetClientHubReleases(Credential creds, string owner, string name)
        {
            // No version is passed, so the id names the repository without a tag.
            return _HubReleasesOf(BraretroCli.Run(creds, "releases", ContainerUtil.HubImageId(owner, name, null)));
        }

        internal static HubReleases _HubReleasesOf(BraretroCli.CommandResult releases)
        {
            // On failure only Error is set and Versions stays null.
            if (!releases.IsSuccess)
            {
                return new HubReleases { Error = releases.ErrorMessage };
            }

            var tags = releases.Result["tags"] as JArray;
            // Keeps entries whose isLocal is a boolean false and whose version is non-empty; a
            // missing or non-boolean isLocal drops the entry.
            var versions = tags == null
                ? new List<string>()
                : tags.OfType<JObject>().Where(t => t["isLocal"] != null && t["isLocal"].Type == JTokenType.Boolean && !(bool)t["isLocal"]).Select(t => (string)t["version"]).Where(v => !string.IsNullOrEmpty(v)).ToList();
            return new HubReleases { Versions = versions };
        }

        public class HubReleases
        {
            public List<string> Versions { get; set; }
            public string Error { get; set; }
        }

        /// <summary>
        /// True when 'release' would replace one of 'versions': an exact match, or any existing release
        /// when 'release' is empty.
        /// </summary>
        public static bool ReplacesListedRelease(IEnumerable<string> versions, string release)
        {
            // Case-insensitive, e.g. "V2" matches listed "v2"; an empty release matches whenever
            // any version exists.
            return string.IsNullOrEmpty(release) ? versions.Any() : versions.Any(v => string.Equals(v, release, StringComparison.OrdinalIgnoreCase));
        }

        public static Repo GetRepo(Credential creds, string owner, string name)
        {
            return GetHubApi(creds).GetRepo(owner, name, creds);
        }

        public static IEnumerable<Category> GetHubCategories(Credential creds)
        {
            // A client sign-in yields no categories rather than asking the hub.
            if (_IsClientSignIn(creds))
            {
                return Enumerable.Empty<Category>();
            }

            // One category, identified by its SearchId, is always left out of the list.
            return GetHubApi(creds).GetCategories().Where(c => c.SearchId != "spoon.net");
        }

        // The hub endpoint of the credential's server, or of the default hub when there is no credential.
        public static HubApi GetHubApi(Credential creds)
        {
            // Used only when no credential is given; otherwise the credential's server domain
            // replaces it.
            var domain = new Uri("https://hub.example");
            if (creds != null)
            {
                domain = creds.Server.Domain;
            }

            // The service topology is derived from the domain, and the HubApi targets its web
            // service root.
            return new HubApi(ServiceTopology.GetTopologyFromDomain(domain).IoWebServiceRoot.AbsoluteUri, _appFactory.GetLineOutput(), false);
        }
    }
}
