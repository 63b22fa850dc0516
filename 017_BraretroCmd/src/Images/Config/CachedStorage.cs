/*
 * Base for caches that keep one file per key in CacheDir. Subclasses map keys to file names, load
 * a file into a value, and download a missing one into a temporary directory. Get returns the
 * cached value when a file exists. Otherwise it downloads, loads, and only after a successful load
 * moves the file into the cache, so a download that fails to load is never cached.
 */
using Braretro.Common.Utility;

namespace Braretro.Cmd.Images.Config {
  public abstract class CachedStorage<TKey, TValue> {
    protected abstract string Name { get; }
    protected abstract string CacheDir { get; }

    protected abstract string GetFileName(TKey key);
    protected abstract Return<TValue> Load(TKey key, string filePath);
    protected abstract Return<string> Download(TKey key, TempDir tempDir);

    public Return<TValue> Get(TKey key) {
      var cachedPath = GetFilePath(key);

      if (LongFile.FileExists(cachedPath)) {
        var loadResult = Load(key, cachedPath);
        // A cached file that no longer loads is deleted so the next Get downloads it afresh,
        // though this call still returns the failure.
        if (loadResult.IsFailure && LongFile.FileExists(cachedPath)) {
          // load from cache failed, delete the cached file
          LongFile.DeleteFile(cachedPath);
        }
        return loadResult;
      }

      using (var tempDir = new TempDir()) {
        var downloadResult = Download(key, tempDir);
        if (downloadResult.IsFailure) {
          return downloadResult.AsFailed();
        }

        var loadResult = Load(key, downloadResult.Value);
        if (loadResult.IsSuccess) {
          if (!LongFile.DirectoryExists(CacheDir)) {
            LongFile.CreateDirectory(CacheDir);
          }

          LongFile.Move(downloadResult.Value, cachedPath);
        }
        return loadResult;
      }
    }

    public bool Exists(TKey key) {
      var fileName = GetFileName(key);
      return Exists(fileName);
    }

    public Return Delete(TKey key) {
      var fileName = GetFileName(key);
      return Delete(fileName);
    }

    public Return DeleteAll() {
      if (LongFile.DirectoryExists(CacheDir)) {
        if (!LongFile.DeleteDirectory(CacheDir, recursive: true, throwOnFailure: false)) {
          return Return.Failed("Failed to remove cache directory: {0}", CacheDir);
        }
      }

      return Return.Success();
    }

    protected bool Exists(string fileName) {
      return LongFile.FileExists(System.IO.Path.Combine(CacheDir, fileName));
    }


    /// <summary>
    /// Deleting a file that does not exist counts as success; only a failed delete of an existing
    /// file fails.
    /// </summary>
    protected Return Delete(string fileName) {
      var filePath = System.IO.Path.Combine(CacheDir, fileName);

      if (LongFile.FileExists(filePath)) {
        if (!LongFile.DeleteFile(filePath)) {
          return Return.Failed("Failed to remove cached file: {0}", filePath);
        }
      }

      return Return.Success();
    }

    private string GetFilePath(TKey key) {
      var fileName = GetFileName(key);
      return System.IO.Path.Combine(CacheDir, fileName);
    }
  }
}
