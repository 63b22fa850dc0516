/*
 * Records the file, registry and environment-variable changes made while an application is set up,
 * and turns them into a saved virtualization configuration. Callers must use the members in order:
 * StartCapture, then StopCapture, then FinalizeCapture, then GetCapturedPathsForProcess or
 * Harvest. Those last two, and the Settings and CapturedProcesses properties, throw until
 * FinalizeCapture has succeeded. Harvest filters the monitor items by the chosen processes and
 * builds a recipe Configuration through _CreateRecipe and the recursive node helpers. It then runs
 * the harvester over that recipe and writes the result to the destination folder. One Progress
 * instance is shared by every phase, and its CheckAbort calls are where a cancellation can
 * interrupt the work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Braretro.Common.Utility;
using TelvoVex.Common.Harvest;
using TelvoVex.Common.Logging;
using TelvoVex.Common.Snapshot;
using PelvaZa.Config;

namespace TelvoVex.Common.Capture
{
   public class Capturer : IDisposable
   {
      /// <summary>
      /// Name of the final configuration written into the destination folder; Harvest returns its
      /// full path.
      /// </summary>
      public const string DefaultConfigFilename = "Capture.xappl";

      public Progress Progress { get { return _progress; } }
      /// <summary>
      /// _settings is only loaded inside FinalizeCapture, so reading it earlier would expose null.
      /// </summary>
      public SnapshotSettings Settings { get { if (!_captureFinalized) throw new InvalidOperationException("Cannot get settings if capture has not been finalized."); return _settings; } }
      /// <summary>
      /// _processes is a deferred Union, so each enumeration walks both monitors' process sequences
      /// again and drops duplicate names.
      /// </summary>
      public IEnumerable<string> CapturedProcesses { get { if (!_captureFinalized) throw new InvalidOperationException("Cannot get captured processes if capture has not been finalized."); return _processes; } }

      /// <summary>
      /// Only builds the collaborators, all sharing one logger; nothing is monitored or snapshotted
      /// until StartCapture runs.
      /// </summary>
      public Capturer(string destinationPath, SnapshotLogManager logger)
      {
         _destinationPath = destinationPath;
         _progress = new Progress(true);
         _logger = logger;
         _host = new NativeHost(_logger);
         _fileMonitor = new FileMonitor(_logger);
         _regMonitor = new RegistryMonitor(_logger);
         _beforeSnapEnvVar = new EnvVarSnapshot(_logger, _progress);
      }

      /// <summary>
      /// Capture needs both monitors, so one unsupported monitor makes the whole capture
      /// unsupported.
      /// </summary>
      public static bool IsSupported()
      {
         return FileMonitor.IsSupported() && RegistryMonitor.IsSupported();
      }

      public void StartCapture()
      {
         try
         {
            // The before snapshot is taken ahead of starting the monitors, so the
            // environment-variable delta computed later compares against the state before any
            // setup ran.
            _progress.StartMarqueePhase("Starting capture...");

            // Take before snapshots
            _beforeSnapEnvVar.TakeSnapshot(_host);

            // Start monitors
            try
            {
               _fileMonitor.Start();
               _regMonitor.Start();
            }
            catch (COMException e)
            {
               // Orphan sessions are stopped and the monitors started again only once; if the
               // retry throws, that exception propagates out through the outer handler.
               if (e.HResult == unchecked((int)0x800705AA))
               {
                  // Orphan trace session left behind by a process that could not stop it,
                  // e.g. when the process was killed in the middle of a capture.
                  _fileMonitor.StopSessionOrphans();
                  _regMonitor.StopSessionOrphans();
                  _fileMonitor.Start();
                  _regMonitor.Start();
               }
               else
                  throw;
            }

            _progress.StartMarqueePhase("Capturing system changes. Proceed with application setup and click Stop when finished.");
         }
         catch (Exception e)
         {
            // Logged and rethrown with the original stack, so the caller still sees the failure.
            _logger.Trace(LogManager.TraceLevel.Critical, "Exception while starting capture: {0}", e);
            throw;
         }
      }

      /// <summary>
      /// Only halts monitoring; the recorded activity stays in the monitors for FinalizeCapture to
      /// read.
      /// </summary>
      public void StopCapture()
      {
         try
         {
            _progress.CurrentAction = "Stopping capture...";
            _fileMonitor.Stop();
            _regMonitor.Stop();
         }
         catch (Exception e)
         {
            _logger.Trace(LogManager.TraceLevel.Critical, "Exception while ending capture: {0}", e);
            throw;
         }
      }

      public void FinalizeCapture()
      {
         try
         {
            // An abort requested while the user was running setup stops here, before any snapshot
            // or settings work.
            _progress.CheckAbort();
            _progress.StartMarqueePhase("Finalizing capture...");

            // Take after snapshots
            _afterSnapEnvVar = new EnvVarSnapshot(_logger, _progress);
            // A new instance holds the after state; _CreateRecipe later diffs it against
            // _beforeSnapEnvVar.
            _afterSnapEnvVar.TakeSnapshot(_host);

            // Get the host stats
            _envStats = EnvironmentStats.FromHost();

            // Load settings
            _settings = new SnapshotSettings(_logger);
            // Settings are loaded from the host statistics, so EnvironmentStats.FromHost must run
            // first.
            _settings.Load(_envStats);

            // Look for processes spawned by app which have associated recorded activity
            _processes = _fileMonitor.GetCapturedProcesses().Union(_regMonitor.GetCapturedProcesses());
            _logger.Trace(LogManager.TraceLevel.Status, "Captured processes:\n{0}", string.Join("\n", _processes));

            // Set only after every step above succeeds; a failure leaves it false, so the guarded
            // members keep throwing.
            _captureFinalized = true;
         }
         catch (Exception e)
         {
            _logger.Trace(LogManager.TraceLevel.Critical, "Exception while finalizing capture: {0}", e);
            throw;
         }
      }

      /// <summary>
      /// Uses the same filtering as Harvest but with no error handler; file paths come first, then
      /// registry paths, and duplicates are not removed.
      /// </summary>
      public IEnumerable<string> GetCapturedPathsForProcess(IEnumerable<string> processes)
      {
         if (!_captureFinalized)
            throw new InvalidOperationException("Cannot get captured paths if capture has not been finalized.");

         var fsItems = _fileMonitor.GetCapturedItems(processes, _settings, null);
         var regItems = _regMonitor.GetCapturedItems(processes, _settings, null);
         return fsItems.Concat(regItems).Select(i => i.Path);
      }

      /// <summary>
      /// Returns the full path of the saved configuration; on failure the exception is logged and
      /// rethrown.
      /// </summary>
      public string Harvest(IEnumerable<string> processes, EventHandler<CaptureErrorEventArgs> errorHandler)
      {
         if (!_captureFinalized)
            throw new InvalidOperationException("Cannot harvest if capture has not been finalized.");

         try
         {
            _logger.Trace(LogManager.TraceLevel.Status, "Capturing processes:\n{0}", string.Join("\n", processes));

            _progress.StartMarqueePhase("Processing filesystem changes");
            _logger.Trace(LogManager.TraceLevel.Status, "Processing filesystem changes");
            string filename = Path.Combine(_destinationPath, "fs.json");
            // This sequence is enumerated by Count, again by the debug dump and again when the
            // recipe is built.
            var fsItems = _fileMonitor.GetCapturedItems(processes, _settings, errorHandler);
            _logger.Trace(LogManager.TraceLevel.Status, "Processing {0} filesystem items", fsItems.Count());
            // The JSON dump is written only when the logger's level is at or beyond Debug.
            if (LogManager.TraceLevel.Debug <= _logger.Level)
               MonitorItem.WriteToFile(filename, fsItems);

            _progress.CheckAbort();


            _progress.StartMarqueePhase("Processing registry changes");
            _logger.Trace(LogManager.TraceLevel.Status, "Processing registry changes");
            filename = Path.Combine(_destinationPath, "reg.json");
            var regItems = _regMonitor.GetCapturedItems(processes, _settings, errorHandler);
            _logger.Trace(LogManager.TraceLevel.Status, "Processing {0} registry items", regItems.Count());
            if (LogManager.TraceLevel.Debug <= _logger.Level)
               MonitorItem.WriteToFile(filename, regItems);

            _progress.CheckAbort();

            // Create a recipe based on our monitor lists
            var items = fsItems.Concat(regItems);
            // File and registry items are merged into one recipe; _CreateRecipe sorts them by
            // path.
            Configuration recipe = _CreateRecipe(items);

            // Save recipe for diagnostic purposes
            if (LogManager.TraceLevel.Debug <= _logger.Level)
            {
               // This copy holds the recipe before harvesting, so it can be compared with the
               // final Capture.xappl.
               string recipePath = Path.Combine(_destinationPath, "Recipe.xappl");
               recipe.Save(recipePath);
            }


            // ####################### HARVEST ######################
            _logger.Trace(LogManager.TraceLevel.Status, "Starting harvest");
            string configFilename = Path.Combine(_destinationPath, DefaultConfigFilename);

            Harvester harvester = new Harvester(_logger);
            // The root directory is set to the destination folder before harvesting and before the
            // final save.
            recipe.SetConfigurationRootDirPath(_destinationPath);

            // Handle harvest & populate related settings here:
            harvester.RecipeGuidedHarvest(_host, recipe, false, true, new HostPopulator(_host), _settings.ExcludedPaths,
               _settings.FileIsolationOverrides, _settings.RegistryIsolationOverrides, _envStats, _progress, false);

            // ################# END HARVEST ######################


            // Save configuration to destinationPath
            _logger.Trace(LogManager.TraceLevel.Status, "Saving configuration");
            // The same recipe object, now filled in by the harvester, overwrites any earlier file
            // of this name.
            recipe.Save(configFilename);

            // Reached only on success; an exception skips ending the progress.
            _progress.End();
            return configFilename;
         }
         catch (Exception e)
         {
            _logger.Trace(LogManager.TraceLevel.Critical, "Exception while harvesting changes: {0}", e);
            throw;
         }
      }

      /// <summary>
      /// Items are sorted by path so that a parent, whose path is a prefix, comes before its
      /// children. A parent is then created with its own created and container flags before a
      /// child's recursion would add it as a plain directory or key.
      /// </summary>
      private Configuration _CreateRecipe(IEnumerable<MonitorItem> items)
      {
         var recipe = new Configuration();

         // Settings to minimize Harvest and Populate timing requirements
         recipe.VirtualMachine.TargetArchitecture = ArchitectureConverter.CurrentArchitecture;
         // Regenerating setup is turned on as one of the settings meant to shorten harvest and
         // populate time.
         recipe.HarvestSettings.RegenSetup = true;

         _progress.StartMarqueePhase("Preparing harvest");
         _logger.Trace(LogManager.TraceLevel.Status, "Preparing harvest");
         VirtualFilesystem fs = recipe.Layers.DefaultLayer.Filesystem;
         VirtualRegistry reg = recipe.Layers.DefaultLayer.Registry;

         foreach (var item in items.OrderBy(s => s.Path).ToList())
         {
            switch (item.Type)
            {
               case MonitorItem.ItemType.File:
               case MonitorItem.ItemType.Folder:
                  string virtualPath = PathReplacer.ReplacePath(item.Path);
                  // ReplacePath yields an '@'-prefixed token path only for roots it recognizes;
                  // any other result is skipped and not added.
                  if (!virtualPath.StartsWith("@"))
                  {
                     // Must be a secondary filesystem - may belong in streaming group.
                     _logger.Trace(LogManager.TraceLevel.Medium, "Path unable to be converted to virtual path, skipping: {0}", item.Path);
                     continue;
                  }
                  _AddFsNodeToRecipe(_settings, _logger, _progress, fs, item.Path, virtualPath, item.IsContainer, item.IsCreated);
                  break;

               case MonitorItem.ItemType.Key:
               case MonitorItem.ItemType.Value:

                  // A native key path is first mapped to a virtual registry path, then its root is
                  // replaced by a token.
                  string subkeypath = PathReplacer.ReplaceKeyPath(PathReplacer.GetVirtualRegPathFromNative(item.Path));
                  if (!subkeypath.StartsWith("@"))
                  {
                     // Must be a secondary hive - may belong in streaming group.
                     _logger.Trace(LogManager.TraceLevel.Medium, "Key path unable to be converted to virtual path, skipping: {0}", item.Path);
                     continue;
                  }
                  _AddRegNodeToRecipe(_settings, _logger, _progress, reg, item.Path, subkeypath, item.ValueName, item.IsContainer, item.IsCreated);
                  break;
            }
         }

         _logger.Trace(LogManager.TraceLevel.Info, "Preparing env var changes");
         // Environment-variable changes between the two snapshots are written straight into the
         // recipe.
         _afterSnapEnvVar.ComputeDelta(_beforeSnapEnvVar, recipe);

         return recipe;
      }

      /// <summary>
      /// Returns whether nodes may still be added beneath this path: false when the path is
      /// excluded, when it or an ancestor ends up AllOrNothing, or when the parent chain could not
      /// be built.
      /// </summary>
      private static bool _AddFsNodeToRecipe(SnapshotSettings settings, LogManager logger, Progress progress, VirtualFilesystem fs, string nativePath, string virtualPath, bool isDirectory, bool isCreated)
      {
         progress.CheckAbort();

         // A path with no backslash is a bare root token; the recursion stops here and treats it
         // as open.
         if (!virtualPath.Contains('\\'))
            return true;

         // If parent dir doesn't exist, add it (which will add all its parents)
         string parentNativeDir = LongFile.GetDirectoryName(nativePath);
         string parentVirtualDir = LongFile.GetDirectoryName(virtualPath);
         VirtualDirNode parentNode = fs.GetDir(parentVirtualDir, false);
         if (parentNode == null)
         {
            // The parent recursion adds a missing directory as not created, so it gets HybridUpper
            // unless settings mark it an all-or-nothing root.
            if (!_AddFsNodeToRecipe(settings, logger, progress, fs, parentNativeDir, parentVirtualDir, true, false))
               return false;
         }
         else
         {
            // Not allowed to add overrides to aon roots
            if (parentNode.Isolation == VirtualNodeIsolation.AllOrNothing)
               return false;
         }

         // The exclusion check comes after the parents are ensured, so the parents of an excluded
         // path can still appear in the recipe.
         if (settings.ExcludedPaths.Contains(nativePath))
         {
            logger.Trace(LogManager.TraceLevel.Debug, "Path excluded: {0}", nativePath);
            return false;
         }

         VirtualNodeIsolation isolation = VirtualNodeIsolation.HybridUpper;
         // Files, created folders and configured roots become AllOrNothing. Only a pre-existing,
         // non-root directory keeps HybridUpper.
         if (!isDirectory || isCreated || settings.IsAllOrNothingRoot(nativePath, isDirectory))
            isolation = VirtualNodeIsolation.AllOrNothing;
         VirtualFsNode node = fs.GetNode(virtualPath, !isDirectory, true, isolation);

         // The existing node's isolation is checked rather than the requested one, so an
         // AllOrNothing node already in the tree also blocks its descendants.
         return node.Isolation != VirtualNodeIsolation.AllOrNothing;
      }

      /// <summary>
      /// Works like _AddFsNodeToRecipe for keys. For a value, nativeKeyPath is the key that holds
      /// it, so the "parent" checked below is that key itself.
      /// </summary>
      private static bool _AddRegNodeToRecipe(SnapshotSettings settings, LogManager logger, Progress progress, VirtualRegistry reg, string nativeKeyPath, string virtualKeyPath, string valueName, bool isKey, bool isCreated)
      {
         progress.CheckAbort();

         if (!virtualKeyPath.Contains('\\'))
            return true;

         // If parent key doesn't exist, add it (which will add all its parents)
         string parentNativeKey = nativeKeyPath;
         string parentVirtualKey = virtualKeyPath;
         // Only a key needs its parent computed; a value's containing key is the path already
         // given.
         if (isKey)
         {
            parentNativeKey = _GetParentKey(nativeKeyPath);
            parentVirtualKey = _GetParentKey(virtualKeyPath);
         }
         VirtualKeyNode parentNode = reg.GetKey(parentVirtualKey, false);
         if (parentNode == null)
         {
            // Recursion always passes isKey true and a null value name, so ancestors are added as
            // non-created keys.
            if (!_AddRegNodeToRecipe(settings, logger, progress, reg, parentNativeKey, parentVirtualKey, null, true, false))
               return false;
         }
         else
         {
            // Not allowed to add overrides to aon roots
            if (parentNode.Isolation == VirtualNodeIsolation.AllOrNothing)
               return false;
         }

         // If this is an ignored subkey, don't record the capture.
         if (settings.ExcludedPaths.Contains(nativeKeyPath))
         {
            logger.Trace(LogManager.TraceLevel.Debug, "Path excluded: {0}", nativeKeyPath);
            return false;
         }

         if (isKey)
         {
            VirtualNodeIsolation isolation = VirtualNodeIsolation.HybridUpper;
            if (isCreated || settings.IsAllOrNothingRoot(nativeKeyPath, isKey))
               isolation = VirtualNodeIsolation.AllOrNothing;
            // As with folders, the resulting node's isolation decides whether children may be
            // added.
            return reg.GetKey(virtualKeyPath, true, isolation).Isolation != VirtualNodeIsolation.AllOrNothing;
         }

         int[] traits;
         // The value name gets the same token replacement as paths; the traits it reports are
         // stored with the value.
         string virtualValueName = PathReplacer.ReplacePath(valueName, out traits);
         // The key already exists here, because a missing one was added by the recursion above,
         // which returned early on failure.
         reg.GetKey(virtualKeyPath, false).GetValue(virtualValueName, true, traits);
         return true;
      }

      /// <summary>
      /// Example: "A\B\C" gives "A\B"; a path with no backslash gives an empty string.
      /// </summary>
      private static string _GetParentKey(string nativeKeyPath)
      {
         int separator = nativeKeyPath.LastIndexOf('\\');
         return (0 <= separator) ? nativeKeyPath.Substring(0, separator) : string.Empty;
      }

      #region Internal data members

      private Progress _progress;
      private SnapshotSettings _settings;
      private IEnumerable<string> _processes;
      private FileMonitor _fileMonitor;
      private RegistryMonitor _regMonitor;
      private string _destinationPath;
      private SnapshotLogManager _logger;
      private NativeHost _host;
      /// <summary>
      /// Taken in StartCapture; _afterSnapEnvVar is taken in FinalizeCapture, and both are used by
      /// _CreateRecipe.
      /// </summary>
      private EnvVarSnapshot _beforeSnapEnvVar;
      private EnvVarSnapshot _afterSnapEnvVar;
      private EnvironmentStats _envStats;
      /// <summary>
      /// Set only by a successful FinalizeCapture.
      /// </summary>
      private bool _captureFinalized;
      #endregion

      #region IDisposable implementation

      /// <summary>
      /// Disposes the file monitor and the native host.
      /// </summary>
      public void Dispose()
      {
         _fileMonitor.Dispose();
         _host.Dispose();
      }
      #endregion
   }
}
