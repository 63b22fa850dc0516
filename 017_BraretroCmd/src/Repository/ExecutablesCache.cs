/*
 * Keeps a content-addressed cache of precacheable files from downloaded images, plus a JSON record
 * of which image hashes are already processed. Precache loads each image's configuration and
 * copies each precacheable file to "<hash><ext>" in the chosen cache directory, linking .exe files
 * again under their own names. It can install fonts, and marks the image so later runs skip it
 * unless forced. GarbageCollect rebuilds the set of paths that kept images reference, deletes
 * other cache files and empty subfolders, uninstalls other fonts and rewrites the record.
 * DeleteCache clears the record, the fonts and the cache directory.
 */
namespace Braretro.Cmd.Repository;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Braretro.Cmd.Images;
using Braretro.Cmd.Images.Base;
using Braretro.Cmd.Install;
using Braretro.Cmd.Output;
using Braretro.Cmd.Properties;
using Braretro.Common.Logging;
using Braretro.Common.Utility;
using PelvaZa.Config;

/// <summary>
/// Shape of exe-cache.json: one "images" array of hash strings.
/// </summary>
[DataContract]
public class ExecutablesCacheInfoJson
{
    [DataMember(Name = "images")]
    public HashSet<string> Images;
    /// <summary>
    /// The default constructor gives an empty set, so a file without an "images" member still loads
    /// with a usable set.
    /// </summary>
    public ExecutablesCacheInfoJson()
    {
        Images = new HashSet<string>();
    }
}

/// <summary>
/// Some pre-parsed information on what's in the cache, to speed up splits and updates.
/// </summary>
public class ExecutablesCacheInfo
{
    private const string cacheInfoFileName = "exe-cache.json";

    private readonly string _path;
    /// <summary>
    /// Null when no all-users root was given or when it names the same file as _path, ignoring
    /// case. One file is then never held as two separate sets; for example, both roots "C:\Repo"
    /// leave only _info in use.
    /// </summary>
    private readonly string? _pathAllUsers;
    private readonly ExecutablesCacheInfoJson _info;
    private readonly ExecutablesCacheInfoJson? _infoAllUsers;
    /// <summary>
    /// Dirty flags let Save write only the sets changed since load. They are not reset after
    /// writing, so a later Save rewrites the same files.
    /// </summary>
    private bool _infoChanged;
    private bool _infoAllUsersChanged;

    public ExecutablesCacheInfo(string rootDir, string? rootDirAllUsers = null)
    {
        _path = Path.Combine(rootDir, cacheInfoFileName);
        if (!string.IsNullOrEmpty(rootDirAllUsers))
        {
            _pathAllUsers = Path.Combine(rootDirAllUsers!, cacheInfoFileName);
            if (string.Equals(_path, _pathAllUsers, StringComparison.OrdinalIgnoreCase))
            {
                _pathAllUsers = null;
            }
        }
        // Only ArgumentException is caught here; loading goes on after it is logged.
        try
        {
            LongFile.CreateDirectory(rootDir, true);
            if (!string.IsNullOrEmpty(_pathAllUsers))
            {
                LongFile.CreateDirectory(rootDirAllUsers, true);
            }
        }
        catch (ArgumentException exc)
        {
            LogManager.Current.Trace(LogManager.TraceLevel.Warning, $"[ExecutablesCacheInfo] failed to create parent directory: {exc.Message}");
        }

        _info = _Load(_path);

        if (!string.IsNullOrEmpty(_pathAllUsers))
        {
            _infoAllUsers = _Load(_pathAllUsers);
        }
    }

