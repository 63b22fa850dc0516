/*
 * Reads, writes and searches container metadata kept in per-container sandbox folders under the
 * sandbox root, and copies or purges those folders. Searches load metadata through
 * TryLoadFromFile, which turns a missing, empty or unreadable meta file into null, so listings and
 * searches skip broken sandboxes instead of failing. GetMatchingContainers resolves user input as
 * an id prefix, a name, or both, and GetMatchingContainer narrows multiple hits to one.
 * MatchExistingSession picks the latest-modified container that agrees on app id, name and input
 * images.
 */
using Braretro.Cmd.Images;
using Braretro.Common.Logging;
using Braretro.Common.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using Braretro.Cmd.Containers;
using Braretro.Cmd.Properties;

namespace Braretro.Cmd.Containers {

public class ContainerStorage
{
    public const string KSyncSandboxFolder = ".db";
    public const string KSyncTempFolderFolder = ".ktmp";

    /// <summary>
    /// Captured once at construction and used by the instance lookups. The static helpers and
    /// GetValidContainers read Paths.Current each time instead.
    /// </summary>
    private readonly Paths _paths;

    public ContainerStorage() {
        _paths = Paths.Current;
    }

    public bool ContainerExists(string containerId) {
        return LongFile.DirectoryExists(_paths.GetContainerSandboxPath(containerId));
    }

    /// <summary>
    /// Unlike TryLoad, this lets open or deserialization failures reach the caller.
    /// </summary>
    public ContainerMeta Load(string containerId) {
        return LoadFromFile(Paths.GetMetaPathFromSandbox(_paths.GetContainerSandboxPath(containerId)));
    }

    public ContainerMeta TryLoad(string containerId)
    {
        return TryLoadFromFile(Paths.GetMetaPathFromSandbox(_paths.GetContainerSandboxPath(containerId)));
    }

    public static ContainerMeta LoadFromFile(string path) {
        using (FileStream file = FileExt.RetryingOpenRead(path)) {
            return ContainerMeta.Deserialize(file);
        }
    }

    /// <summary>
    /// Returns null for a missing or zero-length file and swallows any exception from reading or
    /// parsing, so callers need only a null check.
    /// </summary>
    public static ContainerMeta TryLoadFromFile(string path) {
        try {
            FileInfo metaFile = new FileInfo(path);
            if (!metaFile.Exists || metaFile.Length == 0) {
                return null;
            }
            return ContainerStorage.LoadFromFile(path);
        } catch (Exception) {
            return null;
        }
    }

    /// <summary>
    /// When the meta can't be loaded, the sandbox folder name is formatted as a hash, so unreadable
    /// sandboxes still get a display name.
    /// </summary>
    public static string GetContainerNameFromPath(string sandboxPath) {
        ContainerMeta meta = TryLoadFromFile(Paths.GetMetaPathFromSandbox(sandboxPath));
        if (meta == null) {
            return Hash.FormatHash(LongFile.GetFileName(sandboxPath), false);
        }
        return meta.PrintId(true);
    }

    public string GetContainerNameFromId(string id) {
        ContainerMeta meta = TryLoad(id);
        if (meta == null) {
            return Hash.FormatHash(id, false);
        }
        return meta.PrintId(true);
    }

    public static void SaveToFile(ContainerMeta meta, string path) {
        // The parent directory is created first, so saving works even before the container's
        // folder exists.
        LongFile.CreateDirectory(LongFile.GetDirectoryName(path), true);
        
        DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(ContainerMeta));

        using (FileStream file = FileExt.RetryingCreate(path)) {
            ser.WriteObject(file, meta);
        }
    }

    public void Save(ContainerMeta meta) {
        // The UTC modification time is stamped on every save, before the path is resolved from the
        // meta's Id.
        meta.LastModifiedTime = DateTime.UtcNow;
        string path = _paths.GetContainerMetaPath(meta.Id);
        SaveToFile(meta, path);
    }

