/*
 * Folds a set of named configurations into one common configuration, then moves content that every
 * resulting layer shares into the common configuration's first layer. MergeOperatingSystems loads
 * one configuration per OS, gives each of its layers an OS condition and passes them on;
 * MergeConfigs and FastMergeConfigs differ only in whether file sources are copied on disk.
 * _MergeConfigsInternal first moves startup files, then combines flags, VM minimums, exception
 * lists, DNS, scripts and shims, and appends a renamed copy of each layer before
 * _MergeLayersInternal runs. That second stage deduplicates filesystem and registry nodes, then
 * environment variables, services, shortcuts, ProgIds and extensions, using the first listed layer
 * as the source of candidates, and, when files are copied, copies each layer's file sources under
 * its own files path. File nodes count as equal by an MD5 of their source contents, computed with
 * one static hasher shared by every call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Braretro.Common.Utility;
using System.IO;
using System.Security.Cryptography;
using System.Linq;
using PelvaZa.Config.Properties;
using System.Diagnostics;

namespace PelvaZa.Config
{
    /// <summary>
    /// Holds only static members; the single static field is the hasher used for file comparisons.
    /// </summary>
    public class Merger : System.Object
    {
        /// <summary>
        /// Reused for every file hash in _CompareNodes rather than created per comparison; MD5
        /// output has a fixed length, so two hashes are compared byte by byte.
        /// </summary>
        private static MD5 _hash = MD5.Create();

        /// <summary>
        /// Returns without doing anything when osConfigPaths is null or empty; otherwise
        /// inheritedOses must be non-null, since it is queried for every key. The loaded
        /// configurations are merged with flags left alone, files copied and layer content
        /// deduplicated, and the finally block disposes them even when loading or merging throws,
        /// so configurations loaded before a failure are released as well.
        /// </summary>
        public static void MergeOperatingSystems(Progress status, Configuration configCommon, Dictionary<LayerOSCondition.OSValue, string> osConfigPaths, Dictionary<LayerOSCondition.OSValue, List<LayerOSCondition.OSValue>> inheritedOses)
        {
            if (osConfigPaths == null || osConfigPaths.Count == 0)
            {
                return;
            }
            List<Config.NamedConfiguration> configs = new List<Config.NamedConfiguration>();
            try
            {
                foreach (var os in osConfigPaths.Keys)
                {
                    // Progress is reported per OS before its file is loaded, so a load failure
                    // leaves the status on the OS that failed.
                    status.StartObject(string.Format("Loading {0} configuration", LayerOSCondition.GetOSValueString(os)));
                    var configOsSpecific = new Configuration();
                    configOsSpecific.Load(osConfigPaths[os]);
                    // The key OS always comes first, followed by the OSes listed for it in
                    // inheritedOses; for example, key A with inherited [B, C] gives every layer of
                    // A's configuration a condition matching A, B or C.
                    var oses = new List<LayerOSCondition.OSValue>();
                    oses.Add(os);
                    if (inheritedOses.ContainsKey(os))
                    {
                        oses.AddRange(inheritedOses[os]);
                    }
                    foreach (var layer in configOsSpecific.Layers)
                    {
                        _AddOSCondition(layer, oses);
                    }
                    // The configuration is named after its OS string, so its layers are later
                    // renamed with that string, spaces turned into hyphens.
                    configs.Add(new Config.NamedConfiguration(LayerOSCondition.GetOSValueString(os), configOsSpecific));
                }
                // Runs once, after every configuration has loaded; until then configCommon has not
                // been changed.
                _MergeConfigsInternal(status, configCommon, configs, false, true, true);
            }
            finally
            {
                foreach (var config in configs)
                {
                    ((Configuration)config).Dispose();
                }
            }
        }

        /// <summary>
        /// Changes layer.Condition in place, and an empty list leaves the layer untouched. Example:
        /// OSes [A, B] on a layer with condition C give AND(OR(A, B), C); a single OS on a layer
        /// that already has a condition still takes the OR-then-AND path, giving AND(OR(A), C).
        /// </summary>
        private static void _AddOSCondition(Layer layer, List<LayerOSCondition.OSValue> OSes)
        {
            if (OSes.Count == 0)
            {
                return;
            }
            // A single OS on a layer with no condition becomes a plain equality test. Otherwise
            // every OS equality is combined under one OR node, which is ANDed with any existing
            // condition, so the existing condition is kept as well.
            if (OSes.Count == 1 && (layer.Condition == null))
            {
                layer.Condition = new LayerOSCondition(LayerCondition.Operator.Equal, OSes.Single());
                return;
            }
            var osCondition = new LayerBoolCondition(LayerCondition.Operator.OR);
            foreach (var os in OSes)
            {
                osCondition.Conditions.Add(new LayerOSCondition(LayerCondition.Operator.Equal, os));
            }
            if (layer.Condition != null)
            {
                var andCondition = new LayerBoolCondition(LayerCondition.Operator.AND);
                andCondition.Conditions.Add(osCondition);
                // The OS test is added before the existing condition, so it is the first child of
                // the AND node.
                andCondition.Conditions.Add(layer.Condition);
                layer.Condition = andCondition;
                return;
            }
            layer.Condition = osCondition;
        }

        /// <summary>
        /// Copies file sources on disk as part of the merge; mergeFlags and layerContentDedupe pass
        /// straight through.
        /// </summary>
        public static void MergeConfigs(Progress status, Configuration commonConfig, List<Config.NamedConfiguration> configs, bool mergeFlags = false, bool layerContentDedupe = true)
        {
            _MergeConfigsInternal(status, commonConfig, configs, mergeFlags, true, layerContentDedupe);
        }


        /// <summary>
        /// Same merge as MergeConfigs with copyFiles false: CreateCopy and CopyNodeMembers receive
        /// true as their extra argument, and MoveFiles and the empty-container cleanup are skipped,
        /// although harvest action sources are still copied.
        /// </summary>
        public static void FastMergeConfigs(Progress status, Configuration commonConfig, List<Config.NamedConfiguration> configs, bool mergeFlags = false, bool layerContentDedupe = true)
        {
            _MergeConfigsInternal(status, commonConfig, configs, mergeFlags, false, layerContentDedupe);
        }

        /// <summary>
        /// status is checked first, and an empty configs list returns before anything is touched,
        /// so commonConfig is left as given. The named configurations are changed too: their
        /// startup file lists are emptied and config-sourced shim files are removed from them.
        /// </summary>
        private static void _MergeConfigsInternal(Progress status, Configuration commonConfig, List<Config.NamedConfiguration> configs, bool mergeFlags, bool copyFiles, bool layerContentDedupe)
        {
            if (status == null)
            {
                throw new ArgumentNullException("status");
            }

            if (!configs.Any())
            {
                return;
            }

            // merge and remove startup files and their shortcuts from non-common configs
            status.StartObject(Resources.StatusMergeStartupFiles);
            // Runs first; afterwards every named configuration's startup file list is empty.
            _MergeStartupFiles(commonConfig, configs);

            // bitwise OR the merged config's flags with each config's flags
            if (mergeFlags)
            {
                // Example: common flags 0x1 and configuration flags 0x2 and 0x4 give 0x7; a flag
                // set in any configuration ends up in the union passed to ApplyFlags, and none is
                // dropped.
                uint flags = 0;
                ulong antiFlags = 0;
                uint configFlags;
                ulong configAntiFlags;

                commonConfig.GetFlags(out configFlags, out configAntiFlags);
                flags |= configFlags;
                antiFlags |= configAntiFlags;

                foreach (Config.NamedConfiguration namedConfig in configs)
                {
                    namedConfig.Configuration.GetFlags(out configFlags, out configAntiFlags);
                    flags |= configFlags;
                    antiFlags |= configAntiFlags;
                }

                commonConfig.ApplyFlags(flags, antiFlags);
            }

            // Each minimum becomes the largest value among the named configurations, and the
            // common configuration's own values are replaced, not compared. Example: sandbox space
            // values 100 and 250 give 250; stack sizes all below zero give 0, and sandbox space
            // stays -1 only if every value is -1 or less.
            int minimumStackSize = 0;
            int minimumSandboxSpaceAvail = -1;
            foreach (Config.NamedConfiguration config in configs)
            {
                if (config.Configuration.VirtualMachine.MinimumSandboxSpaceAvail > minimumSandboxSpaceAvail)
                {
                    minimumSandboxSpaceAvail = config.Configuration.VirtualMachine.MinimumSandboxSpaceAvail;
                }

                if (config.Configuration.VirtualMachine.MinimumStackSize > minimumStackSize)
                {
                    minimumStackSize = config.Configuration.VirtualMachine.MinimumStackSize;
                }
            }

            commonConfig.VirtualMachine.MinimumSandboxSpaceAvail = minimumSandboxSpaceAvail;
            commonConfig.VirtualMachine.MinimumStackSize = minimumStackSize;

            // The NOI XML element isn't a collection, so above code duplicating list entries does not work.
            // Add the first config's NOI as the base, and the remaining confings' exception list items if needed.
            var firstConfig = (Configuration)configs.FirstOrDefault();
            // Only Enabled is taken from the first configuration; every configuration, the first
            // included, then has its exception list added below only if its Enabled equals this
            // value.
            if (firstConfig != null)
            {
                commonConfig.NamedObjectIsolation.Enabled = firstConfig.NamedObjectIsolation.Enabled;
            }

            // remove duplicate dns entries
            Dictionary<string, DnsEntry> dnsNameToObjectTable = new Dictionary<string, DnsEntry>();
            // Seeded with the common configuration's own entries, which must have distinct names
            // because Dictionary.Add throws on a repeated key; these entries win over any later
            // entry with the same name.
            foreach (DnsEntry entry in commonConfig.Dns)
            {
                dnsNameToObjectTable.Add(entry.Name, entry);
            }

            List<Layer> layers = new List<Layer>();
            // plonk all the collections from all the configs into the new legacy merged config
            foreach (Config.NamedConfiguration namedConfig in configs)
            {
                // this configuration has already been merged, so it is important to modify only the common
                // configuration and not this one

                status.StartObject(namedConfig.Name);

                Configuration config = namedConfig.Configuration;
                // Child process, external COM server and named object isolation exceptions are
                // each merged only when the setting they qualify agrees between the common and
                // this configuration; a mismatch drops that whole list with a trace warning, and
                // the Contains checks keep repeats out.
                ChildProcessVirtualization cpvCommon = commonConfig.VirtualMachine.ChildProcessVirtualization;
                ChildProcessVirtualization cpv = config.VirtualMachine.ChildProcessVirtualization;
                if (cpvCommon.SpawnVm == cpv.SpawnVm)
                {
                    foreach (var cpe in cpv.Exceptions)
                    {
                        if (!cpvCommon.Exceptions.Contains(cpe))
                        {
                            cpvCommon.AddException(cpe);
                        }
                    }
                }
                else
                {
                    Trace.WriteLine("WARNING: dropping child process exceptions because their enablement is not compatible");
                }
                


                if (cpvCommon.SpawnComServers == cpv.SpawnComServers)
                {
                    foreach (var ecsCommon in cpv.ExternalComServerExceptions)
                    {
                        if (!cpvCommon.ExternalComServerExceptions.Contains(ecsCommon))
                            cpvCommon.AddExternalComServerException(ecsCommon);
                    }
                }
                else
                {
                    Trace.WriteLine("WARNING: dropping external COM server exceptions because their enablement is not compatible");
                }

                if(commonConfig.NamedObjectIsolation.Enabled == config.NamedObjectIsolation.Enabled)
                {
                    foreach (var regex in config.NamedObjectIsolation.ExceptionList)
                    {
                        if (!commonConfig.NamedObjectIsolation.ExceptionList.Contains(regex))
                        {
                            commonConfig.NamedObjectIsolation.AddException(regex);

                        }
                    }
                }
                else
                {
                    Trace.WriteLine("WARNING: dropping named object isolation exceptions because their enablement is not compatible");
                }

                // Requirements are passed on without a repeat check here, so any deduplication is
                // left to AddRequirement.
                foreach (var req in config.Requirements.RequirementList)
                {
                    commonConfig.Requirements.AddRequirement(req);
                }

                // move dns entries - no repeat entires
                foreach (DnsEntry entry in config.Dns)
                {
                    // The first entry per name wins: common entries first, then configurations in
                    // list order.
                    if (!dnsNameToObjectTable.ContainsKey(entry.Name))
                    {
                        dnsNameToObjectTable.Add(entry.Name, entry);
                    }
                }

                // move disabled vm settings - no repeat entires
                foreach (var setting in config.DisabledVmSettings.List)
                {
                    commonConfig.DisabledVmSettings.AddDisabledVmSetting(setting);
                }

                // active directory
                if (!string.IsNullOrEmpty(config.ActiveDirectory.DomainPermissions) || !string.IsNullOrEmpty(config.ActiveDirectory.GroupPermissions))
                {
                    // Both values are copied as a pair whenever either is set, so a later
                    // configuration with only a domain value also replaces the group value with
                    // its own empty one; the last such configuration wins.
                    commonConfig.ActiveDirectory.DomainPermissions = config.ActiveDirectory.DomainPermissions;
                    commonConfig.ActiveDirectory.GroupPermissions = config.ActiveDirectory.GroupPermissions;
                }

                // startup and shutdown scripts
                // just overwrite current setting, since only one can be used at a time
                if (!string.IsNullOrEmpty(config.Scripts.StartupScriptPath))
                {
                    commonConfig.Scripts.StartupScriptPath = config.Scripts.StartupScriptPath;
                    // RunAsAdmin follows the last configuration that set either script, so it
                    // applies to both scripts in the merged result.
                    commonConfig.Scripts.RunAsAdmin = config.Scripts.RunAsAdmin;
                }
                if (!string.IsNullOrEmpty(config.Scripts.ShutdownScriptPath))
                {
                    commonConfig.Scripts.ShutdownScriptPath = config.Scripts.ShutdownScriptPath;
                    commonConfig.Scripts.RunAsAdmin = config.Scripts.RunAsAdmin;
                }

                // put shims in storage folder, rename using config name, then copy to new config
                VirtualDirNode startStorage = commonConfig.StartupShims.GetShimStorageFolder();
                foreach (Shim shim in config.StartupShims)
                {
                    // add shim's container dir - no dupes because shims not stored in fs
                    Shim newShim = commonConfig.StartupShims.Add(shim.SourcePath, shim.Parameter, shim.Architecture, shim.Type);

                    // copy the shim source
                    if (shim.IsConfigSourced)
                    {
                        // Only config-sourced shims carry a file inside their configuration; that
                        // file is relocated so the new shim no longer depends on the named
                        // configuration.
                        _MoveShimToCommonLocation(config, newShim, shim.SourceNode, startStorage);
                    }
                }

                VirtualDirNode shutStorage = commonConfig.ShutdownShims.GetShimStorageFolder();
                foreach (Shim shim in config.ShutdownShims)
                {
                    // add shim's container dir - no dupes because shims not stored in fs
                    Shim newShim = commonConfig.ShutdownShims.Add(shim.SourcePath, shim.Parameter, shim.Architecture, shim.Type);

                    // copy the shim source
                    if (shim.IsConfigSourced)
                    {
                        _MoveShimToCommonLocation(config, newShim, shim.SourceNode, shutStorage);
                    }
                }

                // add layers
                foreach (Layer layer in config.Layers)
                {
                    // The copy belongs to commonConfig; its second argument is true exactly when
                    // copyFiles is false.
                    Layer newLayer = layer.CreateCopy(commonConfig, !copyFiles);
                    // Example: layer Default from configuration "Windows 10" becomes
                    // Default_Windows-10; if that name is taken, the loop tries
                    // Default_Windows-10-2, then -3 and so on until no layer in commonConfig has
                    // the name.
                    string baseName = layer.Name + "_" + namedConfig.Name.Replace(' ', '-');
                    string newLayerName = baseName;
                    int index = 2;
                    while (commonConfig.Layers.Any(o => o.Name == newLayerName))
                    {
                        newLayerName = baseName + "-" + index;
                        index++;
                    }
                    newLayer.Name = newLayerName;// just in case there are duplicate layer names between the configs

                    commonConfig.Layers.AddOrReplace(newLayer);
                    // layers collects only the copies added here, in configuration order, for the
                    // layer merge below.
                    layers.Add(newLayer);
                }
            }

            // The first layer of the common configuration is the merge target; it is taken out of
            // the list so that, if it is itself one of the copies just added, it is not compared
            // against itself.
            Layer commonLayer = commonConfig.Layers.First();
            layers.Remove(commonLayer);

            // broke this out of above loop to speed things up. no use clearing each time
            commonConfig.Dns.Clear();
            foreach (DnsEntry entry in dnsNameToObjectTable.Values)
            {
                // New DnsEntry objects are built from name and redirect, so entries from named
                // configurations are not shared with the common one.
                commonConfig.Dns.Add(new DnsEntry(entry.Name, entry.Redirect));
            }

            // Layer content is merged only after every configuration has been appended, so all
            // copied layers are compared together.
            _MergeLayersInternal(status, commonLayer, layers, copyFiles, layerContentDedupe);

            // update harvest action paths
            foreach (var ha in commonConfig.HarvestSettings.Actions)
            {
                // Only Add actions that target a layer are handled; their nodes' sources are
                // copied below that layer's files path plus the action's Path, and this runs even
                // when copyFiles is false.
                if (ha.ActionType == HarvestActionType.Add && ha.PathType == HarvestPathType.Layer)
                {
                    var basePath = commonConfig.GetFilesPathForLayer(ha.LayerName);
                    CopySources(ha.Nodes, Path.Combine(basePath, ha.Path));
                }
            }
        }

        /// <summary>
        /// With a null source node only a trace line is written and the shim keeps the source that
        /// Add gave it. Otherwise the file is recreated, hidden, under the same name in the common
        /// storage folder from a stream of the original, and only after that is the original node
        /// removed from its configuration.
        /// </summary>
        private static void _MoveShimToCommonLocation(Configuration config, Shim shim, VirtualFileNode sourceFileNode, VirtualDirNode targetDirNode)
        {
            if (sourceFileNode == null)
            {
                Trace.WriteLine(string.Format("Shim not present in '{0}': {1}", config.Filename, shim.SourcePath));
                return;
            }
            VirtualFileNode comShim = targetDirNode.GetFile(sourceFileNode.Name, true);
            comShim.Hide = true;
            comShim.SetSourceStream(sourceFileNode.CreateStream());
            shim.SourceNode = comShim;
            sourceFileNode.RemoveSelf();
        }

        /// <summary>
        /// Walks the nodes recursively, repeating directory names below destinationPath; example:
        /// directory bin holding a.dll with destination D copies the file to bin\a.dll under D and
        /// repoints the node there. Files whose source is missing on disk are skipped and keep
        /// their old source, directories are created only when a file is actually copied, and
        /// existing targets are overwritten.
        /// </summary>
        internal static void CopySources(IEnumerable nodes, string destinationPath)
        {
            foreach (VirtualNode node in nodes)
            {
                if (node is VirtualFileNode)
                {
                    var fileNode = node as VirtualFileNode;
                    if (LongFile.FileExists(fileNode.SourcePath))
                    {
                        LongFile.CreateDirectory(destinationPath);
                        var targetPath = Path.Combine(destinationPath, fileNode.Name);
                        LongFile.CopyFile(fileNode.SourcePath, targetPath, true);
                        fileNode.SetSourcePath(targetPath);
                    }
                }
                else if (node is VirtualDirNode)
                {
                    var dirNode = node as VirtualDirNode;
                    // Both the items and the sub-containers of a directory are visited, under the
                    // same extended destination.
                    CopySources(dirNode.Items, Path.Combine(destinationPath, dirNode.Name));
                    CopySources(dirNode.Containers, Path.Combine(destinationPath, dirNode.Name));
                }
            }
        }


        /// <summary>
        /// For a macOS target the match is ordinal and case-sensitive and also needs architecture
        /// and version data to agree; for any other target only path, command line and tag are
        /// compared ignoring case, plus Default. Example: C:\App\X.EXE and c:\app\x.exe match for a
        /// non-macOS target but not for macOS.
        /// </summary>
        private static bool SameStartup(Configuration commonConfig, StartupFile left, StartupFile right)
        {
            if (commonConfig.VirtualMachine.TargetPlatform == TargetPlatformEnum.macOS)
            {
                return
                    string.Equals(left.FullPath, right.FullPath, StringComparison.Ordinal)
                    && string.Equals(left.CommandLine, right.CommandLine, StringComparison.Ordinal)
                    && string.Equals(left.Tag, right.Tag, StringComparison.Ordinal)
                    && left.Default == right.Default
                    && left.Architecture == right.Architecture
                    && Equals(left.ProductVersion, right.ProductVersion)
                    && Equals(left.FileVersion, right.FileVersion)
                    && string.Equals(left.FileVersionString, right.FileVersionString, StringComparison.Ordinal);
            }

            return string.Compare(left.FullPath, right.FullPath, /*ignoreCase*/ true) == 0
                && string.Compare(left.CommandLine, right.CommandLine, /*ignoreCase*/ true) == 0
                && string.Compare(left.Tag, right.Tag, /*ignoreCase*/ true) == 0
                && left.Default == right.Default;
        }

        /// <summary>
        /// Each startup file of each named configuration is compared with every current common
        /// startup file, including ones added from earlier configurations. A match passes its
        /// shortcuts to the matching common file, while an unmatched startup file object is itself
        /// added to the common list.
        /// </summary>
        private static void _MergeStartupFiles(Configuration commonConfig, List<Config.NamedConfiguration> namedConfigs)
        {
            foreach (var config in namedConfigs)
            {
                foreach (var startupFile in config.Configuration.StartupFiles)
                {
                    bool merged = false;
                    foreach (var startupFileCommon in commonConfig.StartupFiles)
                    {
                        // There is no break, but setting a shortcut's Target takes it out of
                        // startupFile's list, so the shortcuts move to the first match only.
                        if (SameStartup(commonConfig, startupFileCommon, startupFile))
                        {
                            merged = true;

                            // copy the shortcut references to the new startup file (in common config)
                            foreach (var shortcut in startupFile.Shortcuts.ToList())
                            {
                                startupFileCommon.Shortcuts.Add(shortcut);
                                shortcut.Target = startupFileCommon;
                            }
                        }
                    }

                    // add all startup files that are not in the common config
                    if (!merged)
                    {
                        commonConfig.StartupFiles.Add(startupFile);
                    }
                }
                // Moved entries now sit in the common list, which is why the named list is cleared
                // with cleanUp false.
                config.Configuration.StartupFiles.Clear(/*cleanUp*/false);
            }
        }

        /// <summary>
        /// Throws ArgumentException on a null common layer or list, and with an empty list only
        /// ends the progress status. The phases run in a fixed order: filesystem dedupe, file
        /// copying, registry dedupe, then the smaller collections, so a file found common is copied
        /// once into the common layer's path instead of into each layer's path.
        /// </summary>
        private static void _MergeLayersInternal(Progress status, Layer commonLayer, List<Layer> layers, bool copyFiles, bool layerContentDedupe)
        {
            if (commonLayer == null || layers == null)
            {
                throw new ArgumentException();
            }
            if (layers.Count == 0)
            {
                status.End();
                return;
            }

            // Deduplication needs at least two layers and at least one layer without a condition;
            // example: two layers that both carry OS conditions skip every dedupe phase and only
            // have their files copied.
            layerContentDedupe &= layers.Count > 1 && layers.Any(l => l.Condition == null);
            if (layerContentDedupe)
            {
                status.StartPhase(Resources.StatusMergeFilesystems, layers[0].Filesystem.Files().Count() + 1); // 1 for common

                // make a list of all subsystems in the layers
                VirtualFilesystem commonFilesystem = commonLayer.Filesystem;
                // The first subsystem in this list is the only one whose tree is walked for
                // candidates.
                List<VirtualSubsystem> filesystemLayersList = new List<VirtualSubsystem>();
                for (int ii = 0; ii < layers.Count; ii++)
                {
                    filesystemLayersList.Add(layers[ii].Filesystem);
                }
                // move common files into common filesystem and remove dups
                _DedupeSubsystem(status, commonFilesystem, filesystemLayersList, Resources.StatusMergeCommonFiles, copyFiles);
            }

            if (copyFiles)
            {
                // move files
                string sCommonLayerFilesPath = commonLayer.Config.GetFilesPathForLayer(commonLayer.Name);

                // The total covers the files of the common layer and of every listed layer.
                int iTotalFileCount = commonLayer.Filesystem.Files().Count();
                foreach (Layer layer in layers)
                {
                    iTotalFileCount += layer.Filesystem.Files().Count();
                }
                status.StartPhase(Resources.StatusMergeCopyFiles, iTotalFileCount);

                // Each layer copies its files under its own files path, keyed by each file's
                // virtual path, so layers with differing files at one path do not overwrite each
                // other.
                Merger.MoveFiles(status, commonLayer.Filesystem, sCommonLayerFilesPath);

                // move files for all layers, that were referenced by the common layer as well
                foreach (Layer l in layers)
                {
                    // Listed layers use FilesRootPath plus the sanitized layer name, while the
                    // common layer's path comes from GetFilesPathForLayer.
                    Merger.MoveFiles(status, l.Filesystem, Path.Combine(l.Config.FilesRootPath, Configuration.SanitizeLayerNameForPath(l.Name)));
                }
            }

            if (layerContentDedupe)
            {
                // now do the registry/filesystem
                status.StartPhase(Resources.StatusMergeCompareKeys, layers[0].Registry.Values().Count());

                // make a list of all subsystems in the layers
                VirtualRegistry commonRegistry = commonLayer.Registry;
                List<VirtualSubsystem> registryLayersList = new List<VirtualSubsystem>();
                foreach (Layer layer in layers)
                {
                    registryLayersList.Add(layer.Registry);
                }

                // move common files into common registry and remove dups
                _DedupeSubsystem(status, commonRegistry, registryLayersList, Resources.StatusMergeKeys, copyFiles);
            }

            if (layerContentDedupe)
            {
                // The progress total counts only the first layer's environment variables,
                // services, shortcuts and ProgIds.
                Layer firstLayer = layers.First();
                int iExtraItemsCount = 0;
                iExtraItemsCount += firstLayer.EnvironmentVariables.Count;
                iExtraItemsCount += firstLayer.Services.Count;
                iExtraItemsCount += firstLayer.Shortcuts.Count;
                iExtraItemsCount += firstLayer.ProgIds.Count;

                status.StartPhase(Resources.StatusMergeExtra, iExtraItemsCount);
                // Each pass takes its candidates from the first layer and checks them against the
                // others, so an item absent from the first layer is never moved.
                _DedupeEnvVars(status, commonLayer, layers);
                _DedupeEnvVarExs(status, commonLayer, layers);
                _DedupeServices(status, commonLayer, layers);
                _DedupeShortcuts(status, commonLayer, layers);
                _DedupeProgIds(status, commonLayer, layers);
                _DedupeExtensions(status, commonLayer, layers);
            }

            status.End();
        }

        /// <summary>
        /// An extension is common when every other layer holds one that CompareTo rates equal; each
        /// common one is copied into the common layer and the first equal entry is removed from
        /// every layer, the first layer included. Candidates are gathered before any removal
        /// because the first layer's collection is changed in the second loop.
        /// </summary>
        private static void _DedupeExtensions(Progress status, Layer commonLayer, IEnumerable<Layer> layers)
        {
            List<Extension> common = new List<Extension>();
            foreach (Extension ext in layers.First().Extensions)
            {
                status.StartObject(string.Format(Resources.StatusMergeExtensionFormat, ext.Name));
                bool isCommon = true;
                foreach (var layer in layers.Skip(1))
                {
                    if (!layer.Extensions.Any(e => ext.CompareTo(e) == 0))
                    {
                        isCommon = false;
                    }
                }
                if (isCommon)
                {
                    common.Add(ext);
                }
            }

            foreach (var ext in common)
            {
                commonLayer.Extensions.Add(ext.CreateCopy(commonLayer));
                foreach (var layer in layers)
                {
                    var removeMe = layer.Extensions.FirstOrDefault(e => ext.CompareTo(e) == 0);
                    layer.Extensions.Remove(removeMe);
                }
            }
        }

        /// <summary>
        /// Same scheme as _DedupeExtensions, with CompareTo for matching; the common layer receives
        /// a Copy bound to it.
        /// </summary>
        private static void _DedupeProgIds(Progress status, Layer commonLayer, IEnumerable<Layer> layers)
        {
            List<ProgId> common = new List<ProgId>();
            foreach (ProgId progId in layers.First().ProgIds)
            {
                status.StartObject(string.Format(Resources.StatusMergeProgIdFormat, progId.Name));
                bool isCommon = true;
                foreach (var layer in layers.Skip(1))
                {
                    if (!layer.ProgIds.Any(p => progId.CompareTo(p) == 0))
                    {
                        isCommon = false;
                        break;
                    }
                }
                if (isCommon)
                {
                    common.Add(progId);
                }
            }

            foreach (ProgId progId in common)
            {
                commonLayer.ProgIds.Add(progId.Copy(commonLayer));
                foreach (var layer in layers)
                {
                    // Removal looks the ProgId up by Name in each layer, not by CompareTo.
                    var removeMe = layer.ProgIds.GetFromName(progId.Name);
                    layer.ProgIds.Remove(removeMe);
                }
            }
        }

        /// <summary>
        /// Shortcuts match by full path alone; for each common one a node is created at that path
        /// in the common layer and given its members, and the node at that path is deleted in every
        /// layer. ClearEmptyFolders then drops folders left empty by those deletions.
        /// </summary>
        private static void _DedupeShortcuts(Progress status, Layer commonLayer, IEnumerable<Layer> layers)
        {
            List<Shortcut> common = new List<Shortcut>();
            foreach (Shortcut shortcut in layers.First().Shortcuts)
            {
                status.StartObject(string.Format(Resources.StatusMergeShortcutFormat, shortcut.Filename));
                bool isCommon = true;
                foreach (var layer in layers.Skip(1))
                {
                    if (layer.Shortcuts.GetNodeFromPath(shortcut.GetFullPath(), false) == null)
                    {
                        isCommon = false;
                        break;
                    }
                }
                if (isCommon)
                {
                    common.Add(shortcut);
                }
            }

            foreach (var shortcut in common)
            {
                Shortcut newShortcut = commonLayer.Shortcuts.GetNodeFromPath(shortcut.GetFullPath(), true);
                shortcut.CopyMembers(newShortcut);
                foreach (var layer in layers)
                {
                    layer.Shortcuts.GetNodeFromPath(shortcut.GetFullPath(), false).Delete();
                }
            }

            foreach (var layer in layers)
            {
                layer.Shortcuts.ClearEmptyFolders();
            }
        }

        /// <summary>
        /// A service is common when each other layer's Contains reports it; the first layer's own
        /// object, not a copy, is added to the common layer, and Remove is called on every layer,
        /// the first one included.
        /// </summary>
        private static void _DedupeServices(Progress status, Layer commonLayer, IEnumerable<Layer> layers)
        {
            List<Service> common = new List<Service>();
            foreach (Service service in layers.First().Services)
            {
                status.StartObject(string.Format(Resources.StatusMergeServiceFormat, service.FriendlyName));
                bool isCommon = true;
                foreach (var layer in layers.Skip(1))
                {
                    if (!layer.Services.Contains(service))
                    {
                        isCommon = false;
                        break;
                    }
                }
                if (isCommon)
                {
                    common.Add(service);
                }
            }

            foreach (var service in common)
            {
                commonLayer.Services.Add(service);
                foreach (var layer in layers)
                {
                    layer.Services.Remove(service);
                }
            }
        }

        /// <summary>
        /// Same scheme as _DedupeServices: the first layer's object itself goes to the common
        /// layer, and Remove is called on every layer.
        /// </summary>
        private static void _DedupeEnvVars(Progress status, Layer commonLayer, IEnumerable<Layer> layers)
        {
            List<EnvironmentVariable> common = new List<EnvironmentVariable>();
            foreach (EnvironmentVariable ev in layers.First().EnvironmentVariables)
            {
                status.StartObject(string.Format(Resources.StatusMergeEVFormat, ev.Name));
                bool isCommon = true;
                foreach (var layer in layers.Skip(1))
                {
                    if (!layer.EnvironmentVariables.Contains(ev))
                    {
                        isCommon = false;
                        break;
                    }
                }
                if (isCommon)
                {
                    common.Add(ev);
                }
            }

            foreach (var ev in common)
            {
                commonLayer.EnvironmentVariables.Add(ev);
                foreach (var layer in layers)
                {
                    layer.EnvironmentVariables.Remove(ev);
                }
            }
        }

        /// <summary>
        /// Same pass over EnvironmentVariablesEx, reporting progress with the same message format
        /// as plain environment variables.
        /// </summary>
        private static void _DedupeEnvVarExs(Progress status, Layer commonLayer, IEnumerable<Layer> layers)
        {
            List<EnvironmentVariableEx> common = new List<EnvironmentVariableEx>();
            foreach (EnvironmentVariableEx ev in layers.First().EnvironmentVariablesEx)
            {
                status.StartObject(string.Format(Resources.StatusMergeEVFormat, ev.Name));
                bool isCommon = true;
                foreach (var layer in layers.Skip(1))
                {
                    if (!layer.EnvironmentVariablesEx.Contains(ev))
                    {
                        isCommon = false;
                        break;
                    }
                }
                if (isCommon)
                {
                    common.Add(ev);
                }
            }

            foreach (var ev in common)
            {
                commonLayer.EnvironmentVariablesEx.Add(ev);
                foreach (var layer in layers)
                {
                    layer.EnvironmentVariablesEx.Remove(ev);
                }
            }
        }

        /// <summary>
        /// Nodes common to all subsystems are found by walking only the first one; each is located
        /// in common by its full path and given the first subsystem's members. Common non-container
        /// nodes are then removed from every subsystem, while common containers stay until
        /// _CleanNodes, which runs only when copyFiles is true.
        /// </summary>
        private static void _DedupeSubsystem(Progress status, VirtualSubsystem common, List<VirtualSubsystem> subsystems, string statusMergeMessage, bool copyFiles)
        {
            VirtualSubsystem subsystem = subsystems.First();
            IEnumerable<VirtualSubsystem> otherSubsystems = subsystems.Skip(1);

            List<VirtualNode> commonNodes = new List<VirtualNode>();
            Hashtable commonContainers = new Hashtable();
            foreach (VirtualContainerNode container in subsystem.GetRoots())
            {
                _RecurseFindCommonNodes(status, container, otherSubsystems, commonNodes, commonContainers);
            }

            // The phase restarts with the number of common nodes found, so progress now counts
            // merged nodes.
            status.StartPhase(statusMergeMessage, commonNodes.Count);
            foreach (var node in commonNodes)
            {
                string sPath = node.GetFullPath();
                status.StartObject(sPath);

                bool isFile = !(node is VirtualContainerNode);
                // The node in common is looked up by the same full path, as a file or container
                // according to the source node's kind.
                VirtualNode commonNode = common.GetNode(sPath, isFile, true);
                if (commonNode is VirtualFileNode)
                {
                    (node as VirtualFileNode).CopyNodeMembers(commonNode, !copyFiles);
                }
                else
                {
                    node.CopyNodeMembers(commonNode);
                }

                // delete files in non-common configs after merging them into the common config
                if (isFile)
                {
                    // isFile is true for every non-container node, so registry values are removed
                    // as well as files; each other subsystem is sure to hold a node at sPath,
                    // because the node was listed only after that lookup succeeded there.
                    node.RemoveSelf();

                    foreach (var fs in otherSubsystems)
                    {
                        fs.GetNode(sPath, null, false).RemoveSelf();
                    }
                }
            }
            if (copyFiles)
            {
                foreach (var subsys in subsystems)
                {
                    foreach (VirtualContainerNode rootNode in subsys.GetRoots())
                    {
                        // Every subsystem, the first one included, is cleaned from each of its
                        // roots; the roots themselves are never removed.
                        _CleanNodes(rootNode, commonContainers);
                    }
                }
            }
        }

        /// <summary>
        /// Copies each file source to sBasePath combined with the node's full virtual path,
        /// creating directories as needed and overwriting any existing target, then repoints the
        /// node at the copy; the old source file is left in place.
        /// </summary>
        public static void MoveFiles(Progress status, VirtualFilesystem filesystem, string sBasePath)
        {
            foreach (VirtualFileNode fileNode in filesystem.Files())
            {
                string sSource = fileNode.SourcePath;
                // file source could be null, after the NoRemove check for custom actions. Just skip those files.
                if (!string.IsNullOrEmpty(sSource))
                {
                    status.StartObject(fileNode.Name);
                    string sNewSource = Path.Combine(sBasePath, fileNode.GetFullPath());
                    LongFile.CreateDirectory(LongFile.GetDirectoryName(sNewSource));
                    LongFile.CopyFile(sSource, sNewSource, true);
                    fileNode.SetSourcePath(sNewSource);
                }
            }
        }

        /// <summary>
        /// Children are cleaned before their container is judged, so a container whose only
        /// children were just removed counts as empty. Removals are collected and applied after the
        /// loop so that the enumerated Containers collection does not change during the loop.
        /// </summary>
        private static void _CleanNodes(VirtualContainerNode rootNode, Hashtable tblCommonContainers)
        {
            List<VirtualContainerNode> removeNodes = new List<VirtualContainerNode>();
            foreach (VirtualContainerNode container in rootNode.Containers)
            {
                _CleanNodes(container, tblCommonContainers);

                // remove empty container nodes.. but not ones that were used for merged virtual directory containers
                // if it was hidden from the merge, then there would be no need to recreate the node structure
                // no contents in its tree means it was entirely hidden, so hide it too

                // container marked 'full vis' in hidden part of merged tree?
                bool hidden = container.Parent != null && container.Parent.Isolation == VirtualNodeIsolation.Full;
                // container marked 'full vis' in a common part of merged tree?
                bool common = tblCommonContainers.Contains(container.GetFullPath());

                if (container.Containers.Count == 0 && container.Items.Count == 0)
                {
                    // node was in a hidden or common part of the merged tree
                    if (hidden || common || container.Isolation == VirtualNodeIsolation.Full)
                    {
                        // delete node
                        removeNodes.Add(container);
                    }
                }
            }
            foreach (var node in removeNodes)
            {
                node.RemoveSelf();
            }
        }

        /// <summary>
        /// Items are tested one by one, and a container's subtree is searched only when the
        /// container itself matches in every other subsystem, so nodes below a container missing
        /// elsewhere are never listed. With no other subsystems nothing is collected.
        /// </summary>
        private static void _RecurseFindCommonNodes(Progress status, VirtualContainerNode rootNode, IEnumerable<VirtualSubsystem> alSubsystems, List<VirtualNode> commonNodes, Hashtable commonContainers)
        {
            if (!alSubsystems.Any())
                return;

            foreach (VirtualNode node in rootNode.Items)
            {
                status.StartObject(node.Name);
                if (_CompareNodes(node, alSubsystems))
                {
                    commonNodes.Add(node);
                }
            }

            foreach (VirtualContainerNode container in rootNode.Containers)
            {
                if (_CompareNodes(container, alSubsystems))
                {
                    commonNodes.Add(container);
                    // Paths recorded here let _CleanNodes remove such containers once the merge
                    // has emptied them.
                    commonContainers.Add(container.GetFullPath(), true);

                    // only recursively enumerate nodes of the common node tree
                    // pretty big performance win this way
                    _RecurseFindCommonNodes(status, container, alSubsystems, commonNodes, commonContainers);
                }
            }
        }

        /// <summary>
        /// True only if a matching node exists at the same full path in each other subsystem; a
        /// null node, or a missing node in any subsystem, gives false.
        /// </summary>
        private static bool _CompareNodes(VirtualNode node, IEnumerable<VirtualSubsystem> alSubsystems)
        {
            if (node == null)
            {
                return false;
            }

            string sFullPath = node.GetFullPath();

            // can't use filesystem.GetNode() as we possibly have different filesystems
            foreach (VirtualSubsystem fs in alSubsystems)
            {
                VirtualNode otherNode = fs.GetNode(sFullPath, null, false);
                if (!_CompareNodes(node, otherNode))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Type, name ignoring case and isolation must agree; files then also need the same source
        /// presence and identical MD5 of contents, and registry values need equal blob, string
        /// array, string, expandable string and both integer values. Containers pass on the first
        /// three checks alone, their contents being compared node by node elsewhere.
        /// </summary>
        private static bool _CompareNodes(VirtualNode leftNode, VirtualNode rightNode)
        {
            if (leftNode == null || rightNode == null)
            {
                return false;
            }

            if (leftNode.GetType() != rightNode.GetType())
                return false;

            if (string.Compare(leftNode.Name, rightNode.Name, /*ignorecase*/ true) != 0)
                return false;

            if (leftNode.Isolation != rightNode.Isolation)
                return false;

            if (leftNode is VirtualFileNode)
            {
                var leftFile = leftNode as VirtualFileNode;
                var rightFile = rightNode as VirtualFileNode;

                // A file with a source never matches one without; two files without sources match
                // on the earlier checks alone.
                if (string.IsNullOrEmpty(leftFile.SourcePath) != string.IsNullOrEmpty(rightFile.SourcePath))
                    return false;

                if (!string.IsNullOrEmpty(leftFile.SourcePath))
                {
                    byte[] leftHash;
                    // Each comparison reads both source files in full; a source path that cannot
                    // be opened makes the FileStream constructor throw, and the exception
                    // propagates out of the merge.
                    using (var fs = new FileStream(leftFile.SourcePath, FileMode.Open, FileAccess.Read))
                    {
                        leftHash = _hash.ComputeHash(fs);
                    }

                    byte[] rightHash;
                    using (var fs = new FileStream(rightFile.SourcePath, FileMode.Open, FileAccess.Read))
                    {
                        rightHash = _hash.ComputeHash(fs);
                    }

                    if (leftHash == null || rightHash == null || leftHash.Length != rightHash.Length)
                        return false;

                    for (int ii = 0; ii < leftHash.Length; ii++)
                    {
                        if (leftHash[ii] != rightHash[ii])
                            return false;
                    }
                }
            }

            if (leftNode is VirtualValueNode)
            {
                var leftValue = leftNode as VirtualValueNode;
                var rightValue = rightNode as VirtualValueNode;

                // Each array-like field must be null on both sides or equal element by element; a
                // null and an empty array do not match.
                if (leftValue.BlobValue != null)
                {
                    if (rightValue.BlobValue == null)
                        return false;

                    if (leftValue.BlobValue.Length != rightValue.BlobValue.Length)
                        return false;

                    for (int ii = 0; ii < leftValue.BlobValue.Length; ii++)
                    {
                        if (leftValue.BlobValue[ii] != rightValue.BlobValue[ii])
                            return false;
                    }
                }
                else if (rightValue.BlobValue != null)
                    return false;

                if (leftValue.StringArrayValue != null)
                {
                    if (rightValue.StringArrayValue == null)
                        return false;

                    if (leftValue.StringArrayValue.Length != rightValue.StringArrayValue.Length)
                        return false;

                    for (int ii = 0; ii < leftValue.StringArrayValue.Length; ii++)
                    {
                        // Value strings are compared case-sensitively with the current culture,
                        // unlike node names; example: values abc and ABC do not match, while names
                        // ABC and abc do.
                        if (string.Compare(leftValue.StringArrayValue[ii], rightValue.StringArrayValue[ii]) != 0)
                            return false;
                    }
                }
                else if (rightValue.StringArrayValue != null)
                    return false;

                if (leftValue.StringValue != null)
                {
                    if (string.Compare(leftValue.StringValue, rightValue.StringValue) != 0)
                        return false;
                }
                else if (rightValue.StringValue != null)
                    return false;

                if (leftValue.ExpandStringValue != null)
                {
                    if (string.Compare(leftValue.ExpandStringValue, rightValue.ExpandStringValue) != 0)
                        return false;
                }
                else if (rightValue.ExpandStringValue != null)
                    return false;

                // Both integer fields are compared for every value node, whatever kind of data it
                // holds.
                if (leftValue.UInt32Value != rightValue.UInt32Value)
                    return false;

                if (leftValue.UInt64Value != rightValue.UInt64Value)
                    return false;
            }

            // Reaching here means every check that applies to the node's kind has passed.
            return true;
        }
    }
}