    /// <summary>
    /// A missing, unreadable, malformed or null file gives an empty set.
    /// </summary>
    private ExecutablesCacheInfoJson? _Load(string path)
    {
        ExecutablesCacheInfoJson result = new ExecutablesCacheInfoJson();
        if (!LongFile.FileExists(path))
        {
            return result;
        }
        try
        {
            // JSON of "null" gives null, which is replaced by the empty set below.
            result = JsonConvert.DeserializeObject<ExecutablesCacheInfoJson>(LongFile.ReadAllText(path));
        }
        catch (IOException exc)
        {
            Braretro.Common.Logging.LogManager.Current.Trace(Braretro.Common.Logging.LogManager.TraceLevel.Error, "[ExecutablesCacheInfo] failed to open: {0}", exc);
        }
        catch (JsonException exc)
        {
            Braretro.Common.Logging.LogManager.Current.Trace(Braretro.Common.Logging.LogManager.TraceLevel.Error, "[ExecutablesCacheInfo] {0} corrupted: {1}", path, exc);
        }

        // Covers both a failed read, where result keeps its empty default, and a file holding JSON
        // null.
        return result ?? new ExecutablesCacheInfoJson();
    }

    /// <summary>
    /// Sets are compared by hash.ToString() text. With allUsers true and no all-users set, the
    /// per-user set answers instead.
    /// </summary>
    public bool ContainsImage(Hash hash, bool allUsers)
    {

        if (allUsers && _infoAllUsers != null)
        {
            return _infoAllUsers.Images.Contains(hash.ToString());
        }

        return _info.Images.Contains(hash.ToString()); //HashSet.Contains is O(1)
    }

    /// <summary>
    /// Routes exactly like ContainsImage, so a later ContainsImage with the same flag finds the
    /// hash.
    /// </summary>
    public void AddImage(Hash hash, bool allUsers)
    {
        if (allUsers && _infoAllUsers != null)
        {
            _infoAllUsersChanged = true;
            _infoAllUsers.Images.Add(hash.ToString());
        }
        else
        {
            _infoChanged = true;
            _info.Images.Add(hash.ToString());
        }
    }

    /// <summary>
    /// The per-user file is written first; if that throws, the outer handler logs it and the
    /// all-users write is skipped. An all-users failure is only logged as a warning.
    /// </summary>
    public void Save()
    {
        try
        {
            if (_infoChanged)
            {
                LongFile.WriteAllText(_path, JsonConvert.SerializeObject(_info));
            }
            if (_infoAllUsersChanged)
            {
                try
                {
                    if (!string.IsNullOrEmpty(_pathAllUsers) && _infoAllUsers != null)
                    {
                        LongFile.WriteAllText(_pathAllUsers!, JsonConvert.SerializeObject(_infoAllUsers));

                    }
                }
                catch (Exception e)
                {
                    Braretro.Common.Logging.LogManager.Current.Trace(Braretro.Common.Logging.LogManager.TraceLevel.Warning, "[ExecutablesCacheInfo] failed to save all-users: {0}", e);
                }
            }
        }
        catch (Exception ioe)
        {
            Braretro.Common.Logging.LogManager.Current.Trace(Braretro.Common.Logging.LogManager.TraceLevel.Error, "[ExecutablesCacheInfo] failed to save: {0}", ioe);
        }
    }

    /// <summary>
    /// Replaces only the per-user set and saves at once; any all-users set is left as loaded.
    /// </summary>
    public void SetImages(IEnumerable<Hash> images)
    {
        _infoChanged = true;
        _info.Images.Clear();
        foreach (var image in images)
        {
            _info.Images.Add(image.ToString());
        }
        Save();
    }

    /// <summary>
    /// Clearing the record means a later Precache will not skip any image as already cached.
    /// </summary>
    internal void RemoveAll()
    {
        _infoChanged = true;
        _info.Images.Clear();
        Save();
    }
}

