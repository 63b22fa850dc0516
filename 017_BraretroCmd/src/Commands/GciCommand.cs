/*
 * Garbage-collects the local image store for the gci command. It removes leftover temp-* download
 * folders, builds a set of image hashes to keep, optionally trims that set to fit the configured
 * cache size limit, and then deletes each top-level file in the images folder whose name, taken as
 * a hash, is not in the set. The keep set joins several sources: repository images kept by pin,
 * flag or recent use, the base images, images named by valid containers and by shortcut files, and
 * every image these depend on transitively according to their svm files. Every step records its
 * results in one DeleteResult, which RunWithOutput reports at the end. With --trial nothing is
 * deleted, but every candidate is counted as deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Braretro.Cmd.Containers;
using Braretro.Cmd.Install;
using Braretro.Cmd.Output;
using Braretro.Cmd.Properties;
using Braretro.Cmd.Images;
using Braretro.Cmd.Images.Xvm;
using Braretro.Cmd.Repository;
using static Braretro.Cmd.Util;
using Braretro.Common.Logging;
using Braretro.Common.Utility;
using Braretro.Cmd.Images.Resolver;
using Braretro.Cmd.Images.Base;
using DependencyReader = Braretro.Cmd.Images.Resolver.DependencyReader;

namespace Braretro.Cmd.Commands
{
  public class GciCommand: OutputCommand
  {
    /// <summary>
    /// Accumulates the outcome of every removal in one run; in trial mode, items that would be
    /// removed are recorded in DeletedFiles.
    /// </summary>
    class DeleteResult
    {
      public readonly List<string> DeletedFiles = new List<string>();
      public readonly List<string> ErrorFiles = new List<string>();
    }

    /// <summary>
    /// These flags are set only by the option callbacks registered in the constructor; each keeps
    /// its default when its option is absent.
    /// </summary>
    bool _isTrial = false;
    bool _keepLatest = false;
    bool _keepRepoImages = false;
    bool _ignoreOldForks = false;
    bool _ignoreRecent = false;
    bool _force = false;
    /// <summary>
    /// 5 GiB, that is 5 × 1024 × 1024 × 1024 = 5,368,709,120 bytes, computed in long arithmetic.
    /// </summary>
    const long FreeSpaceNeededForCaching = ((long)5) * 1024L * 1024L * 1024L;

    /// <summary>
    /// Cleared by --ignore-containers, which stops container metadata from adding images to the
    /// keep set.
    /// </summary>
    bool _scanContainers = true;

    /// <summary>
    /// Registers the gci verb and its options; each callback ignores its value and only sets a
    /// flag, so repeating an option has no extra effect.
    /// </summary>
    public GciCommand()
        : base(true)
    {
      this.IsCommand("gci", Resources.Gc_Command_ShortDescription);
      HasOption(
          "trial",
          Resources.Gc_Command_Trial, v =>
          {
            _isTrial = true;
          }, false);

      HasOption(
          "f|force",
          Resources.Gc_Force, v =>
          {
            _force = true;
          }, false);
      HasOption(
          "keep-latest",
          Resources.Gc_Keep_Lastest, opt =>
          {
            _keepLatest = true;
          }, false);

      HasOption(
          "keep-known-images",
          Resources.Gc_Keep_Repo_Images, opt =>
          {
            _keepRepoImages = true;
          }, false);

      HasOption(
          "ignore-containers",
          Resources.Gc_Command_SkipContainers, opt =>
          {
            _scanContainers = false;
          }, false);

      HasOption(
          "ignore-forks",
          Resources.Gc_Command_SkipForks, opt =>
          {
            _ignoreOldForks = true;
          }, false);

      HasOption(
          "ignore-recent",
          Resources.Gc_Command_SkipRecent, opt =>
          {
            _ignoreRecent = true;
          }, false);

    }

    public override Output.Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
    {
      // Unless all-users mode is enabled or --force is given, a non-default images folder aborts
      // the run before anything is touched.
      if (!AllUsers.Enabled && !_force)
      {
        var defaultPath = Paths.CreateDefault();
        if (Paths.Current.ImagesDir != defaultPath.ImagesDir)
        {
          return Result.Failed("Your image path is in a non-default location. If this location is shared among multiple users then garbage collection may remove images that other users require. Use --force to override this warning.");
        }
      }

      if (_isTrial)
      {
        lineOutput.OutputLine("Trial run of garbage collecting images");
      }
      else
      {
        lineOutput.OutputLine("Garbage collecting images");
      }


      // Order matters: temp folders go first, then the folder is listed, the keep set is built and
      // trimmed, and only then are files removed.
      var deleteResult = new DeleteResult();
      var imagesDir = Paths.Current.ImagesDir;
      _RemoveTempFolders(lineOutput, deleteResult, imagesDir);

      var local = factory.GetLocalRepositories();

      lineOutput.OutputLine("\nCleaning out unreferenced files in images folder {0}...", imagesDir);
      // Only top-level files are listed, so directories in the images folder are never removal
      // candidates here.
      var imageFiles = _EnumerateFiles(imagesDir);
      lineOutput.OutputLine("Images folder file total: {0}", imageFiles.Count);

      var imagesToKeep = _GetImagesToKeep(lineOutput, local);
      // A limit of zero or less disables cache trimming; the limit is compared in megabytes.
      if (Settings.Current.ImageCacheSizeLimit > 0)
      {
        _UpdateImagesToKeepForMaxCacheSize(lineOutput, imagesToKeep);
      }

      _RemoveUnwantedImages(lineOutput, deleteResult, local, imageFiles, imagesToKeep);

      lineOutput.OutputLine("\nImage garbage collection completed");

      // The run returns Success even when some deletions failed; failures only appear in the
      // output.
      if (deleteResult.ErrorFiles.Count > 0)
      {
        lineOutput.OutputLine("Failed to delete:");
        foreach (var s in deleteResult.ErrorFiles)
        {
          lineOutput.OutputLine(s);
        }
      }

      lineOutput.OutputLine("Total failed to delete: {0}", deleteResult.ErrorFiles.Count);
      lineOutput.OutputLine("Total deleted files: {0}", deleteResult.DeletedFiles.Count);
      return Result.Success();
    }

    /// <summary>
    /// Removes the least recently used hashes from imagesToKeep until the kept svm files fit the
    /// limit, so they become removal candidates later. Every kept hash takes part, whichever rule
    /// added it. Example: with a 1000 MB limit, a 1300 MB total and oldest images of 200 MB and 150
    /// MB, the total is still 1100 MB after the first; after the second it is 950 MB and trimming
    /// stops.
    /// </summary>
    private static void _UpdateImagesToKeepForMaxCacheSize(LineOutput lineOutput, HashSet<Hash> imagesToKeep)
    {
      lineOutput.OutputLine("\nCalculating image cache size...");
      long totalImageSize = 0;
      var hashToFileInfo = new Dictionary<Hash, FileInfo>();

      foreach (var hash in imagesToKeep)
      {
        string svmPath = SvmStorage.GetPath(hash);
        FileInfo svmInfo = null;
        try
        {
          svmInfo = new FileInfo(svmPath);
          if (!svmInfo.Exists)
          {
            continue;
          }

          totalImageSize += svmInfo.Length;
          hashToFileInfo.Add(hash, svmInfo);
        }
        catch (Exception)
        {
          lineOutput.OutputLine("Error getting file information for {0}, the image may have been removed already", hash);
        }

      }

      // Whole megabytes, truncated: 1,572,864 bytes (1.5 MB) counts as 1 MB.
      var cacheSizeMB = totalImageSize / 1024 / 1024;
      lineOutput.OutputLine("Total image cache size: {0} MB", cacheSizeMB);

      if (cacheSizeMB > Settings.Current.ImageCacheSizeLimit)
      {
        lineOutput.OutputLine("Over cache size: {0} MB", Settings.Current.ImageCacheSizeLimit);

        var imageTracking = new ImageUsageTracking();
        var lastUsedByHash = imageTracking.LastUsedByHash();
        // Pairs each kept hash with its last-use time; Tuple sorting compares the time first, so
        // the oldest entries come first.
        var allHashes = new List<Tuple<DateTime, Hash>>();
        foreach (var hash in imagesToKeep)
        {
          if (lastUsedByHash.ContainsKey(hash))
          {
            allHashes.Add(new Tuple<DateTime, Hash>(lastUsedByHash[hash], hash));
          }
          else
          {
            allHashes.Add(new Tuple<DateTime, Hash>(DateTime.MinValue, hash)); // oldest file, make sure we delete it first
          }
        }

        allHashes.Sort();

        var cacheSize = cacheSizeMB;
        foreach(var kvp in allHashes)
        {
          var hash = kvp.Item2;
          // A hash counts toward freed space only if its svm file was found earlier; otherwise it
          // stays in the keep set and only a trace line is written.
          if (hashToFileInfo.ContainsKey(hash))
          {
            // Per-file sizes are truncated separately from the total, so the running cacheSize can
            // stay slightly above the real remaining size.
            var fileSize = hashToFileInfo[hash].Length / 1024 / 1024;
            lineOutput.OutputLine("Removing image {0} to free {1} MB from cache", hash, fileSize);
            imagesToKeep.Remove(hash);
            cacheSize -= fileSize;
          }
          else
  {
            LogManager.Current.Trace(LogManager.TraceLevel.INFO, "Image {0} is referenced but not found in storage during gci", hash);
          }

          // Stops as soon as the estimate is within the limit or nothing is left to keep; if the
          // list runs out first, the method returns without printing a final size.
          if (cacheSize <= Settings.Current.ImageCacheSizeLimit || !imagesToKeep.Any())
          {
            lineOutput.OutputLine("Cache size after gci: {0} MB", cacheSize);
            return;
          }
        }

      }
  else
  {
        lineOutput.OutputLine("Cache size will be under the {0} MB limit", Settings.Current.ImageCacheSizeLimit);
      }
    }

    private void _RemoveTempFolders(LineOutput lineOutput, DeleteResult deleteResult, string imagesDir)
    {
      // A missing images folder means there are no temp folders to remove.
      if (LongFile.DirectoryExists(imagesDir))
      {
        lineOutput.OutputLine("Removing partially downloaded files...");
        // Only top-level directories named temp-* are treated as partial downloads.
        var tempFolders = LongFile.GetDirectoriesEx(imagesDir, "temp-*", SearchOption.TopDirectoryOnly, null);
        foreach (var folder in tempFolders)
        {
          lineOutput.OutputLine("Removing directory {0}", LongFile.GetFileName(folder.Path));
          using (lineOutput.OutputMarquee())
          {
            bool deleted = false;
            if (_isTrial)
            {
              // pretend it was deleted
              deleted = true;
            }
            else
            {
              // A false return is recorded in ErrorFiles and the loop moves on to the next folder.
              deleted = LongFile.DeleteDirectory(folder.Path, true, false);
            }

            if (deleted)
            {
              deleteResult.DeletedFiles.Add(folder.Path);
            }
            else
            {
              deleteResult.ErrorFiles.Add(folder.Path);
            }
          }
        }
      }
    }

    private void _RemoveUnwantedImages(LineOutput lineOutput, DeleteResult deleteResult, LocalRepositories local, HashSet<FileInfo> imageFiles, HashSet<Hash> imagesToKeep)
    {
      // This query is lazy: each file name without its extension becomes a Hash and is checked
      // against the keep set only when _GarbageCollectImages iterates it.
      var imagesToRemove = imageFiles
          .Select(svm => new { svm, hash = new Hash(Path.GetFileNameWithoutExtension(svm.FullName)) })
          .Where(a => !imagesToKeep.Contains(a.hash))
          .Select(a => a.svm);

      lineOutput.OutputLine("\n" + Resources.Gc_Removing_Images);
      _GarbageCollectImages(imagesToRemove, lineOutput, deleteResult, local);
    }

    /// <summary>
    /// Builds the keep set from the local repositories, then adds base images, container images and
    /// shortcut images; allRepoHashes only feeds the printed total.
    /// </summary>
    HashSet<Hash> _GetImagesToKeep(LineOutput lineOutput, LocalRepositories localRepos)
    {
      // GciExpiration is given in days and sets the window used by _IsRecentlyUsed.
      var expiration = TimeSpan.FromDays(Settings.Current.GciExpiration);
      lineOutput.OutputLine("Scanning repository...");

      var allRepoHashes = new HashSet<Hash>();
      var imagesToKeep = new HashSet<Hash>();

      var tracking = new ImageUsageTracking();
      var lastUsedByHash = tracking.LastUsedByHash();

      foreach (var r in localRepos.GetRepos(true))
      {
        var name = r.ToString();
        // Entries with empty tags are left out of the printed name but are still processed below.
        var taggedImages = r.Tags.Where(t => !t.Tag.IsEmpty).ToList();
        if (taggedImages.Count > 0)
        {
          name += ":" + String.Join(",", taggedImages.Select(t => t.Tag.ToString()));
        }
        lineOutput.OutputLine(name);

        foreach (var ti in r.Tags)
        {
          allRepoHashes.Add(ti.Hash);
          // Precedence is pinned, then --keep-known-images, then recent use unless
          // --ignore-recent. A tag matching none of these is not added here, though a later rule
          // can still keep it.
          if (ti.Pinned)
          {
            LogManager.Current.Trace(
                LogManager.TraceLevel.VERBOSE,
                "{0} was pinned, gc skipped", ti.Hash);

            imagesToKeep.Add(ti.Hash);
          }
          else if (_keepRepoImages)
          {
            imagesToKeep.Add(ti.Hash);
          }
          else if (!_ignoreRecent && _IsRecentlyUsed(lastUsedByHash, ti.Hash, expiration))
          {
            LogManager.Current.Trace(
                LogManager.TraceLevel.VERBOSE,
                "{0} was recently used, gc skipped", ti.Meta.Hash);

            imagesToKeep.Add(ti.Hash);
          }
        }

        if (_keepLatest)
        {
          // Picks the greatest tag in each repository by the Tag ordering; a repository with no
          // tags yields null and is skipped.
          var mostRecent = r.Tags.OrderByDescending(t => t.Tag).FirstOrDefault();
          if (mostRecent != null)
          {
            imagesToKeep.Add(mostRecent.Hash);
          }
        }
      }

      lineOutput.OutputLine("Total images in local repository: {0}", allRepoHashes.Count);

      // Base images are added whatever flags were given.
      var hashes = GetBaseImageHashes(localRepos);
      imagesToKeep.UnionWith(hashes);

      if (_scanContainers)
      {
        var imagesInContainers = ImagesInContainers(lineOutput);

        imagesToKeep.UnionWith(imagesInContainers);
      }

      // Shortcut scanning is not affected by --ignore-containers; AllUsers.Enabled selects which
      // shortcuts folder is read.
      var imagesInShortcuts = ImagesInShortcuts(lineOutput, localRepos, AllUsers.Enabled);
      imagesToKeep.UnionWith(imagesInShortcuts);
      return imagesToKeep;
    }

    /// <summary>
    /// True only if the hash has a usage record newer than now minus expiration. With a 30-day
    /// expiration, an image last used 10 days ago is recent; one used 40 days ago, or never, is
    /// not. The check compares against UtcNow, so recorded times are treated as UTC.
    /// </summary>
    static bool _IsRecentlyUsed(Dictionary<Hash, DateTime> lastUsedByHash, Hash hash, TimeSpan expiration)
    {
      DateTime lastUsed;
      return lastUsedByHash.TryGetValue(hash, out lastUsed) &&
             lastUsed > (DateTime.UtcNow - expiration);
    }

    /// <summary>
    /// Removes each candidate file. When its name parses as a hash, the image files are deleted
    /// through RemoveImageCommand.DeleteImageFiles and the matching database entries are dropped
    /// afterward.
    /// </summary>
    void _GarbageCollectImages(IEnumerable<FileInfo> imagesToRemove, LineOutput lineOutput, DeleteResult deleteResult, LocalRepositories local)
    {
      foreach (var image in imagesToRemove)
      {
        // Make sure to remove from the db too
        var hashTry = Hash.Parse(Path.GetFileNameWithoutExtension(image.FullName));

        // Identifiers are printed first, while the database still lists the images for this hash.
        if (hashTry.IsSuccess)
        {
          foreach (var removedImage in local.GetImagesFromHash(hashTry.Value))
          {
            string imageId = removedImage.PrintIdentifier(TagDisplay.Full, false);
            lineOutput.OutputLine(Resources.RemoveImage_Command_RemovedFormat1, imageId);
            LogManager.Current.Trace(LogManager.TraceLevel.INFO, "Garbage collecting '{0}'...", imageId);
          }
        }

        using (lineOutput.OutputMarquee())
        {
          bool deleted = false;
          if (hashTry.IsSuccess)
          {
            if (_isTrial)
            {
              deleted = true;
            }
            else
            {
              deleted = RemoveImageCommand.DeleteImageFiles(hashTry.Value, image.FullName);

              // if the files were deleted without error then also delete in the database
              if (deleted)
              {
                var imgs = local.GetImagesFromHash(hashTry.Value);
                local.Delete(imgs, false);
              }
            }
          }
          else if (LongFile.FileExists(image.FullName))
          {
            if (_isTrial)
            {
              deleted = true;
            }
            else
            {
              deleted = LongFile.DeleteFile(image.FullName, false);
            }
          }

          if (deleted)
          {
            deleteResult.DeletedFiles.Add(image.FullName);
            LogManager.Current.Trace(LogManager.TraceLevel.INFO, "'{0}' removed", image.FullName);
          }
          else
          {
            deleteResult.ErrorFiles.Add(image.FullName);
            LogManager.Current.Trace(LogManager.TraceLevel.INFO, "'{0}' failed to be removed", image.FullName);
          }
        }
      }
    }

    /// <summary>
    /// Returns an empty set when the folder is missing; otherwise it holds one FileInfo per
    /// top-level file.
    /// </summary>
    private static HashSet<FileInfo> _EnumerateFiles(string imagesDir)
    {
      var imageFiles = new HashSet<FileInfo>();
      if (!LongFile.DirectoryExists(imagesDir))
      {
        return imageFiles;
      }

      foreach (var img in LongFile.GetFiles(imagesDir, "*", SearchOption.TopDirectoryOnly, null))
      {
        imageFiles.Add(new FileInfo(img));
      }

      return imageFiles;
    }

    /// <summary>
    /// Each *.txt file under the shortcuts folder, searched recursively, names the images of one
    /// installed container. Names are resolved with GetBestMatch, and any that fail or resolve to
    /// null are skipped.
    /// </summary>
    static HashSet<Hash> ImagesInShortcuts(LineOutput lineOutput, LocalRepositories local, bool allUsers)
    {
      var imagesInUse = new HashSet<Hash>();
      lineOutput.OutputLine("\nScanning installed or subscribed containers...");
      foreach (string filePath in FilesOrEmpty(Paths.Current.ShortcutsDir(allUsers), "*.txt"))
      {
        string container = Path.GetFileNameWithoutExtension(filePath);
        var imageNames = Shortcuts.GetShortcutImages(filePath);
        lineOutput.OutputLine("Images used in installed container {0}", container);
        lineOutput.OutputLine(String.Join(",", imageNames));

        // This query is lazy: it is enumerated once for the union and again by LocalDependencies,
        // resolving the names each time.
        var hashes = imageNames
            .Select(img => new { img, resolved = local.GetBestMatch(img) })
            .Where(a => a.resolved.IsSuccess && a.resolved.Value != null)
            .Select(a => a.resolved.Value.Hash);

        imagesInUse.UnionWith(hashes.Select(h => h));

        var dependentImages = LocalDependencies(hashes);
        if (dependentImages.Any())
        {
          string[] dependentImageNames = dependentImages.Select(d => d.ToString()).ToArray();
          string dependencyList = String.Join(",", dependentImageNames);
          lineOutput.OutputLine(dependencyList);
          imagesInUse.UnionWith(dependentImages.Select(d => d.Hash));
        }
      }
      lineOutput.OutputLine("Installed containers referenced images: {0}", imagesInUse.Count);

      return imagesInUse;
    }

    /// <summary>
    /// With --ignore-forks, containers are ordered newest first and grouped by the
    /// same-name-and-input-images key. Grouping keeps that order, so First() is the most recently
    /// modified container in each group and older forks add nothing.
    /// </summary>
    HashSet<Hash> ImagesInContainers(LineOutput lineOutput)
    {
      lineOutput.OutputLine("\nScanning containers for images...");
      var containerStorage = new ContainerStorage();
      IEnumerable<ContainerMeta> containers = containerStorage.GetValidContainers();

      if (_ignoreOldForks)
      {
        containers = from c in containers
                     orderby c.LastModified() descending
                     group c by ContainerMetaComparer.SameNameInputImagesKey(c) into forks
                     select forks.First();
      }

      return new HashSet<Hash>(ImagesReferencedInContainers(containers, lineOutput));
    }

    /// <summary>
    /// Hashes come straight from Image.FromString on each stored name, without a lookup in the
    /// repository, and then their dependencies are added.
    /// </summary>
    public static HashSet<Hash> ImagesReferencedInContainers(IEnumerable<ContainerMeta> containers, LineOutput lineOutput)
    {
      var imagesInUse = new HashSet<Hash>();
      foreach (var container in containers)
      {
        lineOutput.OutputLine("Images used in container {0}", container.Name);
        lineOutput.OutputLine(string.Join(",", container.ImageNames));
        var hashes = container.ImageNames
            .Select(name => new { name, img = Image.FromString(name) })
            .Select(a => a.img.Hash)
            .ToList();

        imagesInUse.UnionWith(hashes);

        var dependentImages = LocalDependencies(hashes);
        if (dependentImages.Any())
        {
          string[] dependentImageNames = dependentImages.Select(d => d.ToString()).ToArray();
          string dependencyList = String.Join(",", dependentImageNames);
          lineOutput.OutputLine(dependencyList);
          imagesInUse.UnionWith(dependentImages.Select(h => h.Hash));
        }
      }
      lineOutput.OutputLine("Container referenced images: {0}", imagesInUse.Count);

      return imagesInUse;
    }

    static List<Hash> GetBaseImageHashes(LocalRepositories local)
    {
      return GetBaseImages(local).Select(l => l.Hash).ToList();
    }

    /// <summary>
    /// Collects the transitive dependencies of the given hashes by reading each hash's svm file;
    /// hashes without an svm file on disk add nothing, and empty input returns an empty set.
    /// Example: if A depends on B and B depends on C, a call with A adds B, the recursive call with
    /// B adds C, and the call with C finds nothing and stops.
    /// </summary>
    public static HashSet<Image> LocalDependencies(IEnumerable<Hash> images)
    {
      var ret = new HashSet<Image>();

      // This query is lazy and is re-read for Any, UnionWith and the recursive call, so svm files
      // are opened more than once.
      var queue = images.Select(i => new { i, svm = SvmStorage.GetPath(i) })
          .Where(a => File.Exists(a.svm))
          .SelectMany(a => DependencyReader.GetDependenciesFromSvm(a.svm), (a, d) => d);

      if (queue.Any())
      {
        ret.UnionWith(queue);
        // recurse to find all dependent images
        ret.UnionWith(LocalDependencies(queue.Select(d => d.Hash)));
      }

      return ret;
    }

    /// <summary>
    /// Resolves the three built-in images against the local repositories; any image that is absent
    /// or fails to resolve is left out.
    /// </summary>
    private static IEnumerable<LocalImage> GetBaseImages(LocalRepositories local)
    {
      return new Image[] { XvmImage.Image, BaseImage.Base, BaseImage.Clean }
        .Select(img => new {img, locImg = local.GetBestMatch(img)})
        .Where(a => a.locImg.IsSuccess && a.locImg.Value != null)
        .Select(a => a.locImg.Value);
    }

    /// <summary>
    /// Searches subdirectories too; a missing folder yields an empty array instead of the exception
    /// Directory.GetFiles would throw.
    /// </summary>
    private static string[] FilesOrEmpty(string dir, string pattern)
    {
      if (Directory.Exists(dir))
      {
        return Directory.GetFiles(dir, pattern, SearchOption.AllDirectories);
      }
      return new string[0];
    }
  }
}
