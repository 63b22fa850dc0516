/*
 * Builds an image from chosen configuration layers and publishes it, either to a remote hub over
 * HTTP when a credential is supplied or into the local repository when it is not. BuildAndPublish
 * temporarily rewrites the shared configuration (project type, output location and file, layer
 * list and layer names) so the build writes into a temporary working directory, then restores the
 * saved values in a finally block. The build routine is handed _DoPublish as a callback, which
 * hashes the built file and either imports it locally or calls PushImageToHub. PushImageToHub
 * uploads the file, then posts a revision record, then an icon. RepoExists probes the hub for a
 * repository, and PublishResult carries the outcome back to callers.
 */
namespace TelvoVex.UI.Publish {
  using System;
  using System.Collections.Generic;
  using System.Drawing.Imaging;
  using System.IO;
  using System.Linq;
  using System.Net;
  using System.Text;
  using System.Windows;
  using System.Windows.Forms;
  
  using Braretro.Client.Controls;
  using Braretro.Cmd;
  using Braretro.Cmd.Images;
  using Braretro.Cmd.Ksync;
  using Braretro.Cmd.Repository;
  using PelvaZa.Config;
  using Braretro.Common.Logging;
  using Braretro.Common.Net;
  using Braretro.Common.Shared;
  using Braretro.Common.Utility;
  using TelvoVex.Common.Container;
  using TelvoVex.UI.Wizard.Common;
  using Util=Braretro.Common.Utility.Util;
  
  public class Publish : IDisposable {

    /// <summary>
    /// Temporary directory that becomes the build's output location during a publish; Dispose
    /// releases it together with this instance.
    /// </summary>
    private TempDirectory _workingDir;
    private WindowOrForm _owner;
    private IConfigApp _app;
    /// <summary>
    /// Stays null for local publishing; every server-specific branch below tests it to choose
    /// between hub and local repository.
    /// </summary>
    private Credential _cred;

    #region Construction & Destruction
   
    public static Publish CreatePublishToServer(WindowOrForm owner, IConfigApp app, Credential cred) {
      return new Publish(owner, app, cred);
    }

    /// <summary>
    /// No credential is stored here, so _DoPublish later imports the built file into the local
    /// repository instead of pushing it.
    /// </summary>
    public static Publish CreatePublishToLocal(WindowOrForm owner, IConfigApp app) {
      return new Publish((Window)owner, app);
    }

    private Publish(WindowOrForm owner, IConfigApp app, Credential cred) : this((Window)owner, app) {
      _cred = cred;
    }

    /// <summary>
    /// The working directory sits under local application data, at the publisher setting followed
    /// by "\PushBuild".
    /// </summary>
    private Publish(Window owner, IConfigApp app) {
      _owner = owner;
      _app = app;
      _workingDir = new TempDirectory(Path.Combine(System.Environment.GetFolderPath (System.Environment.SpecialFolder.LocalApplicationData),
        string.Format("{0}\\PushBuild", AppSettings.Publisher)));
    }

    public void Dispose() {
      _workingDir.Dispose();
    }

    #endregion

    #region Building
    /// <summary>
    /// Repository coordinates of an image that can be read from and written to custom metadata
    /// entries keyed by the three constants below.
    /// </summary>
    public class ImageMeta {
      public const string NamespaceMetaKey = "braretro-namespace";
      public const string NameMetaKey = "braretro-name";
      public const string VersionMetaKey = "braretro-version";
      public string repoNamespace;
      public string repoName;
      public string tag;

      /// <summary>
      /// ToDictionary throws if two items share a property name; keys that are absent leave the
      /// matching field null.
      /// </summary>
      public static ImageMeta ExtractFromMeta(CustomMetadataCollection meta) {
        var props = meta.ToDictionary(i => i.Property, i => i.Value);
        var result = new ImageMeta();
        props.TryGetValue(NamespaceMetaKey, out result.repoNamespace);
        props.TryGetValue(NameMetaKey, out result.repoName);
        props.TryGetValue(VersionMetaKey, out result.tag);
        return result;
      }

      /// <summary>
      /// Each key replaces any earlier item with the same property, so saving twice still leaves
      /// one entry per key.
      /// </summary>
      public void SaveInMeta(CustomMetadataCollection meta) {
        SavePropertyInMeta(meta, NamespaceMetaKey, repoNamespace);
        SavePropertyInMeta(meta, NameMetaKey, repoName);
        SavePropertyInMeta(meta, VersionMetaKey, tag);
      }

