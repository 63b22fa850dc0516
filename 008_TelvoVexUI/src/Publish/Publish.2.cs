/*
 * Builds an image file from selected layers of the open configuration and publishes it, to a
 * remote hub when a credential was given or into the local repository otherwise. BuildAndPublish
 * either publishes the existing output file directly or rebuilds first. When it rebuilds, it
 * temporarily rewrites the shared configuration's layers, output location and project type, and
 * restores them in a finally block. After a successful build, _DoPublish hashes the output file
 * and then either uploads it, posts a revision and pushes the icon, or imports it locally. Each
 * instance holds a temporary working directory that Dispose releases.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Braretro.Cmd.Images;
using Braretro.Cmd.Repository;
using Braretro.Cmd.Update.PKRepo.Interface;
using Braretro.Common.Shared;
using Braretro.Common.Utility;
using TelvoVex.Common;
using TelvoVex.Common.Container;
using TelvoVex.Common.Logging;
using TelvoVex.UI.Controls;
using TelvoVex.UI.Wizard.Common;
using PelvaZa.Config;

namespace TelvoVex.UI.Publish {

	/// <summary>
	/// Outcome of BuildAndPublish, built only through its three factory methods. Error always sets
	/// NetworkError, even for messages that are not about the network, such as the
	/// unsaved-configuration case; OutputFileEmpty comes only from NoOutputFile.
	/// </summary>
	public class PublishResult {
		public enum ResultTypes {
			Ok,
			NetworkError,
			OutputFileEmpty
		}

		public ResultTypes Result { get; private set; }
		public string ErrorMsg { get; private set; }

		private PublishResult(ResultTypes result, string errorMsg) {
			Result = result;
			ErrorMsg = errorMsg;
		}

		public bool IsSuccess { get { return Result == ResultTypes.Ok; } }

		public static PublishResult Success() {
			return new PublishResult(ResultTypes.Ok, "");
		}

		public static PublishResult Error(string error) {
			return new PublishResult(ResultTypes.NetworkError, error);
		}

		public static PublishResult NoOutputFile() {
			return new PublishResult(ResultTypes.OutputFileEmpty, "Output file is not set");
		}
	}

	public class Publish : IDisposable {
		/// <summary>
		/// Namespace, name and tag of a repository image, kept in a metadata collection under three
		/// fixed keys so it can be read back later.
		/// </summary>
		public class ImageMeta {
			public const string NamespaceMetaKey = "braretro-namespace";
			public const string NameMetaKey = "braretro-name";
			public const string VersionMetaKey = "braretro-version";

			public string repoNamespace;
			public string repoName;
			public string tag;

			/// <summary>
			/// ToDictionary throws if two items share a Property, which SaveInMeta avoids by
			/// replacing entries. A missing key leaves its field null, because TryGetValue writes
			/// the default value when it fails.
			/// </summary>
			public static ImageMeta ExtractFromMeta(CustomMetadataCollection meta) {
				Dictionary<string, string> nameValuePairs = meta.ToDictionary(i => i.Property, i => i.Value);
				ImageMeta m = new ImageMeta();

				nameValuePairs.TryGetValue(NamespaceMetaKey, out m.repoNamespace);
				nameValuePairs.TryGetValue(NameMetaKey, out m.repoName);
				nameValuePairs.TryGetValue(VersionMetaKey, out m.tag);
				return m;
			}

			/// <summary>
			/// Each key is replaced rather than appended, so saving twice still leaves one entry
			/// per key.
			/// </summary>
			public void SaveInMeta(CustomMetadataCollection meta) {
				SavePropertyInMeta(meta, NamespaceMetaKey, repoNamespace);
				SavePropertyInMeta(meta, NameMetaKey, repoName);
				SavePropertyInMeta(meta, VersionMetaKey, tag);
			}

			/// <summary>
			/// A null or empty tag becomes Release.Unspecified instead of a Release built from an
			/// empty string.
			/// </summary>
			public Image ToImage() {
				Release r = Release.Unspecified;
				if (!String.IsNullOrEmpty(tag))
					r = new Release(tag);
				return Image.Create(repoNamespace, repoName, r);
			}

			/// <summary>
			/// Only the first item with the key is removed before the new one is added.
			/// </summary>
			private void SavePropertyInMeta(CustomMetadataCollection meta, string key, string value) {
				var existing = meta.FirstOrDefault(m => m.Property == key);
				if (existing != null)
					meta.Remove(existing);
				meta.Add(new CustomMetadataItem(key, value));
			}
		}

		/// <summary>
		/// Scratch folder under local application data where per-layer builds are written when
		/// layers are not merged; released in Dispose.
		/// </summary>
		private TempDirectory _workingDir;
		private WindowOrForm _owner;
		private IConfigApp _app;
		/// <summary>
		/// Null for local publishing. When set, _DoPublish uploads to the hub and
		/// _GetPublishMessage names the server.
		/// </summary>
		private Credential _cred;

		public static Publish CreatePublishToServer(WindowOrForm owner, IConfigApp app, Credential cred) {
			return new Publish(owner, app, cred);
		}

		public static Publish CreatePublishToLocal(WindowOrForm owner, IConfigApp app) {
			return new Publish(owner, app);
		}

		private Publish(WindowOrForm owner, IConfigApp app, Credential cred) : this(owner, app) {
			_cred = cred;
		}

		private Publish(WindowOrForm owner, IConfigApp app) {
			_owner = owner;
			_app = app;
			_workingDir = new TempDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), string.Format("{0}\\PushBuild", AppSettings.Publisher)));
		}

		public void Dispose() {
			_workingDir.Dispose();
		}

		/// <summary>
		/// Returns Success only when the publish or build step reported success, otherwise the
		/// captured error or a generic "Unknown" error. layersToInclude must not be empty, since
		/// First throws on an empty list. The first layer's image supplies the metadata for the
		/// direct and merged paths.
		/// </summary>
		public PublishResult BuildAndPublish(List<LayerMeta> layersToInclude, bool mergeLayers) {
			PublishResult res = null;
			bool success = false;

			var firstImage = layersToInclude.First().Image;
			ImageMeta meta = new ImageMeta {
				repoNamespace = (string)firstImage.Value.Namespace,
				repoName = (string)firstImage.Value.Name,
				tag = firstImage.Value.Tag.ToString()
			};

			// With no computed output path the user is asked to pick a file; cancelling that
			// dialog ends with NoOutputFile.
			if (String.IsNullOrEmpty(_app.Config.CalculatedOutputFilePath) && !OutputSettingsControl.GetFileDialogOutputFile(_app.Config, _owner)) {
				return PublishResult.NoOutputFile();
			}

			// When no build is needed, the existing output file is published on a background task
			// while a marquee progress dialog waits for it. An exception here becomes an error
			// result.
			if (!BuildUI.ShouldBuildDialog(null, _app.Config)) {
				try {
					var buildTask = Task.Run(() => {
						_DoPublish(_app.Config, meta);
						return;
					});
					success = ProgressWindow.DoAsyncDialog(null, _GetPublishMessage(meta), null, ProgressType.Marquee, buildTask);
				} catch (Exception ex) {
					LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception while publishing image: {0}", ex);
					res = PublishResult.Error(ex.Message);
				}
			} else if (BuildUI.SaveConfigPrompt(_owner, _app.Config)) {
				// Change notifications are suspended while layers are rewritten, and the earlier
				// suspend state is restored at the end.
				bool preSuspend = _app.Config.SuspendChanged;
				_app.Config.SuspendChanged = true;
				var oldProjectType = _app.Config.ProjectType;
				var oldFile = _app.Config.OutputLocation;
				var oldOutput = _app.Config.OutputFile;
				var oldActiveLayerName = _app.ActiveLayer.Name;
				var oldLayers = _app.Config.ExtractLayers().ToArray();
				// Names are saved separately because the loops below rename the same Layer objects
				// to "Default" in place.
				var oldLayerNames = oldLayers.Select(l => l.Name).ToArray();
				try {
					// Merged: only the selected layers are kept and built together as one image. A
					// lone selected layer is renamed "Default". For example, choosing A and B from
					// A, B, C builds A and B under their own names.
					if (mergeLayers) {
						_app.Config.Layers.Clear();
						foreach (Layer l in oldLayers) {
							if (layersToInclude.Any(j => j.LayerName == l.Name)) {
								if (layersToInclude.Count == 1)
									l.Name = "Default";

								_app.Config.Layers.Add(l);
							}
						}

						success = BuildUI.BuildVirtualMachine(_app, _owner, doBrowse: false, addToGrid: false, webPublishPath: Publishers.WebPublishingExceptionPrefix, onSuccess: () => _DoPublish(_app.Config, meta), progressMessage: _GetPublishMessage(meta), onError: (w, error, ex) => res = PublishResult.Error(ex.Message), hideProgress: false);
					} else {
						// Unmerged: each selected layer is built alone as a Dynamic project into
						// the working directory and published under its own image metadata; the
						// loop stops at the first failed build.
						_app.Config.ProjectType = ProjectTypeEnum.Dynamic;
						_app.Config.OutputLocation = _workingDir.TempPath;
						foreach (Layer l in oldLayers) {
							var matchingLayer = layersToInclude.Where(j => j.LayerName == l.Name).Select(m => m.Image).FirstOrDefault();
							if (matchingLayer == null)
								continue;

							// meta is replaced for each layer so the publish step and the progress
							// message name this layer's image, not the first one.
							meta = new ImageMeta {
								repoNamespace = (string)matchingLayer.Value.Namespace,
								repoName = (string)matchingLayer.Value.Name,
								tag = matchingLayer.Value.Tag.ToString()
							};

							// The output file takes the sanitized layer name with the preferred
							// extension, so each layer gets its own file in the working directory.
							_app.Config.OutputFile = Path.ChangeExtension(Configuration.SanitizeLayerNameForPath(l.Name), _app.Config.PreferredExtension);
							l.Name = "Default";
							_app.Config.Layers.Clear();
							_app.Config.Layers.Add(l);
							success = BuildUI.BuildVirtualMachine(_app, _owner, doBrowse: true, addToGrid: false, webPublishPath: Publishers.WebPublishingExceptionPrefix, onSuccess: () => _DoPublish(_app.Config, meta), progressMessage: _GetPublishMessage(meta), onError: (w, error, ex) => res = PublishResult.Error(ex.Message), hideProgress: false);
							if (!success)
								break;
						}
					}
				} finally {
					// Runs even if a build throws: it restores the original layer order and names,
					// the active layer, the project type and the output settings, then refreshes
					// the GUI.
					_app.Config.Layers.Clear();
					for (int i = 0; i < oldLayers.Length; ++i) {
						Layer l = oldLayers[i];
						l.Name = oldLayerNames[i];
						_app.Config.Layers.Add(l);
					}
					
					_app.SetActiveLayer(oldActiveLayerName);
					_app.Config.ProjectType = oldProjectType;
					_app.Config.OutputLocation = oldFile;
					_app.Config.OutputFile = oldOutput;
					_app.Config.SuspendChanged = preSuspend;
					_app.RefreshGuiState();
				}
			} else {
				// Declining the save prompt yields this error without any build.
				res = PublishResult.Error("Configuration must be saved and built before publishing.");
			}

			if (success)
				return PublishResult.Success();
			return res ?? PublishResult.Error("Unknown");
		}

		private string _GetPublishMessage(ImageMeta meta) {
			if (_cred != null) {
				string s = (_cred.Server.PortalRoot ?? _cred.Server.Domain).Host;
				if (s.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
					s = s.Substring(4);
				return String.Format("Publishing {0} to {1}", meta.ToImage().NamespaceAndName, s);
			}

			return String.Format("Publishing {0} to local repository", meta.ToImage().NamespaceAndName);
		}

		private void _DoPublish(Configuration config, ImageMeta meta) {
			// The file hash names the uploaded image and goes into the revision, or keys the local
			// import.
			string hash = Braretro.Cmd.Util.GetHash(config.CalculatedOutputFilePath);

			if (_cred != null)
				PushImageToHub(config, meta, _cred, hash, config.CalculatedOutputFilePath);
			else
				ContainerUtil.LocalRepos.ImportSvm(config.CalculatedOutputFilePath, new Cmd.Images.Hash(hash), meta.ToImage(), (LocalRepositoryMeta)null);
		}

		/// <summary>
		/// Icon upload failures are only logged, so they never fail a publish. For a WebException
		/// with a response, the response body is added to the logged message.
		/// </summary>
		private static void _UploadRepoIcon(byte[] icon, Credential creds, string ns, string repo) {
			if (icon == null) {
				return;
			}

			try {
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(string.Format("{0}/_hub/repo/{1}/{2}/icon", creds.Server.IoWebServiceRoot.AbsoluteUri.TrimEnd('/'), Uri.EscapeUriString(ns), Uri.EscapeUriString(repo)));
				request.Method = "PUT";
				request.Headers.Add("X-Braretro-Ticket", creds.Ticket);
				using (MemoryStream ms = new MemoryStream(icon)) {
					using (Stream s = request.GetRequestStream()) {
						Util.CopyStream(ms, s);
						// The response is fetched and disposed only so the PUT completes.
						using ((HttpWebResponse)request.GetResponse()) {

						}
					}
				}
			} catch (Exception ex) {
				string msg = ex.Message;
				WebException se = ex as WebException;
				if (se != null && se.Response != null) {
					using (var reader = new StreamReader(se.Response.GetResponseStream())) {
						msg = msg + ": " + reader.ReadToEnd();
					}
				}

				LogManager.Current.Trace(LogManager.TraceLevel.Warn, "Exception while publishing icon. {0}\n{1}", msg, ex.StackTrace);
			}
		}

		/// <summary>
		/// Order matters: the image is uploaded to a URL keyed by its hash, then a revision points
		/// the tag at that hash, then the config's icon is pushed if it has one.
		/// </summary>
		public static void PushImageToHub(Configuration config, ImageMeta meta, Credential cred, string hash, string imagePath) {
			var uri = _RemoteRepoImageUrl(cred.Server.IoWebServiceRoot.AbsoluteUri, meta.repoNamespace, meta.repoName, hash);
			var ret = Braretro.Sync.TSyncClient.UploadSync(imagePath, uri, new Sync.Partition.FactorBlockPartitioner(), negotiationDelegateCred: cred);
			if (!ret.IsSuccessful) {
				// A failed upload is logged and ends the publish before the revision post and icon
				// upload. The message differs depending on whether the user is publishing to their
				// own namespace.
				if (cred == null || !string.Equals(cred.Username, meta.repoNamespace, StringComparison.InvariantCultureIgnoreCase)) {
					LogManager.Current.Trace(LogManager.TraceLevel.Error, "Error uploading image. There may be a network issue or your account is not authorized.");
				} else {
					LogManager.Current.Trace(LogManager.TraceLevel.Error, "Error uploading image. There may be a network issue or you may require more storage on your server account.");
				}
				throw new WebException("Error uploading image.");
			}

			_PostRevision(cred, meta.repoNamespace, meta.repoName, meta.tag, hash);

			byte[] icon = config.ConvertResourceIcon(System.Drawing.Imaging.ImageFormat.Png);
			if (icon != null)
				_UploadRepoIcon(icon, cred, meta.repoNamespace, meta.repoName);
		}

		/// <summary>
		/// For example, namespace "ns", name "app" and hash "h" give the hub root joined with
		/// "users/ns/repos/app/images/h.svm?t=f". Each part is data-escaped first.
		/// </summary>
		private static Uri _RemoteRepoImageUrl(string hubUrl, string repoNamespace, string repoName, string hash) {
			string s = String.Format("users/{0}/repos/{1}/images/{2}.svm?t=f",
				Uri.EscapeDataString(repoNamespace),
				Uri.EscapeDataString(repoName),
				Uri.EscapeDataString(hash));
			return new Uri(_UrlCombine(hubUrl, s));
		}

		private static string _UrlCombine(string a, string b) {
			a = a.Trim().TrimEnd('/');
			b = b.Trim().TrimStart('/');
			if (String.IsNullOrEmpty(a))
				return b;
			if (String.IsNullOrEmpty(b))
				return a;

			return a + "/" + b;
		}

		// Returns, true if image exists, or false if image was not found.
		public static bool RepoExists(Image image, Credential creds) {
			return RepoExists(image.Namespace, image.Name, image.Tag.ToString(), creds);
		}
		
		// Returns, true if repo exists, or false if repo was not found.
		public static bool RepoExists(string repoNamespace, string repoName, string repoRelease, Credential creds) {
			try {
				string repo = Uri.EscapeDataString(repoName);
				if (!string.IsNullOrEmpty(repoRelease)) {
					repo = repo + "-" + Uri.EscapeDataString(repoRelease);
				}
				
				string s = string.Format("_hub/repo/{0}/{1}", Uri.EscapeDataString(repoNamespace), repo);
				string url = _UrlCombine(creds.Server.IoWebServiceRoot.AbsoluteUri, s);
				using (var response = _DoRequest(new Uri(url), creds == null ? string.Empty : creds.Username, creds == null ? string.Empty : creds.Ticket, "GET", true)) {
				}
				return true;
			} catch (WebException ex) {
				if (ex.Response != null) {
					HttpWebResponse wr = ex.Response as HttpWebResponse;
					if (wr.StatusCode == HttpStatusCode.NotFound || wr.StatusCode == HttpStatusCode.Unauthorized || wr.StatusCode == HttpStatusCode.Forbidden) {
						return false;
					}
				}
				throw ex;
			}
		}

		/// <summary>
		/// Sends the user, ticket and protocol version headers and copies requestStream into the
		/// body if one is given. With throwOn404 false, a 404 returns null instead of throwing;
		/// every other error is rethrown.
		/// </summary>
		private static HttpWebResponse _DoRequest(Uri uri, string user, string ticket, string method = "GET", bool throwOn404 = true, string contentType = null, Stream requestStream = null) {
			try {
				var request = (HttpWebRequest)WebRequest.Create(uri);
				request.Method = method;
				request.Headers.Add("X-Braretro-User", user);
				request.Headers.Add("X-Braretro-Ticket", ticket);
				request.Headers.Add("X-Braretro-Version", "1");
				if (!string.IsNullOrEmpty(contentType)) {
					request.ContentType = contentType;
				}
				if (requestStream != null) {
					using (var writeStream = request.GetRequestStream()) {
						Util.CopyStream(requestStream, writeStream);
					}
				}
				return (HttpWebResponse)request.GetResponse();
			} catch (WebException ex) {
				HttpWebResponse res = ex.Response as HttpWebResponse;
				if (!throwOn404 && res != null && res.StatusCode == HttpStatusCode.NotFound) {
					return null;
				}

				throw;
			}
		}

		/// <summary>
		/// Posts JSON with the current UTC time in the sortable "s" format, the image hash, the
		/// user name and a single tag to the repository's "revisions" path. Two _UrlCombine calls
		/// keep exactly one slash between the segments.
		/// </summary>
		private static void _PostRevision(Credential cred, string repoNamespace, string repoName, string tag, string hash) {
			string hubUrl = cred.Server.IoWebServiceRoot.AbsoluteUri;
			string json = string.Format("{{\"created\":\"{0}\",\"imageId\":\"{1}\",\"user\":\"{2}\",\"tags\":[\"{3}\"]}}", DateTime.UtcNow.ToString("s", CultureInfo.InvariantCulture), hash, cred.Username, tag);
			string s = string.Format("_hub/repo/{0}/{1}", Uri.EscapeDataString(repoNamespace), Uri.EscapeDataString(repoName));
			Uri uri = new Uri(_UrlCombine(_UrlCombine(hubUrl, s), "revisions"));
			using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(json))) {
				using (var response = _DoRequest(uri, cred.Username, cred.Ticket, "POST", contentType: "application/json", requestStream: ms)) {
				}
			}
		}
	}
}
