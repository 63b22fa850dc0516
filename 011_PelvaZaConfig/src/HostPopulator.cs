/*
 * Fills virtual file-system and registry nodes from the live host. PopulateFromHost dispatches
 * each node by its runtime type. Directory and file nodes are read through IHost and, when a
 * destination path is given, copied there with their attributes and times. Key and value nodes are
 * read from the registry, with string data tokenized by PathReplacer. Pattern nodes are expanded
 * into one concrete sibling per matching host entry and then removed, and any child whose contents
 * could not be set is removed during recursion. The two dictionaries cache host subkey names per
 * parent key across calls.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Braretro.Common.Utility;
using PelvaZa.Core.Images.PE;

namespace PelvaZa.Config
{
  public class HostPopulator : IPopulator
  {
    /// <summary>
    /// Every host file, directory and registry read or copy in this class goes through this
    /// instance.
    /// </summary>
    private IHost _host;
    /// <summary>
    /// Maps a tokenized key path (tokenized parent path, a backslash and a host subkey name) to the
    /// subkey name as spelled on the host, so a key node can take the host spelling; lookups ignore
    /// case.
    /// </summary>
    private Dictionary<String, String> _registryKeyNames;
    /// <summary>
    /// Subkey names per untokenized parent key path, stored when a key node's parent is enumerated
    /// and read again when a pattern key node is expanded.
    /// </summary>
    private Dictionary<String, IEnumerable<String>> _registrySubkeyNames;

    /// <summary>
    /// Used only for value names whose first path tuple has bit 4 set; it returns 0 on failure, and
    /// SetLastError lets Marshal.GetLastWin32Error report the cause.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    static extern uint GetShortPathName(string longname, StringBuilder shortnamebuff, uint buffersize);

    /// <summary>
    /// Both caches start empty and compare keys case-insensitively, matching Windows registry
    /// naming.
    /// </summary>
    public HostPopulator(IHost host)
    {
      _host = host;
      _registryKeyNames = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);
      _registrySubkeyNames = new Dictionary<String, IEnumerable<String>>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A null or empty sDestinationPath means files are referenced at their host path instead of
    /// being copied. Any failure other than cancellation is logged and returned as false.
    /// iProgressDepth limits how many directory levels report their own progress object.
    /// </summary>
    public bool PopulateFromHost(
      VirtualNode node
      , String sDestinationPath
      , CaseInsensativeHashSet hshExceptionPaths
      , Progress progress
      , int iProgressDepth
    )
    {
      // sDestinationPath is not checked here because null is a valid "no copy" value.
      if (node == null || hshExceptionPaths == null || progress == null)
      {
        throw new ArgumentNullException();
      }

      try
      {
        return this._PopulateFromHost(node, sDestinationPath, hshExceptionPaths, progress, iProgressDepth);
      }
      catch (UserCancelledException)
      {
        throw;
      }
      catch (Exception ex)
      {
        // Every failure is logged and reported as false, so one bad node does not abort the
        // capture. Cancellation is passed on to the caller.
        Trace.WriteLine(String.Format("Exception while capturing from host '{0}': {1}", node.GetFullPath(), ex));
      }

      return false;
    }

    /// <summary>
    /// The user scope wins; the machine scope is read only when the user value is null or empty, so
    /// an empty user variable does not hide a machine one.
    /// </summary>
    public string GetEnvironmentVariable(string sName)
    {
      String result = Environment.GetEnvironmentVariable(sName, EnvironmentVariableTarget.User);
      if (String.IsNullOrEmpty(result))
      {
        result = Environment.GetEnvironmentVariable(sName, EnvironmentVariableTarget.Machine);
      }
      return result;
    }

    /// <summary>
    /// Records host paths for a fixed list of special folders in the Default layer's snapshot
    /// directories, passing true as the last argument only for folders that reach the default
    /// branch.
    /// </summary>
    public void StoreSnapshotSpecialDirectories(Configuration config)
    {
      SpecialFolder[] asfSnapshotDirectories = new SpecialFolder[]
      {
        SpecialFolder.Startup
        , SpecialFolder.Programs
        , SpecialFolder.StartMenu
        , SpecialFolder.Desktop
        , SpecialFolder.Templates
        , SpecialFolder.Favorites
        , SpecialFolder.Music
        , SpecialFolder.Pictures
        , SpecialFolder.Documents
        , SpecialFolder.AppDataLocal
        , SpecialFolder.AppDataLocalLow
        , SpecialFolder.AppData
        , SpecialFolder.Profile
        , SpecialFolder.StartupCommon
        , SpecialFolder.ProgramsCommon
        , SpecialFolder.StartMenuCommon
        , SpecialFolder.DesktopCommon
        , SpecialFolder.TemplatesCommon
        , SpecialFolder.FavoritesCommon
        , SpecialFolder.MusicCommon
        , SpecialFolder.PicturesCommon
        , SpecialFolder.DocumentsCommon
        , SpecialFolder.AppDataCommon
        , SpecialFolder.ProfileCommon
        , SpecialFolder.ProgramFilesCommon
        , SpecialFolder.ProgramFiles
        , SpecialFolder.ProgramFilesCommonX86
        , SpecialFolder.ProgramFilesX86
        , SpecialFolder.System
        , SpecialFolder.SysWOW64
        , SpecialFolder.OS
        , SpecialFolder.SysDrive
      };

      Trace.WriteLine("Resolving snapshot folders");

      // Read once before the loop so the architecture test below does not query the host for each
      // folder.
      EnvironmentStats stats = EnvironmentStats.FromHost();

      foreach (SpecialFolder sf in asfSnapshotDirectories)
      {
        try
        {
          // A folder that does not resolve on this host yields null or empty and is skipped
          // silently.
          String sPath = PathReplacer.GetSpecialFolder(sf, false);

          if (String.IsNullOrEmpty(sPath))
            continue;

          switch (sf)
          {
            // System and both ProgramFiles entries are recorded only on x64 or Arm64 hosts and are
            // skipped entirely on other architectures; like the group below they are added with
            // false.
            case SpecialFolder.System:
            case SpecialFolder.ProgramFilesCommon:
            case SpecialFolder.ProgramFiles:
              if (stats.Architecture != OSArchitecture.x64 && stats.Architecture != OSArchitecture.Arm64)
              {
                continue;
              }

              Trace.WriteLine(String.Format("Adding snapshot folder map for {0} to '{1}'", sf, sPath));

              config.Layers["Default"].SnapshotDirectories.AddSnapshotDirectory(sf, sPath, false);
              
              break;
            // These five are added with false and, unlike the other branches, without a trace
            // line.
            case SpecialFolder.OS:
            case SpecialFolder.SysDrive:
            case SpecialFolder.AppData:
            case SpecialFolder.AppDataLocal:
            case SpecialFolder.AppDataLocalLow:

              config.Layers["Default"].SnapshotDirectories.AddSnapshotDirectory(sf, sPath, false);
              break;
            default:
              Trace.WriteLine(String.Format("Adding snapshot folder map for {0} to '{1}'", sf, sPath));

              config.Layers["Default"].SnapshotDirectories.AddSnapshotDirectory(sf, sPath, true);
              break;
          }
        }
        catch (Exception ex)
        {
          // A failure on one folder is logged, and the loop carries on with the next.
          Trace.WriteLine(String.Format("Exception while resolving snapshot folder {0}: {1}", sf, ex));
        }
      }
    }

    /// <summary>
    /// Registry nodes ignore the destination path, and value nodes also take no progress object.
    /// </summary>
    private bool _PopulateFromHost(
      VirtualNode node
      , String sDestinationPath
      , CaseInsensativeHashSet hshExceptionPaths
      , Progress progress
      , int iProgressDepth
    )
    {
      if (node is VirtualFileNode)
      {
        return this._PopulateFromHost(node as VirtualFileNode, sDestinationPath, hshExceptionPaths, progress, iProgressDepth);
      }
      if (node is VirtualDirNode)
      {
        return this._PopulateFromHost(node as VirtualDirNode, sDestinationPath, hshExceptionPaths, progress, iProgressDepth);
      }
      if (node is VirtualValueNode)
      {
        return this._PopulateFromHost(node as VirtualValueNode, hshExceptionPaths);
      }
      if (node is VirtualKeyNode)
      {
        return this._PopulateFromHost(node as VirtualKeyNode, hshExceptionPaths, progress);
      }

      // The public wrapper catches this and reports false.
      throw new ArgumentException("Unknown node type", "node");
    }

    /// <summary>
    /// Hidden directories count as success without touching the host. A pattern node is replaced by
    /// concrete siblings for matching host subdirectories of its parent, each taking the pattern's
    /// Isolation, Hide, NoSync and ReadOnly. Each sibling's destination sits beside the pattern's
    /// own: for a destination of D:\out\App* and a match App1, the target is D:\out\App1.
    /// </summary>
    private bool _PopulateFromHost(
      VirtualDirNode node
      , String sDestinationPath
      , CaseInsensativeHashSet hshExceptionPaths
      , Progress progress
      , int iProgressDepth
    )
    {
      Trace.WriteLine(String.Format("Harvesting directory '{0}'", node.GetFullPath()));
      if (node.Isolation == VirtualNodeIsolation.Hide)
      {
        Trace.WriteLine("Directory hidden, skipping");

        return true;
      }

      // Concrete directory nodes mapped to their destination; a null destination means nothing is
      // copied.
      Dictionary<VirtualDirNode, string> virtualNodeDestinations = new Dictionary<VirtualDirNode, string>();

      if (!node.IsPatternNode)
      {
        virtualNodeDestinations.Add(node, sDestinationPath);
      }
      else
      {
        String sTargetDir = null;
        if (!String.IsNullOrEmpty(sDestinationPath))
        {
          sTargetDir = LongFile.GetDirectoryName(sDestinationPath);
        }

        // Matches are looked up among the host subdirectories of the pattern node's parent.
        String sHostDir = PathReplacer.RevertPath(node.Parent.GetFullPath(), false);
        Trace.WriteLine(String.Format("Harvesting child directories in '{0}'", sHostDir));
        foreach (String sSubDir in _host.GetDirectories(sHostDir))
        {
          String sSubDirName = LongFile.GetFileName(sSubDir);

          if (!node.IsPatternMatch(sSubDirName))
          {
            Trace.WriteLine(String.Format("Directory '{0}' doesn't match node pattern", sSubDirName));

            continue;
          }

          VirtualDirNode virtualDir = node.Parent.GetDir(sSubDirName, true);

          // copy the rest of the node's properties to the target dir
          virtualDir.Isolation = node.Isolation;
          virtualDir.Hide = node.Hide;
          virtualDir.NoSync = node.NoSync;
          virtualDir.ReadOnly = node.ReadOnly;

          String sTargetSubDir = null;
          if (!String.IsNullOrEmpty(sTargetDir))
            sTargetSubDir = Path.Combine(sTargetDir, virtualDir.Name);

          virtualNodeDestinations.Add(virtualDir, sTargetSubDir);
        }

        // The pattern node leaves the tree once expanded; if nothing matched, only this removal
        // happens and the method returns false.
        node.RemoveSelf();
      }

      // Results are OR-ed, so one concrete directory succeeding makes the whole call true, and an
      // empty map yields false.
      bool success = false;
      foreach (KeyValuePair<VirtualDirNode, string> kvp in virtualNodeDestinations)
      {
        String sSourcePath = PathReplacer.RevertPath(kvp.Key.GetFullPath(), false);
        // Only fully isolated directories are harvested recursively; the others just take ReadOnly
        // and times from the host and, when copying, get an empty destination folder.
        if (kvp.Key.Isolation == VirtualNodeIsolation.Full)
        {
          success |= this._AddDirectoryContentsToNodeRecurse(kvp.Key, sSourcePath, kvp.Value, iProgressDepth, hshExceptionPaths, progress);
        }
        else
        {
          success |= this._CreateDestinationFolder(kvp.Key, sSourcePath, kvp.Value);
        }
      }

      return success;
    }

    /// <summary>
    /// Hidden files succeed without host access; otherwise the node's reverted full path is the
    /// host source.
    /// </summary>
    private bool _PopulateFromHost(
      VirtualFileNode node
      , String sDestinationPath
      , CaseInsensativeHashSet hshExceptionPaths
      , Progress progress
      , int iProgressDepth
    )
    {
      if (node.Isolation == VirtualNodeIsolation.Hide)
      {
        return true;
      }
      
      Trace.WriteLine(String.Format("Harvesting file '{0}'", node.GetFullPath()));

      String sSourcePath = PathReplacer.RevertPath(node.GetFullPath(), false);
      return this._AddFileToTargetConfig(
        node
        , sSourcePath
        , sDestinationPath
        , hshExceptionPaths
        , progress
      );
    }

    /// <summary>
    /// Returns false for an excluded path or one whose root differs from the tree root for the
    /// target architecture, and the caller then removes the node. iProgressDepth drops by one per
    /// level, so only the upper levels start a progress object here, while each file still starts
    /// its own.
    /// </summary>
    private bool _AddDirectoryContentsToNodeRecurse(
      VirtualDirNode node
      , String sPhysicalPath
      , String sDestinationPath
      , int iProgressDepth
      , CaseInsensativeHashSet hshExceptionPaths
      , Progress progress
    )
    {
      if (hshExceptionPaths.Contains(sPhysicalPath))
      {
        Trace.WriteLine(String.Format("Excluding harvest path '{0}'", sPhysicalPath));

        return false;
      }

      VirtualNode rootNode = node.GetRootNode();
      if (!PathReplacer.HasSameRoot(sPhysicalPath, node.Layer.Config.VirtualMachine.TargetArchitecture, rootNode))
      {
        return false;
      }

      Trace.WriteLine(String.Format("Adding directory contents for '{0}'", sPhysicalPath));


      // Without a destination every child destination is null too, so the whole subtree is
      // referenced in place.
      bool bLooksLikeTargetPath = !String.IsNullOrEmpty(sDestinationPath);
      bool success = false;

      try
      {
        // The host folder info must be readable, and the destination creatable, before any child
        // is visited; otherwise success stays false.
        if (this._CreateDestinationFolder(node, sPhysicalPath, sDestinationPath))
        {
          if (iProgressDepth > 0)
          {
            progress.StartObject(sPhysicalPath);
          }

          Trace.WriteLine("Adding file contents");

          foreach (String sPath in _host.GetFiles(sPhysicalPath))
          {
            String sFileName = LongFile.GetFileName(sPath);

            VirtualFileNode virtualFile = node.GetFile(sFileName, true);

            // Hidden child nodes stay in the tree but are not filled from the host.
            if (virtualFile.Isolation != VirtualNodeIsolation.Hide)
            {
              if (
                !this._AddFileToTargetConfig(
                  virtualFile
                  , sPath
                  , bLooksLikeTargetPath ? Path.Combine(sDestinationPath, virtualFile.Name) : null
                  , hshExceptionPaths
                  , progress
                )
              )
              {
                // failed to set its contents
                virtualFile.RemoveSelf();
              }
            }
            else
            {
              Trace.WriteLine(String.Format("File hidden '{0}'", sPath));
            }
          }

          Trace.WriteLine("Adding subdir contents");

          // Subdirectories recurse with depth one lower; a failed child is removed but does not
          // fail this directory.
          foreach (String sSubDir in _host.GetDirectories(sPhysicalPath))
          {
            VirtualDirNode virtualSubdir = node.GetDir(LongFile.GetFileName(sSubDir), true);

            if (virtualSubdir.Isolation != VirtualNodeIsolation.Hide)
            {
              if (
                !this._AddDirectoryContentsToNodeRecurse(
                  virtualSubdir
                  , sSubDir
                  , bLooksLikeTargetPath ? Path.Combine(sDestinationPath, virtualSubdir.Name) : null
                  , iProgressDepth - 1
                  , hshExceptionPaths
                  , progress
                )
              )
              {
                // failed to create a target dir, of failed to set its content
                virtualSubdir.RemoveSelf();
              }
            }
            else
            {
              Trace.WriteLine(String.Format("Directory hidden '{0}'", sSubDir));
            }
          }

          // Reached only after the folder step succeeded; failures of individual children do not
          // change it.
          success = true;
        }
      }
      catch (UserCancelledException ex)
      {
        // re-throw the framework's Cancel exception
        throw ex;
      }
      catch (Exception ex)
      {
        // Any other exception leaves success false, so the caller removes this node.
        Trace.WriteLine(String.Format("Exception while adding subdirs and files for '{0}': {1}", sPhysicalPath, ex));
      }

      return success;
    }

    /// <summary>
    /// With a destination, the host file is copied and hashed, the copy is tested for PE format,
    /// and the copy gets normalized attributes and the host times. Without one, the host file is
    /// only opened to prove it is readable, and the node points at it with no hash or PE flag. Both
    /// branches end by storing ReadOnly, System, created and modified on the node.
    /// </summary>
    private bool _AddFileToTargetConfig(
      VirtualFileNode node
      , String sSourcePath
      , String sDestinationPath
      , CaseInsensativeHashSet hshExceptionPaths
      , Progress progress
    )
    {
      // An excluded file reports false, so a recursive caller removes its node.
      if (hshExceptionPaths.Contains(sSourcePath))
      {
        Trace.WriteLine(String.Format("Exclude file '{0}'", sSourcePath));

        return false;
      }

      Trace.WriteLine(String.Format("Adding contents of file '{0}'", sSourcePath));

      bool success = false;

      // Every file starts a progress object, whatever the directory depth.
      progress.StartObject(sSourcePath);

      try
      {
        FileAttributes flAttributes;
        DateTime dtCreated, dtAccessed, dtModified;
        if (!String.IsNullOrEmpty(sDestinationPath))
        {
          // copy the file to the destination, adding it to the target dir
          // insure the directory's created
          LongFile.CreateDirectory(LongFile.GetDirectoryName(sDestinationPath));

          // copy the host file to the destination path
          HostFile hostFile = _host.CopyFileAndHash(sSourcePath, sDestinationPath);
          if (hostFile == null)
          {
            // Turned into an exception so the catch below logs it and the method returns false.
            throw new IOException(String.Format("Cannot copy '{0}' to '{1}'", sSourcePath, sDestinationPath));
          }

          // determine if target file is a PE
          bool isPEFile;

          // The PE test reads the copied file, not the host source.
          using (LongFileStream sourceStream = LongFile.Open(sDestinationPath, FileMode.Open))
          {
            isPEFile = PE.IsPE(sourceStream);
          }

          // get host file attributes
          flAttributes = hostFile.Info.Attributes;

          dtCreated = hostFile.Info.Created;
          dtModified = hostFile.Info.LastModified;

          // normalized and locally set attributes - the ReadOnly, Hidden and System attributes are not set on the harvested file
          FileAttributes normalizedFileAttributes = flAttributes & (~(FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System));

          // For example, host attributes of ReadOnly and Archive leave only Archive on the copy,
          // while node.ReadOnly below is still set from the unnormalized host value.
          LongFile.SetAttributes(sDestinationPath, normalizedFileAttributes);
          // The last access time goes onto the copy only; the node stores just created and
          // modified.
          LongFile.SetFileTimes(sDestinationPath, hostFile.Info.Created, hostFile.Info.LastAccess, hostFile.Info.LastModified);
          
          // set the file proxy info
          node.SetSourcePath(sDestinationPath, hostFile.Hash, isPEFile);
        }
        else
        {
          // just try to read the host file - don't need a hash or stream in this scenario
          using (LongFile.OpenRead(sSourcePath))
          {
          }

          // file open was sucessful - call set path on the node
          node.SetSourcePath(sSourcePath, null, null);

          // get host file attributes
          flAttributes = LongFile.GetAttributes(sSourcePath);

          // dtAccessed is read but not used afterwards.
          LongFile.GetFileTimes(sSourcePath, out dtCreated, out dtAccessed, out dtModified);
        }

        // set the node attributes
        node.ReadOnly = (flAttributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly;
        node.SystemFile = (flAttributes & FileAttributes.System) == FileAttributes.System;
        node.Created = dtCreated;
        node.Modified = dtModified;

        success = true;
      }
      catch (Exception ex)
      {
        Trace.WriteLine(String.Format("Exception while adding file contents '{0}' to '{1}': {2}", sSourcePath, sDestinationPath, ex));
      }

      return success;
    }

    /// <summary>
    /// Returns false without side effects when the host directory info cannot be read. Otherwise
    /// the node takes ReadOnly and times from the host, and when copying, a missing destination
    /// folder is created and stamped with the host times.
    /// </summary>
    private bool _CreateDestinationFolder(VirtualDirNode node, String sSourcePath, String sDestinationPath)
    {
      bool bShouldCopy = !String.IsNullOrEmpty(sDestinationPath);

      HostFileInfo hostInfo = _host.GetDirectoryInfo(sSourcePath);

      if (hostInfo == null)
      {
        Trace.WriteLine(String.Format("Failed to get directory info for '{0}'", sSourcePath));

        return false;
      }

      node.ReadOnly = (hostInfo.Attributes & FileAttributes.ReadOnly) != 0;

      if (
        bShouldCopy && !LongFile.DirectoryExists(sDestinationPath) && !LongFile.CreateDirectory(sDestinationPath)
      )
      {
        // The Win32 error is raised as an exception that reaches the nearest caller's catch, where
        // it is logged and reported as false.
        Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
      }

      node.Created = hostInfo.Created;
      node.Modified = hostInfo.LastModified;
      if (bShouldCopy)
      {
        LongFile.SetFileTimes(sDestinationPath, hostInfo.Created, hostInfo.LastAccess, hostInfo.LastModified);
      }

      return true;
    }

    /// <summary>
    /// Before anything else the node's name is corrected to the host spelling. Enumeration is
    /// skipped only when this node's own path is already mapped, so a key missing on the host
    /// causes its parent to be enumerated again on each call. Only fully isolated keys are
    /// harvested, and pattern keys are expanded into matching host subkeys first.
    /// </summary>
    private bool _PopulateFromHost(
      VirtualKeyNode node
      , CaseInsensativeHashSet hshExceptionPaths
      , Progress progress
    )
    {
      // The parent is converted back to a native registry path for host calls, while the cache
      // keys below use the tokenized form.
      String parentKeyPath = _GetUntokenizedRegKeyPath(node.Parent.GetFullPath());

      if (!_registryKeyNames.ContainsKey(node.GetFullPath()))
      {
        Trace.WriteLine(String.Format("Enumerating subkeys for '{0}'", parentKeyPath));
        IEnumerable<String> allChildKeys = _host.GetSubKeyNames(parentKeyPath);
        _registrySubkeyNames[parentKeyPath] = allChildKeys;
        if (allChildKeys != null)
        {
          foreach (String childKey in allChildKeys)
          {
            // The map key takes the same form as node.GetFullPath(), so a node named myapp under a
            // parent whose host subkey is MyApp is renamed to MyApp.
            String testForMapping = node.Parent.GetFullPath() + "\\" + childKey;
            _registryKeyNames[testForMapping] = childKey;
          }
        }
      }
      String actualValueName;
      if (_registryKeyNames.TryGetValue(node.GetFullPath(), out actualValueName))
      {
        node.Name = actualValueName;
      }

      // Keys that are not fully isolated still get the rename above but are not read.
      if (node.Isolation != VirtualNodeIsolation.Full)
      {
        Trace.WriteLine(
          String.Format(
            "Skipping key '{0}' because is {1} isolation"
            , node.GetFullPath()
            , node.Isolation
          )
        );
        return true;
      }

      Trace.WriteLine(String.Format("Harvesting key '{0}'", node.GetFullPath()));

      // get all nodes that will contain this registry key
      List<VirtualKeyNode> matchingKeyNodes = new List<VirtualKeyNode>();
      if (!node.IsPatternNode)
      {
        matchingKeyNodes.Add(node);
      }
      else
      {
        // Reuses the subkey names cached for the parent, which are filled when that parent is
        // enumerated.
        IEnumerable<String> allChildKeys = _registrySubkeyNames[parentKeyPath];
        if (allChildKeys != null)
        {
          foreach (String childKey in allChildKeys)
          {
            if (!node.IsPatternMatch(childKey))
            {
              Trace.WriteLine(String.Format("Skipping subkey '{0}', doesn't match pattern", childKey));
              continue;
            }

            VirtualKeyNode regKeyNode = node.Parent.GetKey(childKey, true);
            // copy the rest of the node's properties to the added node
            regKeyNode.Isolation = node.Isolation;
            matchingKeyNodes.Add(regKeyNode);
          }
        }

        // The pattern node is removed once its matching siblings have been added.
        node.RemoveSelf();
      }

      // generate the contents for each matching node
      bool success = false;
      // Each concrete key starts a progress object and is filled recursively; success holds the
      // result of the last key in the list, and false when the list is empty.
      foreach (VirtualKeyNode regKeyNode in matchingKeyNodes)
      {
        String regKeyPath = _GetUntokenizedRegKeyPath(regKeyNode.GetFullPath());

        progress.StartObject(PathReplacer.RevertKeyPath(regKeyPath));
        success = this._AddRegKeyToNodeRecurse(regKeyNode, regKeyPath, hshExceptionPaths, progress);
      }

      return success;
    }

    /// <summary>
    /// Only fully isolated values are read, and the others succeed untouched. A missing host value
    /// gives false, and exceptions are logged and rethrown to the public wrapper.
    /// </summary>
    private bool _PopulateFromHost(VirtualValueNode node, CaseInsensativeHashSet hshExceptionPaths)
    {
      if (node.Isolation != VirtualNodeIsolation.Full)
      {
        Trace.WriteLine(
          String.Format("Excluding path '{0}' because {1} isolation", node.GetFullPath(), node.Isolation)
        );
        return true;
      }

      Trace.WriteLine(String.Format("Harvesting value '{0}'", node.GetFullPath()));

      bool success = false;
      try
      {
        String sKeyPath = _GetUntokenizedRegKeyPath(node.Parent.GetFullPath());
        // The value name may hold tokens, so it is reverted to host form before the lookup.
        String sValueName = PathReplacer.RevertAllPath(node.Name, false);

        // When the first name tuple has bit 4 set, the value is looked up by the short form of its
        // name; if that conversion fails, the long name is kept.
        if(node.NamePathInformationTuples.Length > 0 && (node.NamePathInformationTuples[0] & 4) == 4)
        {
          StringBuilder shortPath = new StringBuilder(260);
          if (GetShortPathName(sValueName, shortPath, (uint)shortPath.Capacity) == 0)
          {
            Trace.WriteLine(String.Format("Error resolving the short path value name of '{0}\\{1}' ({2}), falling back on normal path", node.Parent.GetFullPath(), sValueName, Marshal.GetLastWin32Error()));
          }
          else
          {
            sValueName = shortPath.ToString();
          }
        }
        

        HostValue value;
        value = _host.GetValue(sKeyPath, sValueName);

        if (value != null)
        {
          success = this.SetRegKeyValueOnNode(node, sKeyPath, value, hshExceptionPaths);
        }
      }
      catch (Exception ex)
      {
        Trace.WriteLine(String.Format("Exception while harvesting value '{0}': {1}", node.GetFullPath(), ex));
        throw;
      }

      return success;
    }

    /// <summary>
    /// Values are read first, then subkeys. Success becomes true when either list can be read, even
    /// if individual entries are dropped. Exceptions while reading either list are logged and
    /// rethrown; failures on a single subkey other than cancellation are logged and that subkey is
    /// skipped.
    /// </summary>
    private bool _AddRegKeyToNodeRecurse(
      VirtualKeyNode node
      , String regKeyPath
      , CaseInsensativeHashSet hshExceptionPaths
      , Progress progress
    )
    {
      String sPath = regKeyPath;

      if (hshExceptionPaths.Contains(sPath))
      {
        Trace.WriteLine(String.Format("Exclude path '{0}'", sPath));

        return false;
      }

      Trace.WriteLine(String.Format("Add contents for key '{0}'", regKeyPath));

      // add the key's values
      Trace.WriteLine("Add values");
      bool success = false;
      try
      {
        IEnumerable<HostValue> values = _host.GetValues(regKeyPath);
        if (values != null)
        {
          success = true;
          foreach(HostValue value in values)
          {
            // Cancellation is checked once per value, so a large key can still be aborted.
            progress.CheckAbort();
            String sVirtualName = value.Name;

            int[] pathInformation;
            // The value name is tokenized for the virtual tree, and the path information it yields
            // is handed to the new node.
            String tokenizedValueName = PathReplacer.ReplacePath(sVirtualName, out pathInformation);

            // there's already an override key - skip this one or we'll throw an exception
            if (node.Items.Get(tokenizedValueName) != null)
            {
              continue;
            }
            
            VirtualValueNode valueNode = node.GetValue(tokenizedValueName, true, pathInformation);
            if (valueNode.Isolation != VirtualNodeIsolation.Hide)
            {
              // A value that is excluded or of an unsupported type has its node removed.
              if (!this.SetRegKeyValueOnNode(valueNode, regKeyPath, value, hshExceptionPaths))
              {
                // failed to set its contents, remove the node
                valueNode.RemoveSelf();
              }
            }
            else
            {
              Trace.WriteLine(String.Format("Excluding value '{0}' as is hidden", valueNode.GetFullPath()));
            }
          }
        }
      }
      catch (Exception ex)
      {
        Trace.WriteLine(String.Format("Exception while adding values for '{0}': {1}", regKeyPath, ex));
        
        throw;
      }

      // add the key's subkeys
      Trace.WriteLine("Add subkeys");
      try
      {
        IEnumerable<String> subkeys = _host.GetSubKeyNames(regKeyPath);
        if (subkeys != null)
        {
          success = true;
          foreach(String subkey in subkeys)
          {
            try
            {
              VirtualKeyNode virtualSubkey = node.GetKey(subkey, true);
              if (virtualSubkey.Isolation != VirtualNodeIsolation.Hide)
              {
                // Subkey paths stay in native form by appending the host subkey name to this key's
                // native path.
                String regSubkeyPath = regKeyPath + "\\" + subkey;

                // False from the recursion (excluded path or unreadable lists) removes the subkey
                // node.
                if (!this._AddRegKeyToNodeRecurse(virtualSubkey, regSubkeyPath, hshExceptionPaths, progress))
                {
                  // failed to add the sub key or the contents, remove node
                  virtualSubkey.RemoveSelf();
                }
              }
              else
              {
                Trace.WriteLine(String.Format("Excluding subkey '{0}' as is hidden", virtualSubkey.GetFullPath()));
              }
            }
            catch(UserCancelledException ex)
            {
              throw ex;
            }
            catch (Exception ex)
            {
              Trace.WriteLine(String.Format("Exception while adding subkey '{0}': {1}", subkey, ex));
            }
          }
        }
      }
      catch(Exception ex)
      {
        Trace.WriteLine(String.Format("Exception while adding subkeys for '{0}': {1}", regKeyPath, ex));

        throw;
      }

      return success;
    }

    /// <summary>
    /// Converts one host value into the node's typed property. Exclusion is checked against the
    /// native parent path plus the value name. Strings and each multi-string element are tokenized,
    /// with their path information stored alongside. ExpandString data goes to ExpandStringValue
    /// and other strings to StringValue. Unrecognized types and exceptions give false.
    /// </summary>
    public bool SetRegKeyValueOnNode(
      VirtualValueNode node
      , String parentKeyPath
      , HostValue value
      , CaseInsensativeHashSet hshExceptionPaths
    )
    {
      String keyValuePath = parentKeyPath + '\\' + value.Name;
      if (hshExceptionPaths.Contains(keyValuePath))
      {
        Trace.WriteLine(String.Format("Excluding value '{0}'", keyValuePath));

        return false;
      }

      bool success = true;
      try
      {
        Object keyValue = value.Value;
        if (keyValue is String)
        {
          int[] nameInformation;
          String tokenizedValue = PathReplacer.ReplacePath((String)keyValue, out nameInformation);
          if(value.Kind == RegistryValueKind.ExpandString)
          {
            node.ExpandStringValue = tokenizedValue;
          }
          else
          {
            node.StringValue = tokenizedValue;
          }
          node.PathInformationTuples = nameInformation;
        }
        else if (keyValue is String[])
        {
          // The cast does not copy the array, so tokenized elements replace the originals inside
          // the array held by value.
          String[] modifiedStringVal = (String[])keyValue;
          int[][] stringArrayInformation = new int[modifiedStringVal.Length][];
          for (int i = 0; i < modifiedStringVal.Length; ++i )
          {
            modifiedStringVal[i] = PathReplacer.ReplacePath((String)modifiedStringVal[i], out stringArrayInformation[i]);
          }
          node.StringArrayValue = modifiedStringVal;
          node.PathInformationTuplesArray = stringArrayInformation;
        }
        else if (keyValue is Int32)
        {
          // The bits are reinterpreted as unsigned: in the default unchecked context an Int32 of
          // -1 becomes 4294967295.
          node.UInt32Value = (UInt32)(Int32)keyValue;
        }
        else if (keyValue is Int64)
        {
          node.UInt64Value = (UInt64)(Int64)keyValue;
        }
        else if (keyValue is Byte[])
        {
          node.BlobValue = (Byte[])keyValue;
        }
        else
        {
          success = false;
        }
      }
      catch (Exception ex)
      {
        Trace.WriteLine(String.Format("Exception while retrieving key value '{0}': {1}", keyValuePath, ex));
        success = false;
      }

      return success;
    }

    private static String _GetUntokenizedRegKeyPath(String tokenizedPath)
    {
      // Tokens are reverted, the path is split at the first separator, and only the root segment
      // is mapped to its native registry name. For ROOT\Software\X the result is the native form
      // of ROOT followed by \Software\X, and a path with no separator yields just the mapped root.
      tokenizedPath = PathReplacer.RevertKeyPath(tokenizedPath);

      int iKeyValueStart = tokenizedPath.IndexOf(Path.DirectorySeparatorChar);
      String sKeyNameRoot = (iKeyValueStart == -1) ? tokenizedPath : tokenizedPath.Substring(0, iKeyValueStart);

      String sKeyValuePath = (iKeyValueStart == -1) ? String.Empty : tokenizedPath.Substring(iKeyValueStart);

      String regRoot = PathReplacer.GetNativeRegPathFromVirtual(sKeyNameRoot);

      return regRoot + sKeyValuePath;
    }
  }
}
