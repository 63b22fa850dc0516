/*
 * Keeps launch configurations as JSON files in a content-addressed cache under the repo root's
 * configs directory, each named by its "type:hex" hash with ':' turned into '-'. DownloadConfig
 * takes the hash from the URI's query. It uses a cached file whose bytes match that hash, or else
 * fetches the URI and checks the response's SHA-256 before deserializing. PutConfig stores a
 * config under the hash of its serialized bytes, and GetConfig reads back from the cache only.
 * GarbageCollectCache deletes files that have been idle for a week and that no shortcut names.
 */
using Braretro.Cmd.Commands;
using Braretro.Cmd.Output;
using Braretro.Cmd.Properties;
using Braretro.Cmd.Ticket;
using Braretro.Common.Logging;
using Braretro.Common.Net;
using Braretro.Common.Shared;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Braretro.Common.Utility;
using Newtonsoft.Json;

namespace Braretro.Cmd.Hub {
  public static class AppConfigs {
    /// <summary>
    /// Fails before any I/O unless the query carries a usable hash: "?hash=sha256%3Aab12" unescapes
    /// to "sha256:ab12" and maps to the file "sha256-ab12". A cached file that fails the hash check
    /// counts as missing and is downloaded again. With cacheConfig false, the cache is neither read
    /// nor written. A mismatch on downloaded bytes surfaces as a thrown CryptographicException, not
    /// as a failed Return.
    /// </summary>
    public static Return<T> DownloadConfig<T>(Uri uri, Credential creds, LineOutput lineOutput, bool cacheConfig = true) {
      string expectedHash;
      {
        var query = _ParseQuery(uri);
        if (query.ContainsKey("hash") && _IsConfigFileName(query["hash"])) {
          expectedHash = query["hash"];
        } else {
          return Return.Failed(Resources.Config_InvalidURI);
        }
      }

      Stream configStream = null;
      if (cacheConfig) {
        configStream = _TryGetConfigFromFile(expectedHash);
      }
      if (configStream == null) {
        var downloadResult = _TryGetConfigFromWeb(lineOutput, uri, expectedHash, creds, cacheConfig);
        if (downloadResult.IsFailure) {
          return downloadResult.AsFailed();
        }

        configStream = downloadResult.Value;
      }

      using (configStream) {
        T config;
        
        using (StreamReader sr = new StreamReader(configStream)) {
          config = JsonConvert.DeserializeObject<T>(sr.ReadToEnd());
        }

        return Return.Success(config);
      }
    }

    /// <summary>
    /// Reads only the local cache, never the network. A missing file, an unusable hash and content
    /// that fails the hash check all give the same failure.
    /// </summary>
    public static Return<T> GetConfig<T>(string hash) {
      var fileStream = _TryGetConfigFromFile(hash);
      if (fileStream != null) {
        using (fileStream) {
          T config;
          
          using (StreamReader sr = new StreamReader(fileStream)) {
            config = JsonConvert.DeserializeObject<T>(sr.ReadToEnd());
          }

          return Return.Success(config);
        }
      }
      return Return.Failed("Could not find config with hash: {0}", hash);
    }

    /// <summary>
    /// Serializes with DataContractJsonSerializer rather than JsonConvert, hashes those exact bytes
    /// and writes them under that hash, so the returned key names the file GetConfig reads. Hashing
    /// reads to the end, hence both rewinds. Writing an identical config twice yields the same key
    /// and the same file.
    /// </summary>
    public static string PutConfig<T>(T config) {
      using (var ms = new MemoryStream()) {
        
        var binaryFormatter = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(T));
        binaryFormatter.WriteObject(ms, config);

        ms.Seek(0, SeekOrigin.Begin);
        string hash = "sha256:" + Util.GetHash(ms);
        ms.Seek(0, SeekOrigin.Begin);

        var path = _GetConfigPath(hash);
        var dir = _GetConfigDir();

        LogManager.Current.Trace(LogManager.TraceLevel.Info, "Writing config: {0}", path);

        LongFile.CreateDirectory(dir, recursive:true);

        // SetLength(0) truncates an existing file, so no bytes from a longer earlier write remain.
        using (var fs = File.Open(path, FileMode.OpenOrCreate, FileAccess.ReadWrite)) {
          fs.SetLength(0);
          ms.CopyTo(fs);
        }

        return hash;
      }
    }