/// <summary>
/// A cache of executables downloaded or before they're chosen to be used for link-cloning.
/// </summary>
public class ExecutablesCache
{
    /// <summary>
    /// Computes the expected executables' cache file paths in the given cache directory.
    /// </summary>
    /// <param name="exeCacheDir">Cache directory root.</param>
    /// <param name="file">Virtual file node for the file to be cached.</param>
    /// <param name="cacheFilePath">The computed cache file path for the virtual file.</param>
    private static void _CreateCachePaths(string exeCacheDir, VirtualFileNode file, out string cacheFilePath, out string? cacheExeFilePath)
    {
        // The hash text names the cache entry, so files with equal content share one cache file
        // across images.
        string hashString = Util.BlobToString(file.FileHash!);
        string extension = Path.GetExtension(file.Name);
        // Example: "app.exe" with hash text H gives "<dir>\H.exe" and "<dir>\H\app.exe"; "lib.dll"
        // gives only "<dir>\H.dll".
        cacheFilePath = Path.Combine(exeCacheDir, hashString + extension);
        // Only .exe files, in any letter case, get the second path, which keeps the original file
        // name inside a hash-named folder.
        if (extension.CaseInsensitiveEquals(".exe"))
        {
            cacheExeFilePath = Path.Combine(exeCacheDir, hashString, file.Name);
        }
        else
        {
            cacheExeFilePath = null;
        }
    }

    /// <summary>
    /// Returns true when all-users mode is off and the image's grandparent directory equals the
    /// shared image repo path. Example: "&lt;shared&gt;\X\Y" trimmed twice gives "&lt;shared&gt;".
    /// The flag then selects the all-users record set in Precache.
    /// </summary>
    public static bool GetCacheDirForSvm(string svmPath, out string cacheDir)
    {
        // Determine cache directory from Svm repo path: is the Svm contained in the all-users shared image repo?
        cacheDir = Paths.Current.ExecutablesCacheDir;
        if (!AllUsers.Enabled && string.Equals(LongFile.GetDirectoryName(LongFile.GetDirectoryName(svmPath)), Paths.AllUsersSharedImageRepoPath, StringComparison.OrdinalIgnoreCase))
        {
            // If not in all users, replace cacheDir (from the repo management directory) with the market "assemblies" directory
            cacheDir = Path.Combine(Paths.AllUsersSharedImageRepoPath, "assemblies");
            LogManager.Current.Trace(LogManager.TraceLevel.Info, "Overriding executable cache path '{0}' to '{1}'", Paths.Current.ExecutablesCacheDir, cacheDir);
            return true;
        }
        return false;
    }

    public static void Precache(DownloadedImage image, LineOutput output)
    {
        // Single-image form: not forced, fonts included.
        Precache(new DownloadedImage[] { image }, false, true, output);
    }

