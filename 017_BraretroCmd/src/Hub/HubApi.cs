/*
 * Wraps a hub web service over HTTP: it builds URLs for repositories, images, streams, recipes,
 * configs and containers, and sends GET, HEAD, POST and PUT calls through one shared RestUtils
 * instance. Every URL is built from _baseUrl, which the constructor stores without a trailing
 * slash so that appended paths such as "/_hub/repo/..." join with a single separator. Many lookups
 * catch a 404 WebException and turn it into an empty object, an empty sequence, false or null,
 * while other HTTP errors propagate to the caller. DownloadImage fetches an image into a temporary
 * folder beside its final location, checks its digest against the expected hash and only then
 * moves it into place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using Braretro.Cmd.Containers;
using Braretro.Cmd.Images;
using Braretro.Cmd.Output;
using Braretro.Cmd.Properties;
using Braretro.Cmd.Repository;
using Braretro.Cmd.Subscriptions;
using Braretro.Cmd.Ticket;
using Braretro.Common.Logging;
using Braretro.Common.Shared;
using Braretro.Common.Utility;
using Newtonsoft.Json;
using PelvaZa.Config;
using Braretro.Common.Net;
using Braretro.Sync;
using Braretro.Sync.Status;

namespace Braretro.Cmd.Hub
{
	public class HubApi
	{
		public const int HubApiProtocolVersion = 1;

		/// <summary>
		/// A new Uri is built on every access from the normalized base string.
		/// </summary>
		public Uri Uri => new Uri(_baseUrl);

		private readonly LineOutput _lineOutput;
		private readonly RestUtils _restUtils;
		/// <summary>
		/// Decides whether DownloadImage uses TSyncClient.Download or TSyncClient.DownloadSync; it
		/// is fixed once the constructor finishes.
		/// </summary>
		private readonly bool _directImageDownload;

		private readonly string _baseUrl;


		// base url without trailing slash
		public HubApi(string baseUrl, LineOutput lineOutput, bool directImageDownload = false, RestUtils restApiUtils = null)
		{
			_lineOutput = lineOutput;
			_baseUrl = baseUrl;
			// The environment variable takes precedence over the directImageDownload argument
			// whenever it parses as a bool ("true" or "false", in any letter case).
			var envVar = EnvVars.GetEnvVar(EnvVars.TURBODIRECTDOWNLOAD);
			// bool.TryParse sets the out field to false when parsing fails, so the else-less
			// fallback below must overwrite it with the argument. For example, a value of "1"
			// fails to parse and the argument is used.
			if (!bool.TryParse(envVar, out _directImageDownload))
			{
				_directImageDownload = directImageDownload;
			}
			else
			{
				LogManager.Current.Trace(LogManager.TraceLevel.Debug, "Overriding directImageDownload from EnvVar: {0}", envVar);
			}

			// Without an injected RestUtils, a default one is built with HubApiProtocolVersion and
			// a callback that writes the NeedNewVersion resource with the URI it receives to the
			// line output.
			if (restApiUtils == null)
			{
				restApiUtils = new RestUtils(HubApiProtocolVersion, clientOutdatedUri =>
				{
					_lineOutput.OutputLine(Resources.NeedNewVersion, clientOutdatedUri);
				}, publisherKey: null, userAgent: null);
			}
			_restUtils = restApiUtils;

			if (_baseUrl.EndsWith("/"))
			{
				_baseUrl = _baseUrl.Remove(_baseUrl.Length - 1);
			}
		}


		public Repo GetRepo(string owner, string name, Credential creds)
		{
			var traceScope = Tracer.Current.StartTraceScope("HubApi.GetRepo", $"Get repository: {owner + "/" + name}");
			using (traceScope)
			{
				Uri url;
				// An empty or null owner selects the global repository route. For example, owner
				// "" and name "tool" give "{base}/_hub/repo-global/tool", while owner "acme" gives
				// "{base}/_hub/repo/acme/tool".
				if (string.IsNullOrEmpty(owner))
				{
					url = new Uri($"{_baseUrl}/_hub/repo-global/{Uri.EscapeDataString(name)}");
				}
				else
				{
					url = new Uri($"{_baseUrl}/_hub/repo/{Uri.EscapeDataString(owner)}/{Uri.EscapeDataString(name)}");
				}
				return _restUtils.GetParsedJson<Repo>(url, creds);
			}
		}

		public Configuration GetRepoConfig(string owner, string name, Credential creds)
		{
			var traceScope = Tracer.Current.StartTraceScope("HubApi.GetRepoConfig", $"Get configuration for: {owner + "/" + name}");
			using (traceScope)
			{
				try
				{
					Uri url;
					if (string.IsNullOrEmpty(owner))
					{
						url = new Uri($"{_baseUrl}/_hub/repo-global/{Uri.EscapeDataString(name)}/config");
					}
					else
					{
						url = new Uri($"{_baseUrl}/_hub/repo/{Uri.EscapeDataString(owner)}/{Uri.EscapeDataString(name)}/config");
					}
					// The static RestUtils.GetResponse is used here rather than the _restUtils
					// instance, so the response body is read directly.
					using (var response = RestUtils.GetResponse(url, creds, "GET", null, true))
					using (var ms = new MemoryStream())
					{
						// The body is copied into memory and rewound to position 0, because CopyTo
						// leaves the position at the end and the config reader must start from the
						// first byte.
						response.GetResponseStream().CopyTo(ms);
						ms.Position = 0;
						return ConfigStreamerBinary.GetPackageConfig(ms, false, true);
					}
				}
				catch (WebException e)
				{
					// A missing config is not an error: a 404 yields a new, empty Configuration
					// and any other failure is rethrown.
					if (e.IsWebExceptionStatusCode(HttpStatusCode.NotFound))
					{
						return new Configuration();
					}
					throw;
				}
			}
		}


		public IEnumerable<Release> RemoteTagsOrEmpty(string owner, string name, Credential cres)
		{
			// Every failure, including 404s and parse errors, becomes an empty sequence, except
			// TicketExpiredException, which is rethrown so the caller can react to an expired
			// ticket.
			try
			{
				var metaInfo = Get(cres, owner, name);
				return metaInfo.GetTagObjs();
			}
			catch (TicketExpiredException)
			{
				throw;
			}
			catch (Exception)
			{
				return Enumerable.Empty<Release>();
			}
		}

		public StreamMeta GetStream(Image image, Hash imageHash, Credential creds)
		{
			var traceScope = Tracer.Current.StartTraceScope("HubApi.GetStream", $"Get stream: {image + "#" + imageHash}");
			using (traceScope)
			{
				var url = RemoteStreamMetaUrl(image, imageHash);
				try
				{
					return _restUtils.GetParsedJson<StreamMeta>(url, creds);
				}
				catch (WebException ex)
				{
					// A 404 yields a new StreamMeta instead of null, so callers such as
					// ExistsStreamRevision can read its properties without a null check on the
					// object itself.
					if (ex.IsWebExceptionStatusCode(HttpStatusCode.NotFound))
					{
						return new StreamMeta();
					}
					throw;
				}
			}
		}

		public IEnumerable<RecipeMeta> GetRecipes(Image image, Credential creds)
		{
			var traceScope = Tracer.Current.StartTraceScope("HubApi.GetRecipes", $"Get recipes: {image}");
			using (traceScope)
			{
				var url = RemoteRecipesMetaUrl(image);
				try
				{
					return _restUtils.GetParsedJson<RecipeMeta[]>(url, creds);
				}
				catch (WebException ex)
				{
					if (ex.IsWebExceptionStatusCode(HttpStatusCode.NotFound))
					{
						return Enumerable.Empty<RecipeMeta>();
					}
					throw;
				}
			}
		}

		public RecipeMeta GetRecipe(Image image, Hash recipeHash, Credential creds)
		{
			var traceScope = Tracer.Current.StartTraceScope("HubApi.GetRecipe", $"Get recipe: {image}");
			using (traceScope)
			{
				var url = RemoteRecipeMetaUrl(image, recipeHash);
				try
				{
					return _restUtils.GetParsedJson<RecipeMeta>(url, creds);
				}
				catch (WebException ex)
				{
					if (ex.IsWebExceptionStatusCode(HttpStatusCode.NotFound))
					{
						return new RecipeMeta();
					}
					throw;
				}
			}
		}

		/// <summary>
		/// Fetches stream hashes for many images in one request and keys the results by image.
		/// </summary>
		public Dictionary<Image, MutliRequestTagInfo> BatchStreamHashesRequest(IEnumerable<Image> images, Credential auth)
		{
			var traceScope = Tracer.Current.StartTraceScope("HubApi.BatchStreamHashesRequest", $"Hub get image hashes: {string.Join(",", images)}");
			using (traceScope)
			{
				return BatchRequest("streams-hashes", images, auth);
			}
		}

		private Dictionary<Image, MutliRequestTagInfo> BatchRequest(string operation, IEnumerable<Image> images, Credential auth)
		{
			// The pairs are a lazy query that is enumerated twice, once for the headers and once
			// for the join; PathForImage has no side effects, so both passes yield the same paths.
			var pathImagePairs = images.Select(i => new { Path = PathForImage(i), Image = i });
			var url = new Uri($"{_baseUrl}/_hub/batch-requests/{operation}");

			// Each image becomes one X-Dorneren-Batch-Get header whose value is its hub path, so N
			// images send N headers to a single URL.
			var headers = pathImagePairs.Select(p => Tuple.Create("X-Dorneren-Batch-Get", p.Path));

			var getter = MutliRequestTagInfo.FromJson(_restUtils.GetJson(url, auth, headers));
			// Server results are matched to images by comparing each result's Url with the path
			// that was sent. Images without a matching result are left out of the dictionary, and
			// if one image appears twice in the joined output ToDictionary throws
			// ArgumentException.
			return getter.Join(pathImagePairs, result => result.Url, local => local.Path, (result, local) => new { Image = local.Image, Result = result }).ToDictionary(r => r.Image, r => r.Result);
		}

		/* The remaining queries should be used rarely in production. Usually get/... should suffice. */

		public bool ExistsRepo(string owner, string name, Credential creds)
		{
			try
			{
				var repo = GetRepo(owner, name, creds);
				// A parsed repository with no Name counts as missing, as does a 404.
				return repo != null && repo.Name != null;
			}
			catch (WebException ex)
			{
				if (ex.IsWebExceptionStatusCode(HttpStatusCode.NotFound))
				{
					return false;
				}
				throw;
			}
		}

		public bool ExistsImage(Image image, Hash imageHash, Credential creds)
		{
			var traceScope = Tracer.Current.StartTraceScope("HubApi.ExistsImage", $"Hub query image exists: {image + "#" + imageHash}");
			using (traceScope)
			{
				try
				{
					// The relative image URL already carries the "?t=f" query, and the existence
					// check is a HEAD request, so no body is downloaded.
					var relativeUrl = RelativeRemoteImageUrl(image, imageHash);
					var url = Paths.UrlCombine(_baseUrl, relativeUrl);
					_restUtils.Head(new Uri(url), creds);
					return true;
				}
				catch (WebException ex)
				{
					if (ex.IsWebExceptionStatusCode(HttpStatusCode.NotFound))
					{
						return false;
					}
					throw;
				}
			}
		}

		public bool ExistsStreamRevision(Image image, Hash imageHash, int streamRevision, Credential creds)
		{
			try
			{
				var streamMeta = GetStream(image, imageHash, creds);
				// GetStream has already mapped a 404 to an empty StreamMeta; a null Revisions list
				// is treated as "no such revision".
				if (streamMeta.Revisions == null)
				{
					return false;
				}
				// The comparison is on strings: revision 3 matches only a StreamId of exactly "3".
				return streamMeta.Revisions.Select(rev => rev.StreamId).Contains(streamRevision.ToString());
			}
			catch (WebException ex)
			{
				if (ex.IsWebExceptionStatusCode(HttpStatusCode.NotFound))
				{
					return false;
				}
				throw;
			}
		}

		public List<Repo> BrowseImage(string startsWith, Credential creds, bool officialOnly = false, int maxResults = 1000, int page = 1)
		{
			using (Tracer.Current.StartTraceScope("HubApi.BrowseImage", $"Hub search image: {startsWith}"))
			{
				Uri uri;
				var query = $"{_baseUrl}/_hub/repo/browse?startsWith={Uri.EscapeDataString(startsWith)}&n={maxResults}&page={page}";
				// The two branches are exclusive: official-only searches add an empty "official="
				// parameter and never ask for private repositories, while the other branch adds
				// includePrivate=true.
				if (officialOnly)
				{
					query += "&official=";
				}
				else
				{
					query += "&includePrivate=true";
				}
				uri = new Uri(query);
				var repos = _restUtils.GetParsedJson<Repos>(uri, creds);
				// A null parse result is passed through as null rather than as an empty list.
				return repos != null ? repos.Repositories : null;
			}
		}

		/// <summary>
		/// Unlike BrowseImage, officialOnly defaults to true here and the non-official branch adds
		/// no parameter.
		/// </summary>
		public IEnumerable<Repo> BrowseCategory(string categoryId, Credential creds, bool officialOnly = true, int maxResults = 1000, int page = 1)
		{
			using (Tracer.Current.StartTraceScope("HubApi.BrowseCategory", $"Hub search category: {categoryId}"))
			{
				Uri uri;
				var query = $"{_baseUrl}/_hub/repo/browseCategory?catId={Uri.EscapeDataString(categoryId)}&n={maxResults}&page={page}";
				if (officialOnly)
				{
					query += "&official=";
				}
				uri = new Uri(query);
				var repos = _restUtils.GetParsedJson<Repos>(uri, creds);
				return repos != null ? repos.Repositories : null;
			}
		}

		public IEnumerable<Category> GetCategories()
		{
			using (Tracer.Current.StartTraceScope("HubApi.GetCategories", "Get categories"))
			{
				var uri = new Uri($"{_baseUrl}/categories.json");
				// The request is sent without credentials; the JSON object's keys are discarded
				// and only its values are returned.
				var categories = _restUtils.GetParsedJson<Dictionary<string, Category>>(uri, null);
				return categories != null ? categories.Values : null;
			}
		}

		public List<TaggedRevision> GetRevisions(Image image, Credential creds)
		{
			using (Tracer.Current.StartTraceScope("HubApi.GetRevisions", $"Get revisions: {image.PrintIdentifierFull}"))
			{
				var owner = (string)image.Namespace;
				var name = (string)image.Name;

				var baseUri = RepoBaseUrlString(owner, name);
				// Tag and hash are put into the query as their ToString() values without escaping.
				// For example, tag "1.0" and hash "ab12" give
				// "revisions?withTags=1.0&hashPrefix=ab12" under the repository base URL.
				var query = $"revisions?withTags={image.Tag.ToString()}&hashPrefix={image.Hash.ToString()}";
				var uri = new Uri(Paths.UrlCombine(baseUri, query));
				return _restUtils.GetParsedJson<List<TaggedRevision>>(uri, creds);
			}
		}

		public Repo Get(Credential creds, string ns, string name)
		{
			var traceScope = Tracer.Current.StartTraceScope("HubApi.Get", $"Get repository: {ns + "/" + name}");
			using (traceScope)
			{
				// Unlike GetRepo, this goes through RepoBaseUrl, so the request carries the
				// "?eula=true" query.
				var url = RepoBaseUrl(ns, name);
				return _restUtils.GetParsedJson<Repo>(url, creds);
			}
		}

		/// <summary>
		/// Chooses one of four path forms from whether namespace and tag are empty. For example,
		/// name "tool" alone gives "repo-global/tool"; namespace "acme", name "app" and tag "2.1"
		/// give "repo/acme/app/tags/2.1". These segments are not escaped, and they must equal the
		/// Url values the batch endpoint returns for the join in BatchRequest to match.
		/// </summary>
		private static string PathForImage(Image img)
		{
			if (string.IsNullOrEmpty(img.Namespace) && img.Tag.IsEmpty)
			{
				return $"repo-global/{img.Name}";
			}
			if (string.IsNullOrEmpty(img.Namespace))
			{
				return $"repo-global/{img.Name}/tags/{(img.Tag)}";
			}
			if (img.Tag.IsEmpty)
			{
				return $"repo/{img.Namespace}/{img.Name}";
			}
			return $"repo/{img.Namespace}/{img.Name}/tags/{(img.Tag)}";
		}

		public Revision PostRevision(Image image, TaggedRevision rev, Credential creds)
		{
			var url = RemoteRepoRevisionsUrl(image.Namespace, image.Name);
			using (var revisionStream = rev.ToStream())
			{
				// The POST response body is parsed as the created Revision.
				return JsonConvert.DeserializeObject<Revision>(_restUtils.PostJsonStream(url, creds, revisionStream));
			}
		}

		public void PostFileExtensions(Image image, IEnumerable<ShellRegistrationEntry> extensions, Credential creds)
		{
			var url = RemoteRepoFileExtensionsUrl(image.Namespace, image.Name);
			// Disposing the writer also disposes the underlying MemoryStream, so the post must
			// happen inside this block.
			using (var ms = new StreamWriter(new MemoryStream()))
			{
				var json = JsonConvert.SerializeObject(extensions);
				ms.Write(json);
				// Flush pushes the buffered text into the MemoryStream, and rewinding to 0 makes
				// the post read the JSON from the start; without either step an empty or truncated
				// body would be sent.
				ms.Flush();
				ms.BaseStream.Position = 0;
				_restUtils.PostJsonStream(url, creds, ms.BaseStream);
			}
		}

		public void PutIcon(Image image, byte[] icon, Credential creds)
		{
			var url = RemoteRepoIconUrl(image.Namespace, image.Name);
			using (var ms = new MemoryStream(icon))
			{
				_restUtils.PutStream(url, creds, null, ms);
			}
		}

		public IEnumerable<ShellRegistrationEntry> GetFileExtensions(Image image, Credential creds)
		{
			var url = RemoteRepoFileExtensionsUrl(image.Namespace, image.Name);
			return _restUtils.GetParsedJson<ShellRegistrationEntry[]>(url, creds);
		}

		public void DownloadPlainTextToFile(Uri uri, string file, Credential creds)
		{
			using (Tracer.Current.StartTraceScope("HubApi.DownloadPlainTextToFile", $"Hub download file from uri: {uri}"))
			{
				_restUtils.GetPlainText(uri, creds, stream =>
				{
					// FileMode.CreateNew makes the download throw an IOException when the target
					// file already exists instead of overwriting it.
					using (var fs = LongFile.Open(file, FileMode.CreateNew))
					{
						stream.CopyTo(fs);
					}
				});
			}
		}

		public void DownloadImageIcon(Image img, Action<Stream> readWebStream, Credential creds)
		{
			using (Tracer.Current.StartTraceScope("HubApi.DownloadImageIcon", $"Hub download image icon: {(string)img.Namespace + "/" + (string)img.Name}"))
			{
				var url = new Uri(RepoBaseUrlString(img.Namespace, img.Name) + "/icon.ico");
				// The caller's callback receives the response stream and decides what to do with
				// the icon bytes.
				_restUtils.GetPlainRequest(url, creds, readWebStream, string.Empty);
			}
		}

		public string DownloadImage(Credential creds, Image image, Hash imageHash, Action<SyncStatus> callback)
		{
			using (Tracer.Current.StartTraceScope("HubApi.DownloadImage", $"Hub download image: {image + "#" + imageHash}"))
			{
				var remoteDownloadUri = DownloadUriForServer(_baseUrl, image, imageHash);
				LogManager.Current.Trace(LogManager.TraceLevel.Debug, "Downloading image from {0}: ", remoteDownloadUri);
				// The final path is derived from the image hash alone, so the same hash always
				// resolves to the same local file.
				var localPath = SvmStorage.GetPath(imageHash);
				var file = new FileInfo(localPath);
				// The temporary folder is created beside the final file under a unique GUID name,
				// so concurrent downloads do not collide and the later move stays on the same
				// volume.
				using (var tmpTarget = new TempDir(Path.Combine(LongFile.GetDirectoryName(file.FullName), $"temp-{Guid.NewGuid()}")))
				{
					var filepathTmp = Path.Combine(tmpTarget.Path, file.Name);
					byte[] bytes = null;
					// Both direct and sync download write into the temp file; either way the
					// returned bytes are the digest compared
					// below.
					if (_directImageDownload)
					{
						bytes = TSyncClient.Download(_baseUrl, remoteDownloadUri, filepathTmp, creds, callback);
					}
					else
					{
						bytes = TSyncClient.DownloadSync(_baseUrl, remoteDownloadUri, filepathTmp, creds, callback);
					}
					// The hex string of the returned digest must equal imageHash.ToString()
					// exactly, letter case included; any difference throws ImageDownloadFailed and
					// the file is not moved.
					var actual = Util.ToHex(bytes);
					if (actual != imageHash.ToString())
					{
						throw new ImageDownloadFailed(image, imageHash.ToString());
					}
					MoveImageToFinalLocation(file, filepathTmp);
				}
				// The local path is returned even when another download had already placed the
				// file there.
				return localPath;
			}
		}

		/// <summary>
		/// Builds the absolute download URI for any server, not only this instance's base.
		/// </summary>
		public static Uri DownloadUriForServer(string server, Image image, Hash imageHash)
		{
			var relativeUrl = RelativeRemoteImageUrl(image, imageHash);
			// Assigning Query replaces whatever query the combined string already held, so the
			// "?t=f" from the relative path appears only once.
			return new UriBuilder(Paths.UrlCombine(server, relativeUrl))
			{
				Query = "t=f"
			}.Uri;
		}

		public StreamMeta PostModelRevision(Image image, Hash imageHash, int modelRevision, Credential creds)
		{
			var url = RemoteStreamRevisionRegistrationUrl(image, imageHash);

			// Both values are sent as JSON strings. For example, hash "ab12" and revision 7 give
			// {"imageId":"ab12","streamId":"7"}, UTF-8 encoded.
			var body = Braretro.Common.Utility.Util.RenderJson(new Dictionary<string, object>
			{
				{ "imageId", imageHash.ToString()},
				{ "streamId", modelRevision.ToString() }
			});

			using (var revisionStream = new MemoryStream(Braretro.Common.Utility.Util.UTF8Encoding.GetBytes(body)))
			{
				return JsonConvert.DeserializeObject<StreamMeta>(_restUtils.PostJsonStream(url, creds, revisionStream));
			}
		}

		public RecipeMeta PostRecipeRevision(Image image, Hash recipeHash, int recipeRevision, Credential creds)
		{
			var url = RemoteRecipeRevisionRegistrationUrl(image);

			// The release field takes the image's tag, so the recipe revision is registered
			// against that tag.
			var body = Braretro.Common.Utility.Util.RenderJson(new Dictionary<string, object>
			{
				{ "recipeId", recipeHash.ToString()},
				{ "revision", recipeRevision.ToString()},
				{ "release", image.Tag.ToString()}
			});

			using (var revisionStream = new MemoryStream(Braretro.Common.Utility.Util.UTF8Encoding.GetBytes(body)))
			{
				return JsonConvert.DeserializeObject<RecipeMeta>(_restUtils.PostJsonStream(url, creds, revisionStream));
			}
		}

		public List<AppConfig> GetStarredRepos(SubscriptionId subId, Credential creds)
		{
			var relativeUrl = $"_hub/subscription/{Uri.EscapeDataString(subId.ToString())}/starred-repos";
			var repoUrl = Paths.UrlCombine(_baseUrl, relativeUrl);
			// The response is parsed below in one of two formats: an array of starred-repo
			// objects, or, failing that, a plain array of strings.
			var repoJson = _restUtils.GetJson(new Uri(repoUrl), creds);

			var reposList = new List<AppConfig>();
			try
			{
				// Deserialization finishes before any item is added, so when it throws, reposList
				// is still empty and the fallback does not mix the two formats.
				var repos = JsonConvert.DeserializeObject<StarredRepo[]>(repoJson);
				foreach (var r in repos)
				{
					// A star without its own title takes the repository's display name.
					if (string.IsNullOrEmpty(r.Star.AppTitle))
					{
						r.Star.AppTitle = r.Repo.DisplayName;
					}
					reposList.Add(r.Star);
				}
			}
			catch (JsonSerializationException)
			{
				//try to deserialize an array of strings
				var repos = JsonConvert.DeserializeObject<string[]>(repoJson);
				foreach (var repoString in repos)
				{
					reposList.Add(new AppConfig(repoString));
				}
			}
			return reposList;
		}

		private static void MoveImageToFinalLocation(FileInfo target, string tmpLocal)
		{
			// When the target already exists, nothing is moved and the temporary file stays in the
			// temp folder.
			if (!LongFile.FileExists(target.FullName))
			{
				// Create the target directory
				Directory.CreateDirectory(Path.GetDirectoryName(target.FullName));
				try
				{
					LongFile.Move(tmpLocal, target.FullName);
				}
				catch (IOException)
				{
					// it might now already exist
					if (!LongFile.FileExists(target.FullName))
					{
						throw;
					}
				}
			}
		}

		public Uri RemoteRepoImageUrl(Image img, Hash hash)
		{
			var relativePath = RelativeRemoteImageUrl(img, hash);
			return new Uri(Paths.UrlCombine(_baseUrl, relativePath));
		}

		/// <summary>
		/// An empty namespace selects the "global/repos" path; otherwise the "users/{ns}/repos"
		/// path is used. Every segment is escaped, and "?t=f" is always appended.
		/// </summary>
		private static string RelativeRemoteImageUrl(Image img, Hash hash)
		{
			var path = "";
			if (string.IsNullOrEmpty(img.Namespace))
			{
				path = $"global/repos/{Uri.EscapeDataString((string)img.Name)}/images/{Uri.EscapeDataString(hash.ToString())}.svm?t=f";
			}
			else
			{
				path = $"users/{Uri.EscapeDataString((string)img.Namespace)}/repos/{Uri.EscapeDataString((string)img.Name)}/images/{Uri.EscapeDataString(hash.ToString())}.svm?t=f";
			}
			return path;
		}

		public Uri RemoteContainerByHash(string contentHash)
		{
			var path = $"_hub/containers/by-hash/{Uri.EscapeDataString(contentHash)}";
			return new Uri(Paths.UrlCombine(_baseUrl, path));
		}

		public Uri RemoteContainerUrl(string ns, string containerId)
		{
			var path = $"users/{Uri.EscapeDataString(ns)}/containers/{Uri.EscapeDataString(containerId)}";
			// The "?t=d" query is appended after combining, so it stays outside the escaped path.
			return new Uri(Paths.UrlCombine(_baseUrl, path) + "?t=d");
		}

		/// <summary>
		/// Returns null on a 404, not an empty object, so callers must check for null.
		/// </summary>
		public ContainerState RemoteContainerCurrentVersion(string stateHash, Credential creds)
		{
			var traceScope = Tracer.Current.StartTraceScope("HubApi.RemoteContainerCurrentVersion", $"Get remote container with hash: {stateHash ?? ""}");
			using (traceScope)
			{
				var url = RemoteContainerByHash(stateHash);
				try
				{
					return _restUtils.GetParsedJson<ContainerState>(url, creds);
				}
				catch (WebException ex)
				{
					// The status check reads HttpWebResponse directly; a WebException without an
					// HTTP response (for example a connection failure) is rethrown.
					var httpWebResponse = ex.Response as HttpWebResponse;
					if (httpWebResponse != null && httpWebResponse.StatusCode == HttpStatusCode.NotFound)
					{
						return null;
					}
					throw;
				}
			}
		}

		public ContainerMeta GetContainer(Namespace ns, string containerId, Credential cred)
		{
			var path = $"{_baseUrl}/_hub/containers/{Uri.EscapeDataString(ns)}/{Uri.EscapeDataString(containerId)}";

			var traceScope = Tracer.Current.StartTraceScope("HubApi.GetContainer", $"Get container: {path}");
			using (traceScope)
			{
				try
				{
					return _restUtils.GetParsedJson<ContainerMeta>(new Uri(path), cred);
				}
				catch (WebException ex)
				{
					var httpWebResponse = ex.Response as HttpWebResponse;
					if (httpWebResponse != null && httpWebResponse.StatusCode == HttpStatusCode.NotFound)
					{
						return null;
					}
					throw;
				}
			}
		}

		/// <summary>
		/// A 404 yields null rather than an empty list.
		/// </summary>
		public List<ContainerMeta> GetContainers(Namespace ns, Credential cred)
		{
			var path = $"{_baseUrl}/_hub/containers/{Uri.EscapeDataString(ns)}";

			var traceScope = Tracer.Current.StartTraceScope("HubApi.GetContainers", $"Get containers: {path}");
			using (traceScope)
			{
				try
				{
					return _restUtils.GetParsedJson<List<ContainerMeta>>(new Uri(path), cred);
				}
				catch (WebException ex)
				{
					var httpWebResponse = ex.Response as HttpWebResponse;
					if (httpWebResponse != null && httpWebResponse.StatusCode == HttpStatusCode.NotFound)
					{
						return null;
					}
					throw;
				}
			}
		}


		public Uri RemoteRepoRevisionsUrl(string ns, string name)
		{
			return new Uri(Paths.UrlCombine(RepoBaseUrlString(ns, name), "revisions"));
		}

		public Uri RemoteRepoFileExtensionsUrl(string ns, string name)
		{
			return new Uri(Paths.UrlCombine(RepoBaseUrlString(ns, name), "file-extensions"));
		}

		public Uri RemoteRepoIconUrl(string ns, string name)
		{
			return new Uri(Paths.UrlCombine(RepoBaseUrlString(ns, name), "icon"));
		}

		/// <summary>
		/// Shared base for the repository endpoints. For example, ns "" and name "tool" give
		/// "{base}/_hub/repo-global/tool"; ns "acme" gives "{base}/_hub/repo/acme/tool".
		/// </summary>
		private string RepoBaseUrlString(string ns, string name)
		{
			var path = "";
			if (string.IsNullOrEmpty(ns))
			{
				path = $"_hub/repo-global/{Uri.EscapeDataString(name)}";
			}
			else
			{
				path = $"_hub/repo/{Uri.EscapeDataString(ns)}/{Uri.EscapeDataString(name)}";
			}
			return Paths.UrlCombine(_baseUrl, path);
		}

		public Uri RepoBaseUrl(string ns, string name)
		{
			return new Uri(RepoBaseUrlString(ns, name) + "?eula=true");
		}

		public Uri RemoteStreamRevisionRegistrationUrl(Image image, Hash hash)
		{
			// The URL is built from namespace and name only; the hash argument does not appear in
			// it.
			return new Uri($"{_baseUrl}/_hub/streams/{Uri.EscapeDataString((string)image.Namespace)}/{Uri.EscapeDataString((string)image.Name)}");
		}

		public Uri RemoteStreamUrl(Image img, Hash hash, string revision)
		{
			var relativePath = RelativeRemoteStreamUrl(img, hash, revision);
			return new Uri(Paths.UrlCombine(_baseUrl, relativePath));
		}

		public Uri RemoteRecipeRevisionRegistrationUrl(Image image)
		{
			return new Uri(Paths.UrlCombine(RepoBaseUrlString(image.Namespace, image.Name), "recipes"));
		}

		public Uri RemoteRecipeUrl(Image img, Hash recipe, string revision)
		{
			var relativePath = RelativeRemoteRecipeUrl(img, recipe, revision);
			return new Uri(Paths.UrlCombine(_baseUrl, relativePath));
		}

		/// <summary>
		/// Runs a public search and, when credentials are given, a second search scoped to the
		/// credential's username; both result sets are appended in that order and duplicates are
		/// not removed.
		/// </summary>
		public List<Repo> SearchImage(string query, Credential creds, bool officialOnly = true)
		{
			var traceScope = Tracer.Current.StartTrace("HubApi.SearchImage", "Searching hub with query: " + query);

			var allRepos = new List<Repo>();
			var url = $"{_baseUrl}/_hub/repo/search?q={Uri.EscapeDataString(query)}";
			if (officialOnly)
			{
				url += "&official=true";
			}
			else
			{
				url += "&official=false";
			}
			var uri = new Uri(url);
			var repos = _restUtils.GetParsedJson<Repos>(uri, creds);
			if (repos != null)
			{
				allRepos.AddRange(repos.Repositories);
			}
			if (creds != null)
			{
				// The user-scoped search repeats the same official filter as the public one.
				url = $"{_baseUrl}/_hub/repo/search/{creds.Username}?q={Uri.EscapeDataString(query)}";
				if (officialOnly)
				{
					url += "&official=true";
				}
				else
				{
					url += "&official=false";
				}
				uri = new Uri(url);
				var privateRepos = _restUtils.GetParsedJson<Repos>(uri, creds);
				if (privateRepos != null)
				{
					allRepos.AddRange(privateRepos.Repositories);
				}
			}
			traceScope.End();
			return allRepos;
		}

		public StreamPaths RemoteRepoStreamUrl(Image img, Hash hash, string revision)
		{
			var url = RemoteStreamUrl(img, hash, revision);
			// Wraps the base URL and the stream URL in a StreamPaths object.
			return new StreamPaths(_baseUrl, url);
		}

		/// <summary>
		/// Unlike the image URL, there is no global branch here: the namespace always goes under
		/// "users/". The path ends with a slash after the revision.
		/// </summary>
		private static string RelativeRemoteStreamUrl(Image img, Hash hash, string revision)
		{
			return $"users/{Uri.EscapeDataString((string)img.Namespace)}/repos/{Uri.EscapeDataString((string)img.Name)}/streams/{Uri.EscapeDataString(hash.ToString())}/revs/{Uri.EscapeDataString(revision)}/";
		}

		private Uri RemoteStreamMetaUrl(Image img, Hash hash)
		{
			return new Uri($"{_baseUrl}/_hub/streams/users/{Uri.EscapeDataString((string)img.Namespace)}/repos/{Uri.EscapeDataString((string)img.Name)}/images/{Uri.EscapeDataString(hash.ToString())}");
		}

		private static string RelativeRemoteRecipeUrl(Image img, Hash recipeHash, string revision)
		{
			return $"users/{Uri.EscapeDataString((string)img.Namespace)}/repos/{Uri.EscapeDataString((string)img.Name)}/recipes/{Uri.EscapeDataString(recipeHash.ToString())}/revs/{Uri.EscapeDataString(revision)}";
		}

		private Uri RemoteRecipesMetaUrl(Image img)
		{
			return new Uri($"{_baseUrl}/_hub/recipes/users/{Uri.EscapeDataString((string)img.Namespace)}/repos/{Uri.EscapeDataString((string)img.Name)}");
		}

		private Uri RemoteRecipeMetaUrl(Image img, Hash recipeHash)
		{
			// Appends "/recipes/{hash}" to the recipes metadata URL, giving for example
			// "{base}/_hub/recipes/users/acme/repos/app" followed by "/recipes/ab12".
			return new Uri(Paths.UrlCombine(RemoteRecipesMetaUrl(img).ToString(), "/recipes/" + recipeHash));
		}

		public Uri RemoteNativeExtensionUrl(Image img, Hash hash)
		{
			var relativePath = RelativeNativeExtensionUrl(img, hash);
			return new Uri(Paths.UrlCombine(_baseUrl, relativePath));
		}

		internal Uri RemoteConfigUrl(Image image, Hash hash)
		{
			var relativePath = RelativeRemoteConfigUrl(image, hash);
			return new Uri(Paths.UrlCombine(_baseUrl, relativePath));
		}

		private string RelativeRemoteConfigUrl(Image image, Hash hash)
		{
			// Config files use the ".xreg" extension under a "configs" segment keyed by hash.
			return $"users/{Uri.EscapeDataString((string)image.Namespace)}/repos/{Uri.EscapeDataString((string)image.Name)}/configs/{Uri.EscapeDataString(hash.ToString())}.xreg";
		}

		private static string RelativeNativeExtensionUrl(Image img, Hash hash)
		{
			// Native extensions use the ".svm" extension under an "extensions" segment, and the
			// namespace is taken from ToString() rather than a string cast.
			return $"users/{Uri.EscapeDataString(img.Namespace.ToString())}/repos/{Uri.EscapeDataString((string)img.Name)}/extensions/{Uri.EscapeDataString(hash.ToString())}.svm";
		}
	}
}