    public static void GarbageCollectCache() {
      LogManager.Current.Trace(LogManager.TraceLevel.Debug, "Garbage collecting config cache");

      try {
        var inUse = ConfigHashesInShortcuts();

        // Files modified within the last seven days are kept. _TryGetConfigFromFile bumps a file's
        // write time on each read, so the window counts from last use.
        var dt = DateTime.UtcNow.AddDays(-7);
        foreach (var file in LongFile.GetFilesEx(_GetConfigDir(), "*", SearchOption.TopDirectoryOnly)) {
          // don't delete anything recently used
          if (file.Modified >= dt) { continue; }

          // don't delete anything in use
          var hash = Path.GetFileNameWithoutExtension(file.Path).Replace('-', ':');
          // The hash is rebuilt from the file name by turning '-' back into ':', so "sha256-ab12"
          // becomes "sha256:ab12" and can be matched against the shortcut hashes.
          if (inUse.Contains(hash)) {
            LogManager.Current.Trace(LogManager.TraceLevel.Debug, "Config {0} installed, skipping", hash);
            continue;
          }

          LongFile.DeleteFile(file.Path);
        }
      } catch (Exception ex) {
        LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Exception while garbage collecting config cache: {0}", ex);
      }
    }

    /// <summary>
    /// Collects the config hashes named by every *.txt file under the shortcuts directory,
    /// including subdirectories. A missing directory gives an empty set, and a file that throws is
    /// logged and skipped so the others are still read.
    /// </summary>
    public static HashSet<string> ConfigHashesInShortcuts() {
      var ret = new HashSet<string>();

      var shortcuts = Paths.Current.ShortcutsDir();
      var shortcutFiles = new string[0];
      if (Directory.Exists(shortcuts)) {
        shortcutFiles = Directory.GetFiles(shortcuts, "*.txt", SearchOption.AllDirectories);
      }

      foreach (var shortcut in shortcutFiles) {
        try {
          var hash = Cmd.Install.Shortcuts.GetShortcutConfigHash(shortcut);
          if (!string.IsNullOrEmpty(hash) && !ret.Contains(hash)) {
            ret.Add(hash);
          }
        } catch (Exception ex) {
          LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception fetching config hashes from shortcuts: {0}", ex.Message);
        }
      }

      return ret;
    }

    /// <summary>
    /// With cacheConfig, the response goes straight into the cache file, truncating old content;
    /// otherwise it stays in memory. The stream is rewound around the hash check so the caller
    /// reads from the start.
    /// </summary>
    private static Return<Stream> _TryGetConfigFromWeb(LineOutput lineOutput, Uri configUrl, string hash, Credential creds, bool cacheConfig) {
      var request = (HttpWebRequest)HttpWebRequest.Create(configUrl);
      request.ContentType = "application/json";

      if (creds != null) {
        request.Headers.Add("X-Braretro-User", creds.Username);
        request.Headers.Add("X-Braretro-Ticket", creds.Ticket);
      }

      var path = _GetConfigPath(hash);
      Stream ret = null;

      try {
        using (var response = ProxyHelper.GetWebResponse(request)) {

          if (cacheConfig) {
            LongFile.CreateDirectory(LongFile.GetDirectoryName(path));
            ret = File.Open(path, FileMode.OpenOrCreate, FileAccess.ReadWrite);
            ret.SetLength(0);

            response.GetResponseStream().CopyTo(ret);
            ret.Seek(0, SeekOrigin.Begin);
          } else {
            ret = new MemoryStream();
            response.GetResponseStream().CopyTo(ret);
            ret.Seek(0, SeekOrigin.Begin);
          }

          // A mismatch throws into the catch below, which disposes the stream and rethrows because
          // the exception is not a WebException. The bad bytes stay in the cache file, but the
          // next cached read fails the same check and falls back to downloading.
          if (!_ValidateHash(hash, ret)) {
            throw new CryptographicException("Launch configuration file failed validation");
          }

          ret.Seek(0, SeekOrigin.Begin);
          return Return.Success(ret);
        }
      } catch (Exception ex) {
        if (ret != null) { ret.Dispose(); }

        var wex = ex as WebException;
        if (wex == null) {
          throw;
        }

        // Only WebExceptions with a response are classified here. A 401 or 403 emits a "login"
        // event and fails with TicketForbiddenException, and a 404 fails as not found. Timeouts,
        // missing responses and other statuses become a network failure.
        var response = wex.Response as HttpWebResponse;
        if (response != null) {
          var username = creds == null ? "(none)" : creds.Username;
          if (response.StatusCode == HttpStatusCode.Forbidden) {
            LogManager.Current.Trace(LogManager.TraceLevel.Info, "HTTP 403 forbidden. User {0}, url {1} {2}", username, configUrl, wex);
            lineOutput.OutputLine(new RpcOutput { Event = "login" });
            return Return.Failed(new TicketForbiddenException(wex));
          }

          if (response.StatusCode == HttpStatusCode.Unauthorized) {
            LogManager.Current.Trace(LogManager.TraceLevel.Info, "HTTP 401 unauthorized. User {0}, url {1} {2}", username, configUrl, wex);
            lineOutput.OutputLine(new RpcOutput { Event = "login" });
            return Return.Failed(new TicketForbiddenException(wex));
          }

          if (response.StatusCode == HttpStatusCode.NotFound) {
            LogManager.Current.Trace(LogManager.TraceLevel.Error, "{0} was not found", configUrl);
            return Return.Failed(Resources.Run_Config_NotFound);
          }
        }

        // some other error, do fallback
        LogManager.Current.Trace(LogManager.TraceLevel.Error, "Failed to download config {0} {1}", configUrl, wex);
        return Return.Failed(Resources.Run_Config_NetworkFailure);
      }
    }