    public static void Precache(IEnumerable<DownloadedImage> images, bool force = false, bool includeFonts = true, LineOutput output = null)
    {
        // One record object per call, saved once after all images.
        ExecutablesCacheInfo info = new ExecutablesCacheInfo(Paths.Current.RepoDir, Paths.AllUsersSharedImageRepoPath);
        foreach (DownloadedImage image in images)
        {
            bool willUseAllUsersCache = GetCacheDirForSvm(image.Path, out string cacheDir);
            // The skip check uses the same set selection as AddImage below, so a forced run
            // re-copies even recorded images.
            if (!force && info.ContainsImage(image.Hash, willUseAllUsersCache))
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Info, "Skipped precaching for {0}", image.Hash);
                continue;
            }
            Result result = _Precache(image, cacheDir, output, includeFonts);
            if (result.IsFailure)
            {
                // A failed image is not recorded, so the next run tries it again.
                output?.OutputLine(result.ErrorMessage);
                continue;
            }
            info.AddImage(image.Hash, willUseAllUsersCache);
        }
        // Images that did succeed are saved even when others failed.
        info.Save();
    }

    /// <summary>
    /// Pre-caches the XVB's executables under Paths.ExecutablesCacheDir ($Paths.RepoDir/assemblies/)
    /// </summary>
    /// <param name="image">image to be cached</param>
    /// <param name="exeCacheDir">Executable cache directory.</param>
    /// <param name="output">line output for messages.</param>
    /// <param name="includeFonts">If set to <c>true</c> will also install fonts found.</param>
    private static Result _Precache(DownloadedImage image, string exeCacheDir, LineOutput output, bool includeFonts)
    {
        // Base, clean and xvm images return success without copying, so the caller still records
        // them as cached.
        if (image.Source != null)
        {
            if (BaseImage.IsCleanOrBase(image.Source) || Images.Xvm.XvmImage.IsXvm(image.Source))
            {
                return Result.Success(); // Skip precaching of base/clean/xvm images
            }
        }

        DateTime startTime = DateTime.UtcNow;
        if (output != null)
        {
            output.OutputLine(Resources.Cache_Command_CachedFormat1, image.NameAndNamespace);
        }

        string svmPath = image.Path;
        if (!LongFile.DirectoryExists(exeCacheDir))
        {
            LongFile.CreateDirectory(exeCacheDir);
        }

        int linked = 0;
        List<InstalledFont> fonts = new List<InstalledFont>();
        using (Configuration config = ConfigurationLoader.GetFull(svmPath))
        {
            foreach (Layer layer in config.Layers)
            {
                foreach (VirtualFileNode file in layer.Filesystem.Files())
                {
                    try
                    {
                        // Precacheable is nullable, and null counts as not precacheable.
                        if (file.Precacheable != true)
                        {
                            continue;
                        }

                        _CreateCachePaths(exeCacheDir, file, out string cacheFilePath, out string cacheExeFilePath);

                        // An existing hash file is reused. The copy takes the hash name only
                        // when complete, and the move makes a concurrent writer fail rather than
                        // overwrite.
                        if (!LongFile.FileExists(cacheFilePath))
                        {
                            string tempFilePath = cacheFilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                            using (new TempFile(tempFilePath))
                            {
                                // CreateNew fails if the temp path already exists. The destination
                                // stream is closed when this block ends, before the Move.
                                using (var dest = LongFile.Open(tempFilePath, FileMode.CreateNew))
                                {
                                    using (var src = file.CreateStream())
                                    {
                                        Util.CopyStream(src, dest);
                                    }
                                }
                                LongFile.Move(tempFilePath, cacheFilePath);
                            }
                            // linked counts both new hash files and new exe links or copies, so
                            // one .exe can add 2.
                            linked++;
                        }

                        if (!string.IsNullOrEmpty(cacheExeFilePath) && !LongFile.FileExists(cacheExeFilePath))
                        {
                            LongFile.CreateDirectory(LongFile.GetDirectoryName(cacheExeFilePath), true);
                            // A hard link makes the exe path share storage with the hash file.
                            // When the link cannot be created, it copies without overwriting.
                            if (!LongFile.CreateHardLink(cacheExeFilePath, cacheFilePath))
                            {
                                LongFile.CopyFile(cacheFilePath, cacheExeFilePath, false);
                            }
                            linked++;
                        }
                    }
                    catch (Exception ioe)
                    {
                        LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception while copying file to cache: {0}\n{1}", file.GetFullPath(), ioe);
                        // The first exception ends the whole image with a failure. Files already
                        // cached from earlier entries stay, and the image is not recorded.
                        return Result.Failed(String.Format(Resources.Cache_Command_FailedFormat1, ioe.Message));
                    }
                }
                // Fonts are installed per layer, after that layer's files, and collected into
                // fonts for the final count.
                if (includeFonts)
                {
                    Fonts.InstallFonts(config, AllUsers.Enabled, false, fonts);
                }
            }
        }
        TimeSpan duration = DateTime.UtcNow - startTime;
        LogManager.Current.Trace(LogManager.TraceLevel.Info, "Precached {0} files and {1} fonts in {2}", linked, fonts.Count, duration.ToString("g"));
        return Result.Success();
    }

    /// <summary>
    /// Only the per-user record is cleared, since no all-users root is passed. Any exception yields
    /// false.
    /// </summary>
    public static bool DeleteCache()
    {
        try
        {
            var info = new ExecutablesCacheInfo(Paths.Current.RepoDir);
            info.RemoveAll();
            Fonts.UninstallFonts();
            return LongFile.DeleteDirectory(Paths.Current.ExecutablesCacheDir, true);
        }
        catch (Exception exc)
        {
            LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception deleting executables cache: {0}", exc);
            return false;
        }
    }

    /// <summary>
    /// Garbage collect un-needed executables
    /// </summary>
    /// <param name="imagesToKeep">Set of Image UUIDs to keep</param>
    /// <param name="isTrial">Do not actually delete the fonts</param>
    /// <returns>Results of the garbage collection</returns>
    public static CacheResults GarbageCollect(HashSet<Hash> imagesToKeep, bool isTrial)
    {
        // Returned even after an exception, possibly holding only part of the pass.
        CacheResults results = new CacheResults();

        try
        {
            // With no cache directory the record is left as it is.
            if (!LongFile.DirectoryExists(Paths.Current.ExecutablesCacheDir))
            {
                return results;
            }

            // Paths are built with the same _CreateCachePaths as Precache, so kept names match
            // what was written; they are compared ignoring case.
            HashSet<string> filesToKeep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            HashSet<string> fontsToKeepPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // An image whose configuration fails to load is logged and skipped. Its cache files
            // then count as unreferenced and may be deleted.
            foreach (Hash cr in imagesToKeep)
            {
                string svmPath = SvmStorage.GetPath(cr);
                try
                {
                    using (var config = ConfigurationLoader.GetWithFiles(svmPath))
                    {
                        foreach (Layer layer in config.Layers)
                        {
                            foreach (VirtualFileNode file in layer.Filesystem.Files())
                            {
                                // Skip files here that were skipped by the cache-on-download.
                                if (file.Precacheable != true)
                                {
                                    continue;
                                }

                                _CreateCachePaths(Paths.Current.ExecutablesCacheDir, file, out string cachedFilePath, out string cachedExeFilePath);
                                filesToKeep.Add(cachedFilePath);

                                if (!string.IsNullOrEmpty(cachedExeFilePath))
                                {
                                    filesToKeep.Add(cachedExeFilePath);
                                }
                            }
                        }

                        foreach (var candidate in Fonts.GetFontCandidates(config, AllUsers.Enabled, out var candidateFontDir))
                        {
                            fontsToKeepPaths.Add(candidate.FontFilePath);
                        }
                    }
                }
                catch (Exception exc)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Error, $"Exception loading configuration for {svmPath}: {exc}");
                }
            }
            // First pass: the top-level "<hash><ext>" files.
            foreach (var file in LongFile.GetFiles(Paths.Current.ExecutablesCacheDir, "*", SearchOption.TopDirectoryOnly))
            {
                if (!filesToKeep.Contains(file))
                {
                    if (!isTrial)
                    {
                        LongFile.DeleteFile(file);
                    }
                    results.Executables.Add(file);
                }
            }


            // Second pass: the hash-named folders holding .exe copies under their original names.
            foreach (var dir in LongFile.GetDirectories(Paths.Current.ExecutablesCacheDir))
            {
                foreach (var file in LongFile.GetFiles(dir, "*", SearchOption.TopDirectoryOnly))
                {
                    if (!filesToKeep.Contains(file))
                    {
                        if (!isTrial)
                        {
                            LongFile.DeleteFile(file);
                        }
                        results.Executables.Add(file);
                    }
                }

                // A folder is removed only once it is empty after pruning; trial mode never
                // deletes.
                if (!isTrial && !LongFile.GetFilesAndDirectories(dir, "*").Any())
                {
                    LongFile.DeleteDirectory(dir, true, false);
                }
            }

            // In trial mode this returns the fonts that would be removed.
            results.Fonts = Fonts.UninstallExceptForPaths(fontsToKeepPaths, isTrial, AllUsers.Enabled);

            ExecutablesCacheInfo info = new ExecutablesCacheInfo(Paths.Current.RepoDir);
            // This step is not gated by isTrial, so the per-user record is set to imagesToKeep in
            // both modes.
            info.SetImages(imagesToKeep);
        }
        catch (Exception exc)
        {
            LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception garbage collecting executables cache: {0}", exc);
        }

        return results;
    }
}