    /// <summary>
    /// Returns true if a named container exists with the specificed name
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    public bool NamedContainerExist(string name) {
        // Null or empty names never match, so unnamed containers are never reported as existing.
        if (string.IsNullOrEmpty(name)) {
            return false;
        }
        string[] sandboxDirs = Util.GetSandboxDirs(_paths.SandboxRootDir);
        
        foreach (string sandboxDir in sandboxDirs) {
            string id = LongFile.GetFileName(sandboxDir);
            string metaPath = _paths.GetContainerMetaPath(id);
            if (LongFile.FileExists(metaPath))
            {
                ContainerMeta meta = TryLoadFromFile(metaPath);
                // This is an exact, case-sensitive comparison, unlike the case-insensitive name
                // matching in GetMatchingContainers.
                if (meta != null && meta.Name == name)
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Fails when nothing matches and returns the single match directly. With several matches it
    /// reparses the input, keeps those whose name equals the parsed name or the raw input, and
    /// returns the most recently modified of them. Each Count() re-runs the lazy query and reads
    /// the meta files again.
    /// </summary>
    public Return<ContainerMeta> GetMatchingContainer(string input) {
        IEnumerable<ContainerMeta> matching = GetMatchingContainers(input);
        if (matching.Count() == 0) {
            return Return.Failed(Resources.Utils_ContainerNotFound);
        }
        if (matching.Count() > 1) {
            Return<ContainerSpec> ret = ContainerSpec.Parse(input);
            if (ret.IsFailure) {
                return ret.AsFailed();
            }
            ContainerSpec cn = ret.Value;
            IEnumerable<ContainerMeta> filtered = matching.Where((ContainerMeta c) => {
                return cn.Name == c.Name || input == c.Name; // test the raw input name and make sure it matches (in case the name has dashes and such)
            });
            if (filtered.Count() >= 1) {
                // Descending order makes First the newest of the name-filtered matches.
                return filtered.OrderByDescending((ContainerMeta m) => {
                    return m.LastModified();
                }).First();
            }
            // None of the multiple matches carried the name, so the failure lists every matching
            // id, comma-separated.
            return Return.Failed(Resources.Utils_MultipleContainers, String.Join(", ", matching.Select((ContainerMeta o) => o.Id)));
        }
        return matching.FirstOrDefault();
    }

    /// <summary>
    /// If the input parses with an id part, this keeps containers whose id starts with it, further
    /// limited by a case-insensitive name when a name part is also given. If it parses without an
    /// id part, it tries a case-insensitive name match, then the same text as an id prefix. The
    /// result is lazy and is recomputed on every enumeration.
    /// </summary>
    public IEnumerable<ContainerMeta> GetMatchingContainers(string input) {
        IEnumerable<ContainerMeta> containers = GetValidContainers();
        // The result starts as every valid container and is replaced only by the filters below.
        IEnumerable<ContainerMeta> matching = containers;
        Return<ContainerSpec> ret = ContainerSpec.Parse(input);
        if (ret.IsSuccess) {
            ContainerSpec cs = ret.Value;
            if (cs.Id.IsSpecified) {
                matching = containers.Where((ContainerMeta c) => {
                    return c.Id.StartsWith(cs.Id.ToString()); // must start with.. or we will match names purely by coincidence
                });
                if (cs.Name.IsSpecified) {
                    matching = matching.Where((ContainerMeta c) => {
                        return String.Equals(c.Name, cs.Name.ToString(), StringComparison.OrdinalIgnoreCase);
                    });
                }
            } else {
                // it's purely a name or it does exist
                matching = containers.Where((ContainerMeta c) => {
                    return String.Equals(c.Name, cs.Name.ToString(), StringComparison.OrdinalIgnoreCase);
                });
                if (matching.Count() == 0) {
                    matching = containers.Where((ContainerMeta c) => {
                        return c.Id.StartsWith(cs.Name.ToString()); // name was ot found, so try as ID
                    });
                }
            }
        }
        // This is reached only when the filters above leave nothing. It compares the whole raw
        // input against names, ignoring case.
        if (matching.Count() == 0) {
            matching = containers.Where((ContainerMeta c) => {
                return String.Equals(c.Name, input, StringComparison.OrdinalIgnoreCase);
            });
        }
        return matching;
    }

    /// <summary>
    /// Lazily maps each sandbox folder name to its meta path, then drops folders without a meta
    /// file and those whose meta fails to load. Nothing is read until enumerated.
    /// </summary>
    public IEnumerable<ContainerMeta> GetValidContainers() {
        return Util.GetSandboxDirs(Paths.Current.SandboxRootDir)
        .Select((string contPath) => Paths.Current.GetContainerMetaPath(LongFile.GetFileName(contPath)))
        .Where((string metaPath) => LongFile.FileExists(metaPath))
        .Select((string metaPath) => TryLoadFromFile(metaPath))
        .Where((ContainerMeta contMeta) => contMeta != null);
    }

    /// <summary>
    /// Candidates must agree with the search meta's app id, input images and name.
    /// </summary>
    public ContainerMeta GetSimilarContainer(ContainerMeta search) {
        return ContainerStorage.MatchExistingSession(
            GetValidContainers(), search.AppId, search.InputImages(), search.Name);
    }

    /// <summary>
    /// Looks for an existing running container or pre-configured container given info about the new container
    /// </summary>
    /// <param name="containers"></param>
    /// <param name="appId"></param>
    /// <param name="images"></param>
    /// <param name="name"></param>
    /// <returns></returns>
    public static ContainerMeta MatchExistingSession(IEnumerable<ContainerMeta> containers, string appId, IEnumerable<Image> images = null, string name = null) {
        // Each criterion applies only when its argument is given. An empty appId or name, or null
        // images, leaves that criterion open.
        IEnumerable<ContainerMeta> candidates = containers;
        if (!string.IsNullOrEmpty(appId)) {
            candidates = candidates.Where((ContainerMeta c) => {
                return c.AppId == appId;
            });
        }
        if (!string.IsNullOrEmpty(name)) {
            candidates = candidates.Where((ContainerMeta c) => {
                return ContainerMetaComparer.IsSameName(c, name);
            });
        }
        return MatchExistingSessionByImage(candidates, images);
    }

    public static ContainerMeta MatchExistingSessionByImage(IEnumerable<ContainerMeta> candidates, IEnumerable<Image> images)
    {
            // SequenceEqual requires the same images in the same order, compared with Image's
            // default equality.
            if (images != null) {
                candidates = candidates.Where((ContainerMeta c) => {
                    return Enumerable.SequenceEqual(images, c.InputImages());
                });
            }

            // OrderBy followed by LastOrDefault yields the latest-modified candidate, or null when
            // none remain.
            ContainerMeta last = candidates.OrderBy((ContainerMeta c) => {
                return c.LastModified();
            }).LastOrDefault();

            if (last != null) {
                return last;
            }
            return null;
    }

    /// <summary>
    /// Returns the container storage location for the specified container
    /// </summary>
    /// <param name="container"></param>
    /// <returns></returns>
    public string ContainerLocation(ContainerMeta container) {
        return Paths.Current.GetContainerSandboxPath (container.Id);
    }

    /// <summary>
    /// Deletes only the sandbox's 'local' subfolder and treats an already-missing folder as
    /// success. The rest of the sandbox stays.
    /// </summary>
    public static Return PurgeLocalSandbox(string metaId)
    {
        string localPath = Path.Combine(Paths.Current.GetContainerSandboxPath(metaId), "local");
        if (!LongFile.DeleteDirectory(localPath, recursive: true, ignoreNotExists: true))
        {
            return Return.Failed(Resources.Utils_FailedToPurgeLocalSandbox);
        }

        return Return.Success();
    }

    /// <summary>
    /// Throws rather than merge into an existing target sandbox. It copies top-level files and
    /// every top-level subfolder except 'local', compared case-insensitively. Success returns true
    /// and failures surface as exceptions, so false is never returned.
    /// </summary>
    public static bool CopySandbox(string sourceId, string targedId) {
        string existing = Paths.Current.GetContainerSandboxPath(sourceId);
        string newLocation = Paths.Current.GetContainerSandboxPath(targedId);
        LogManager.Current.Trace(LogManager.TraceLevel.DEBUG, "Copying sandbox from '{0}' to '{1}'", existing, newLocation);
        
        if (LongFile.DirectoryExists(newLocation)) {
            throw new InvalidOperationException(String.Format("Cannot copy from '{0}' to '{1}' as the sandbox already exists", 
                existing, newLocation));
        }

        LongFile.CreateDirectory(newLocation);
        /// Copy files
        foreach (string file in LongFile.GetFiles(existing, "*", SearchOption.TopDirectoryOnly)) {
            // With overwrite false, a file that already exists at the target is not replaced.
            LongFile.CopyFile(file, Path.Combine(newLocation, Path.GetFileName(file)), overwrite: false);
        }
        /// Copy subdirs
        foreach (string dir in LongFile.GetDirectories(existing, "*", SearchOption.TopDirectoryOnly)) {
            if (string.Equals(Path.GetFileName(dir), "local", StringComparison.InvariantCultureIgnoreCase)) {
                continue;
            }
            CopyDirectory(dir, Path.Combine(newLocation, Path.GetFileName(dir)));
        }
        LogManager.Current.Trace(LogManager.TraceLevel.DEBUG, "Copying sandbox complete from '{0}' to '{1}'", existing, newLocation);
        return true;
    }

    /// <summary>
    /// This recursive copy has no exclusions, so a 'local' folder below the top level is copied.
    /// </summary>
    private static void CopyDirectory(string existing, string newLocation) {
            LongFile.CreateDirectory(newLocation);
            /// Copy files
            foreach (string file in LongFile.GetFiles(existing, "*", SearchOption.TopDirectoryOnly)) {
                LongFile.CopyFile(file, Path.Combine(newLocation, Path.GetFileName(file)), overwrite: false);
            }
            /// Copy subdirs
            foreach (string dir in LongFile.GetDirectories(existing, "*", SearchOption.TopDirectoryOnly)) {
                CopyDirectory(dir, Path.Combine(newLocation, Path.GetFileName(dir)));
            }
    }

    /// <summary>
    /// Returns the folder within the container that contains the mod specified
    /// </summary>
    /// <param name="container"></param>
    /// <param name="containerPath"></param>
    /// <returns></returns>
    public static string ContainerToFullPath(ContainerMeta container, string containerPath) {
        // Path.Combine returns containerPath unchanged when it is rooted, so only relative paths
        // end up under the roaming mods folder.
        return Path.Combine(Paths.Current.GetRoamingModsPath(container.Id), containerPath);
    }
    
    /// <summary>
    /// Keeps only top-level folders whose names pass ContainerSpec.IsValidId, with no meta file
    /// required.
    /// </summary>
    public IEnumerable<string> ListSandboxes() {
        string[] containerDirs = LongFile.GetDirectories(Paths.Current.SandboxRootDir, "*", SearchOption.TopDirectoryOnly);
        return containerDirs.Where((string dir) => ContainerSpec.IsValidId(LongFile.GetFileName(dir)));
    }

    public IEnumerable<ContainerSpec> ListContainers() {
        return ListSandboxes()
        .Select((string dir) => {
            string name = null;
            string id;
            // A folder whose meta can't be loaded still appears, with a null name and its folder
            // name as the id.
            ContainerMeta meta = TryLoadFromFile(Paths.GetMetaPathFromSandbox(dir));
            if (meta != null) {
                name = meta.Name;
                id = meta.Id;
            } else {
                id = LongFile.GetFileName(dir);
            }
            return new ContainerSpec(name, id, dir);
        });
    }
}
}