      /// <summary>
      /// A null or empty tag maps to Release.Unspecified instead of being parsed as a release.
      /// </summary>
      public Image ToImage() {
        Release r = Release.Unspecified;
        if (!string.IsNullOrEmpty(tag)) {
          r = new Release(tag);
        }
        return Image.Create(repoNamespace, repoName, r);
      }

      private void SavePropertyInMeta(CustomMetadataCollection meta, string key, string value) {
        CustomMetadataItem current = meta.FirstOrDefault(m => m.Property == key);
        if (current != null) {
          meta.Remove(current);
        }
        meta.Add(new CustomMetadataItem(key, value));
      }
    }

    /// Build the image and publish it to the server
    /// layersToInclude is given to contstrain the publish to certain layers only
    public PublishResult BuildAndPublish(List<LayerMeta> layersToInclude, bool mergeLayers) {
      // Only server publishing needs ksync; this returns before any configuration is touched, so
      // nothing has to be restored.
      if (_cred != null && string.IsNullOrEmpty(BraretroClient.FindLatestBin("ksync.exe"))) {
        // Show this message since we don't have ksync bundled with viewer
        return PublishResult.NoKysnc();
      }

      // Set by the build's error callback; stays null if the build fails without invoking it.
      PublishResult errorRes = null;
      bool success = false;
      // These saved values are written back in the finally block, whatever happens in the try
      // block.
      bool suspendChangedAtStart = _app.Config.SuspendChanged;
      _app.Config.SuspendChanged = true;
      ProjectTypeEnum projectTypeAtStart = _app.Config.ProjectType;
      string pathAtStart = _app.Config.OutputLocation;
      string outputFileAtStart = _app.Config.OutputFile;
      // store the active layer so it can be restored afterwards
      string activeLayerName = _app.Config.Layers.ActiveLayer.Name;

      // The array keeps the original order; the finally block re-adds the layers in this order
      // with their saved names.
      var layers = _app.Config.ExtractLayers().ToArray();

      // remember the original layer names
      var origNames = layers.Select(l => l.Name).ToArray();

      try {
        // Each build runs as a component and writes its output into the temporary working
        // directory.
        _app.Config.ProjectType = ProjectTypeEnum.Component;
        _app.Config.OutputLocation = _workingDir.TempPath;
        // Merged mode makes one build containing every included layer, published under the image
        // of the first entry in layersToInclude.
        if (mergeLayers) {
          // if we're merging the layers, the first image in the layers collection
          // is the one the user selected.

          Image image = layersToInclude.First().Image.Value;
          ImageMeta meta = new ImageMeta {
            repoNamespace = image.Namespace,
            repoName = image.Name,
            tag = image.Tag.ToString(),
          };
          _app.Config.Layers.Clear();
          foreach (Layer layer in layers) {
            if (layersToInclude.Any(l => l.LayerName == layer.Name)) {
              // The rename happens only when exactly one layer is included; with two or more, the
              // merged layers keep their names.
              if (layersToInclude.Count == 1) {
                // If we're pushing all layers, when we pull we want the
                // "active" layer to be "default".
                layer.Name = "Default";
              }
              _app.Config.Layers.Add(layer);
            }
          }
          _app.Config.OutputFile = Path.ChangeExtension("image", _app.Config.PreferredExtension);

          // _DoPublish runs as the build's publishing step with the current config; the error
          // lambda records the exception message for the result.
          success =
            BuildUI.BuildVirtualMachine(_app, _owner, false, false,
              Publishers.WebPublishingExceptionPrefix, null, null, 
              () => _DoPublish (_app.Config, meta), _GetPublishMessage(meta),
              (w, error, ex) => { errorRes = PublishResult.Error(ex.Message); }, false);
        }
        else {
          // Separate mode builds and publishes each included layer on its own, in configuration
          // order; layers not named in layersToInclude are skipped.
          foreach (var layer in layers) {
            ImageMeta meta = null;
            // Matches by layer name; null means this layer was not chosen for publishing.
            Return<Image> ret = layersToInclude.Where(l => l.LayerName == layer.Name).Select(m => m.Image).FirstOrDefault();
            if (ret != null) {
              meta = new ImageMeta {
                repoNamespace = ret.Value.Namespace,
                repoName = ret.Value.Name,
                tag = ret.Value.Tag.ToString(),
              };
              // The file name comes from the sanitized layer name before the rename, so each
              // layer's build gets its own output file.
              _app.Config.OutputFile = Path.ChangeExtension(Configuration.SanitizeLayerNameForPath(layer.Name), _app.Config.PreferredExtension);
              // If we're pushing a single layer, when we pull we want the "active" layer to "default"
              layer.Name = "Default";
              _app.Config.Layers.Clear();
              _app.Config.Layers.Add(layer);
              success =
                BuildUI.BuildVirtualMachine(_app, _owner, true, false,
                  Publishers.WebPublishingExceptionPrefix, null, null, () => _DoPublish (_app.Config, meta), _GetPublishMessage(meta),
                  (w, error, ex) => { errorRes = PublishResult.Error(ex.Message); }, false);

              // Stops at the first failed build; if no layer matched at all, success stays false
              // and the result is the "Unknown" error.
              if (!success) {
                break;
              }
            }
          }
        }
      }
      finally {
        _app.Config.Layers.Clear();
        for (int i = 0; i < layers.Length; i++) {
          Layer layer = layers[i];
          layer.Name = origNames[i];
          _app.Config.Layers.Add(layer);
        }
        // The active layer is found by name, so it is set only after the layers are back under
        // their original names.
        _app.Config.Layers.SetActiveLayer(activeLayerName);
        _app.Config.ProjectType = projectTypeAtStart;
        _app.Config.OutputLocation = pathAtStart;
        _app.Config.OutputFile = outputFileAtStart;
        _app.Config.SuspendChanged = suspendChangedAtStart;
        // Trigger an event to update the UI
        _app.RefreshGuiState();
      }

      if (success) {
        return PublishResult.Success();
      }
      else {
        if (errorRes != null) {
          return errorRes;
        } else {
          // If no error result is passed back, use 'Unkown'
          // as the error message
          return PublishResult.Error("Unknown");
        }
      }
    }