    /// <summary>
    /// Returns null for an unusable hash, a missing file or a hash mismatch, so callers fall back
    /// to downloading. Otherwise it hands over an open stream at position 0. Touching the write
    /// time marks the file as used for GarbageCollectCache, and a failed touch does not stop the
    /// read.
    /// </summary>
    private static Stream _TryGetConfigFromFile(string hash) {
      if (!_IsConfigFileName(hash)) {
        return null;
      }

      var path = _GetConfigPath(hash);
      if (!LongFile.FileExists(path)) {
        return null;
      }

      try {
        LongFile.SetLastWriteTime(path, DateTime.Now);
      } catch (Exception ex) {
        LogManager.Current.Trace(LogManager.TraceLevel.Debug, "Unable to SetLastWriteTime for config '{0}', user may not have write permissions: {1}", path, ex.Message);
      }

      var ret = File.OpenRead(path);
      if (!_ValidateHash(hash, ret)) {
        ret.Dispose();
        return null;
      }

      ret.Seek(0, SeekOrigin.Begin);
      return ret;
    }

    private static string _GetConfigPath(string hash) {
      return Path.Combine(_GetConfigDir(), hash.Replace(":", "-"));
    }

    private static string _GetConfigDir() {
      return Path.Combine(Paths.Current.RepoRootDir, "configs");
    }

    /// <summary>
    /// Accepts a hash only if, after ':' becomes '-', it is a single file name: not empty, not "."
    /// or "..", and free of every character in Path.GetInvalidFileNameChars, such as '/'. This
    /// keeps the combined path directly inside the configs directory.
    /// </summary>
    private static bool _IsConfigFileName(string hash) {
      if (string.IsNullOrEmpty(hash)) {
        return false;
      }

      var fileName = hash.Replace(":", "-");
      return fileName != "." && fileName != ".." &&
             fileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
    }


    /// <summary>
    /// Expects "type:hex" split at the first colon, and only sha256 is accepted. For example,
    /// "sha256:0a1b" decodes to the bytes 0x0A 0x1B, which never equal a 32-byte digest, so the
    /// result is false. A non-hex pair makes byte.Parse throw. The digest is taken from the
    /// stream's current position.
    /// </summary>
    private static bool _ValidateHash(string expectedHash, Stream stream) {
      var regexMatch = Regex.Match(expectedHash, @"^([^:]+):(.+)$");
      if (!regexMatch.Success) {
        LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Unexpected hash format: {0}", expectedHash);
        return false;
      }

      var hashType = regexMatch.Groups[1].Value;
      var hashString = regexMatch.Groups[2].Value;

      if (hashString.Length % 2 != 0) {
        LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Invalid hash: {0}", expectedHash);
        return false;
      }

      var hashLen = hashString.Length / 2;
      var hash = new byte[hashLen];
      for (int i = 0; i < hashLen; i++) {
        hash[i] = byte.Parse(hashString.Substring(i * 2, 2),
          NumberStyles.HexNumber,
          CultureInfo.InvariantCulture);
      }

      byte[] computedHash;
      bool ret;

      if (hashType == "sha256") {
        using (var sha = SHA256.Create()) {
          computedHash = sha.ComputeHash(stream);
          ret = Enumerable.SequenceEqual(hash, computedHash);
        }
      } else {
        LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Unexpected hash type: {0}", hashType);
        return false;
      }

      return ret;
    }

    /// <summary>
    /// Splits on '&amp;' and then at each pair's first '='. A pair without '=' gets an empty value,
    /// a repeated key keeps its last value, and only values are unescaped. For example,
    /// "?hash=sha256%3Aab&amp;x" gives hash = "sha256:ab" and x = "".
    /// </summary>
    private static Dictionary<string, string> _ParseQuery(Uri uri) {
      var ret = new Dictionary<string, string>();
      var query = uri.Query.TrimStart('?');
      var pairs = query.Split('&');
      foreach (var p in pairs) {
        int i = p.IndexOf('=');
        string key, val;
        if (i < 0) {
          key = p;
          val = "";
        } else {
          key = p.Substring(0, i);
          val = p.Substring(i + 1);
        }

        ret[key] = Uri.UnescapeDataString(val);
      }

      return ret;
    }
  }
}