    private string _GetPublishMessage(ImageMeta meta) {
      if (_cred != null) {
        string instanceName = (_cred.Server.PortalRoot ?? _cred.Server.Domain).Host;
        if (instanceName.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) {
          instanceName = instanceName.Substring(4);
        }
        return string.Format("Publishing {0} to {1}", meta.ToImage().NamespaceAndName, instanceName);
      } else {
        return string.Format("Publishing {0} to local repository", meta.ToImage().NamespaceAndName);
      }
    }

    #endregion

    #region Publising

    /// <summary>
    /// The hash of the built file identifies the image: it names the remote file and revision, and
    /// becomes the Hash for a local import.
    /// </summary>
    private void _DoPublish(Configuration config, ImageMeta meta) {
      string hash = Braretro.Cmd.Util.GetHash(config.CalculatedOutputFilePath);

      if (_cred != null) {
        PushImageToHub(config, meta, _cred, hash, config.CalculatedOutputFilePath);
      }
      else {
        ContainerUtil.LocalRepos.ImportSvm(config.CalculatedOutputFilePath, new Hash(hash), meta.ToImage(), null);
      }
    }

    /// <summary>
    /// Sends the icon bytes by PUT to the hub's repository icon endpoint with the ticket header.
    /// Any failure is only logged, with the response body when there is one, so the publish still
    /// counts as successful.
    /// </summary>
    private static void _UploadRepoIcon(byte[] icon, Credential creds, string ns, string repo) {
      if (icon == null) {
        return;
      }
      try {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(string.Format("{0}/_hub/repo/{1}/{2}/icon",
                                                               creds.Server.IoWebServiceRoot.AbsoluteUri.TrimEnd(new[]{'/'}),
                                                               Uri.EscapeUriString(ns),
                                                               Uri.EscapeUriString(repo)));
        req.Method = "PUT";
        req.Headers.Add("X-Braretro-Ticket", creds.Ticket);
        using (MemoryStream source = new MemoryStream(icon))
        using (Stream targetStream = req.GetRequestStream()) {
          Util.CopyStream(source, targetStream);
          // GetResponse completes the request; the response is disposed at once because its body
          // is not needed.
          using ((HttpWebResponse)req.GetResponse()) {
          }
        }
      }
      catch (Exception ex) {
        string s = ex.Message;

        var wex = ex as WebException;
        if (wex != null && wex.Response != null) {
          using (var sr = new StreamReader (wex.Response.GetResponseStream())) {
            s += ": " + sr.ReadToEnd();
          }
        }
        

        LogManager.Current.Trace(LogManager.TraceLevel.Configuration, "Exception while publishing icon. {0}\n{1}", s, ex.StackTrace);
        // NonFatal
      }
    }

    /// <summary>
    /// Uploads the image file first, then posts the revision, then the icon. If SyncUp fails, an
    /// error is logged and a WebException is thrown, so no revision or icon is sent. The log hints
    /// at storage when the user name matches the namespace ignoring case, otherwise at
    /// authorization.
    /// </summary>
    public static void PushImageToHub(Configuration config, ImageMeta meta, Credential cred, string hash, string imagePath) {
      Uri dest = _RemoteRepoImageUrl(cred.Server.IoWebServiceRoot.AbsoluteUri, meta.repoNamespace, meta.repoName, hash);

      using (SyncObject so = new SyncObject(false)) {
        so.Proxy = Proxy.GetProxy();
        if (!so.SyncUp(imagePath, dest, false, false, null, cred, null)) {
          if (cred == null || !string.Equals(cred.Username, meta.repoNamespace, StringComparison.InvariantCultureIgnoreCase)) {
            LogManager.Current.Trace(LogManager.TraceLevel.Error, "Error uploading image. There may be a network issue or your account is not authorized.");
          }
          else {
            LogManager.Current.Trace(LogManager.TraceLevel.Error, "Error uploading image. There may be a network issue or you may require more storage on your server account.");
          }
          throw new WebException("Error uploading image.");
        }
      }

      // The revision and the icon are posted only after SyncUp succeeds.
      _PostRevision(cred, meta.repoNamespace, meta.repoName, meta.tag, hash);

      // The configuration's icon is converted to PNG; a null result skips the icon upload.
      byte[] icon = config.ConvertResourceIcon(ImageFormat.Png);
      if (icon != null) {
        _UploadRepoIcon(icon, cred, meta.repoNamespace, meta.repoName);
      }
    }

    /// <summary>
    /// Yields root plus "users/{ns}/repos/{name}/images/{hash}.svm?t=f", with each part
    /// data-escaped, so a namespace "a b" becomes "a%20b".
    /// </summary>
    private static Uri _RemoteRepoImageUrl(string hubUrl, string repoNamespace, string repoName, string hash) {
      string p = String.Format("users/{0}/repos/{1}/images/{2}.svm?t=f",
                               Uri.EscapeDataString(repoNamespace),
                               Uri.EscapeDataString(repoName),
                               Uri.EscapeDataString(hash));

      return new Uri(_UrlCombine(hubUrl, p));
    }

    /// Appends the two urls and does not double slashes
    private static string _UrlCombine(string a, string b) {
      a = a.Trim().TrimEnd(new char[] { '/' });
      b = b.Trim().TrimStart(new char[] { '/' });
      if (string.IsNullOrEmpty(a)) {
        return b;
      }
      if (string.IsNullOrEmpty(b)) {
        return a;
      }
      return a + "/" + b;
    }

    public static bool RepoExists(Image image, Credential creds) {
      return RepoExists(image.Namespace, image.Name, image.Tag.ToString(), creds);
    }

    /// <summary>
    /// A release is appended to the name with a dash, so name "app" with release "1.0" probes
    /// "_hub/repo/{ns}/app-1.0". Any successful response means true; 404, 401 and 403 mean false;
    /// other web errors are rethrown.
    /// </summary>
    public static bool RepoExists(string repoNamespace, string repoName, string repoRelease, Credential creds) {
      try {
        string encRN = Uri.EscapeDataString(repoName);
        if (!string.IsNullOrEmpty(repoRelease)) {
          encRN = encRN + "-" + Uri.EscapeDataString(repoRelease);
        }
        string uri = string.Format("_hub/repo/{0}/{1}",
                                   Uri.EscapeDataString(repoNamespace),
                                   encRN);
        using (_DoRequest(new Uri(_UrlCombine(creds.Server.IoWebServiceRoot.AbsoluteUri, uri)),
                          creds == null ? string.Empty : creds.Username,
                          creds == null ? string.Empty : creds.Ticket))
        {
          return true;
        }
      }
      catch (WebException ex) {
        if (ex.Response != null) {
          HttpWebResponse resp = ex.Response as HttpWebResponse;
          if (resp.StatusCode == HttpStatusCode.NotFound ||
              resp.StatusCode == HttpStatusCode.Unauthorized ||
              resp.StatusCode == HttpStatusCode.Forbidden) {
              return false;
          }
        }
        throw ex;
      }
    }

    /// <summary>
    /// Adds user, ticket and version headers, and copies requestStream into the body when given.
    /// The caller must dispose the returned response. With throwOn404 false, a 404 yields null;
    /// every other web error is rethrown.
    /// </summary>
    private static HttpWebResponse _DoRequest (Uri uri, string user, string ticket, string method = WebRequestMethods.Http.Get,
                                               bool throwOn404 = true, string contentType = null, Stream requestStream = null)
    {
      try {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);
        req.Method = method;
        req.Headers.Add("X-Braretro-User", user);
        req.Headers.Add("X-Braretro-Ticket", ticket);
        req.Headers.Add("X-Braretro-Version", "1");

        if (!string.IsNullOrEmpty(contentType)) {
          req.ContentType = contentType;
        }

        if (requestStream != null) {
          using (Stream clientStream = req.GetRequestStream ()) {
            Util.CopyStream (requestStream, clientStream);
          }
        }

        return (HttpWebResponse)req.GetResponse ();
      }
      catch (WebException ex) {
        HttpWebResponse resp = ex.Response as HttpWebResponse;
        if (!throwOn404 && (resp != null && resp.StatusCode == HttpStatusCode.NotFound)) {
          return null;
        }
        else {
          throw;
        }
      }
    }

    /// <summary>
    /// Builds the JSON body by string formatting: the creation time in UTC sortable "s" format, the
    /// hash as imageId, the user name and a single tag. It is posted to the repository's
    /// "revisions" path.
    /// </summary>
    private static void _PostRevision(Credential cred, string repoNamespace, string repoName, string tag, string hash) {
      string root = cred.Server.IoWebServiceRoot.AbsoluteUri;
      string s = string.Format("{{\"created\":\"{0}\",\"imageId\":\"{1}\",\"user\":\"{2}\",\"tags\":[\"{3}\"]}}",
                               DateTime.UtcNow.ToString("s", System.Globalization.CultureInfo.InvariantCulture),
                               hash,
                               cred.Username,
                               tag);
      string p = string.Format("_hub/repo/{0}/{1}", Uri.EscapeDataString(repoNamespace), Uri.EscapeDataString(repoName));
      Uri uri = new Uri(_UrlCombine(_UrlCombine(root, p), "revisions"));
      using (MemoryStream ms = new MemoryStream (Encoding.UTF8.GetBytes (s)))
      using (_DoRequest(uri, cred.Username, cred.Ticket, WebRequestMethods.Http.Post, true, "application/json", ms)) {
      }
    }
    #endregion
  }

  /// <summary>
  /// The outcome of a publish; IsSuccess is true only for Ok.
  /// </summary>
  public class PublishResult {
    public enum ResultTypes {
      Ok,
      KsyncMissing,
      NetworkError
    }

    public ResultTypes Result { get; private set; }

    public string ErrorMsg { get; private set; }

    private PublishResult (ResultTypes result, string errorMsg)
    {
      Result = result;
      ErrorMsg = errorMsg;
    }

    public bool IsSuccess {
      get { return Result == ResultTypes.Ok; }
    }

    public static PublishResult Success() {
      return new PublishResult (ResultTypes.Ok, "");
    }

    public static PublishResult NoKysnc () {
      return new PublishResult (ResultTypes.KsyncMissing, "KSync is missing");
    }

    /// <summary>
    /// Every failure passed through here, build errors and the "Unknown" case included, is reported
    /// as NetworkError.
    /// </summary>
    public static PublishResult Error (string error) {
       return new PublishResult (ResultTypes.NetworkError, error);
    }
  }
}
