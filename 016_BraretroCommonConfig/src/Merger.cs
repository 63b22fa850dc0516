/*
 * Merges several named configurations into one common Configuration. Startup files, flags, VM
 * limits, isolation exceptions, requirements, DNS, scripts and shims are folded into the common
 * config, and each source layer is copied in under a unique name. Content that is identical in
 * every copied layer is then moved into the common config's first layer. MergeOperatingSystems
 * loads per-OS configuration files, tags every layer with an OS condition and sends them down the
 * same path, while MergeConfigs and FastMergeConfigs differ only in whether file data is copied to
 * disk. Dedupe walks the first layer's filesystem and registry trees and checks each node against
 * the node at the same full path in every other layer, comparing file contents by MD5 digest.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

using Braretro.Common.Config.Properties;
using Braretro.Common.Logging;
using Braretro.Common.Utility;

namespace Braretro.Common.Config
{
    public class Merger
    {
        #region Private fields

        /// <summary>
        /// One shared hash instance used by the pairwise _CompareNodes to fingerprint file
        /// contents. Two files count as equal when their MD5 digests match byte for byte, so each
        /// compared file is read in full once per comparison.
        /// </summary>
        private static MD5 _hash = MD5.Create();

        #endregion

        /// <summary>
        /// Each entry of osConfigPaths is loaded from disk into its own Configuration. Every layer
        /// in it is given a condition matching that OS plus any OSes listed for it in
        /// inheritedOses. The results are then merged with flag merging off, file copying on and
        /// dedupe requested. inheritedOses is read for every entry, so it must be non-null whenever
        /// osConfigPaths has entries.
        /// </summary>
        public static void MergeOperatingSystems(Progress status, Configuration configCommon, Dictionary<LayerOSCondition.OSValue, string> osConfigPaths, Dictionary<LayerOSCondition.OSValue, List<LayerOSCondition.OSValue>> inheritedOses)
        {
            // Merge OSes
            if (osConfigPaths == null || osConfigPaths.Count == 0)
            {
                // A null or empty path map is a no-op: nothing is loaded and configCommon is left
                // untouched.
                return;
            }

            // Declared outside the try so that the finally can dispose every configuration loaded
            // so far, even when a later Load or the merge itself throws.
            List<Configuration.NamedConfiguration> configs = new List<Configuration.NamedConfiguration>();
            try
            {
                foreach (var kv in osConfigPaths)
                {
                    status.StartObject(String.Format("Loading {0} configuration", LayerOSCondition.GetOSValueString(kv.Key)));
                    Configuration subconfig = new Configuration();
                    subconfig.Load(kv.Value);

                    // The list is the entry's own OS followed by its inherited ones. Example: for
                    // key A whose inherited list is [B, C], oses is [A, B, C], so each layer ends
                    // up with an OR of three equality tests.
                    List<LayerOSCondition.OSValue> oses = new List<LayerOSCondition.OSValue>();
                    oses.Add(kv.Key);
                    if (inheritedOses.ContainsKey(kv.Key))
                    {
                        oses.AddRange(inheritedOses[kv.Key]);
                    }
                    foreach (Layer layer in subconfig.Layers)
                    {
                        _AddOSCondition(layer, oses);
                    }

                    // The OS display string becomes the config name, which _MergeConfigsInternal
                    // appends to every copied layer name, with spaces replaced by hyphens, to keep
                    // names apart.
                    configs.Add(new Configuration.NamedConfiguration(LayerOSCondition.GetOSValueString(kv.Key), subconfig));
                }

                // mergeFlags is false here, so configCommon's flags are kept as they are. Because
                // every layer now carries an OS condition, _MergeLayersInternal turns dedupe off
                // when it checks the copied layers.
                _MergeConfigsInternal(status, configCommon, configs, false, true, true);
            }
            finally
            {
                foreach (Configuration.NamedConfiguration namedConfig in configs)
                {
                    namedConfig.Configuration.Dispose();
                }
            }
        }

        /// <summary>
        /// Rewrites the layer's Condition in place, and an empty OS list leaves the layer as it
        /// was. The single-OS shortcut only applies when the layer has no condition yet. Example:
        /// OSes [A] with existing condition X gives AND(OR(A==), X), and OSes [A, B] with no
        /// condition gives OR(A==, B==).
        /// </summary>
        private static void _AddOSCondition(Layer layer, List<LayerOSCondition.OSValue> OSes)
        {
            if (OSes.Count == 0)
            {
                return;
            }
            else if (OSes.Count == 1 && layer.Condition == null)
            {
                // A layer with one OS and no condition gets a plain equality test. In every other
                // case, the OS tests are combined with OR, and that is combined with any existing
                // condition using AND.
                layer.Condition = new LayerOSCondition(LayerCondition.Operator.Equal, OSes.Single());
            }
            else
            {
                LayerBoolCondition boolCondition = new LayerBoolCondition(LayerCondition.Operator.OR);
                foreach (var os in OSes)
                {
                    boolCondition.Conditions.Add(new LayerOSCondition(LayerCondition.Operator.Equal, os));
                }
                if (layer.Condition != null)
                {
                    // The existing condition is kept inside the AND, so the layer applies only
                    // when both one of the OS tests and its original test hold.
                    LayerBoolCondition andCondition = new LayerBoolCondition(LayerCondition.Operator.AND);
                    andCondition.Conditions.Add(boolCondition);
                    andCondition.Conditions.Add(layer.Condition);
                    boolCondition = andCondition;
                }
                layer.Condition = boolCondition;
            }
        }

        /// <summary>
        /// Full merge: layers are copied together with their file data, and MoveFiles then copies
        /// every file's data from its source path into the layer's files folder and repoints the
        /// node at the copy.
        /// </summary>
        public static void MergeConfigs(Progress status, Configuration commonConfig, List<Configuration.NamedConfiguration> configs, bool mergeFlags = false, bool layerContentDedupe = true)
        {
            _MergeConfigsInternal(status, commonConfig, configs, mergeFlags, copyFiles: true, layerContentDedupe: layerContentDedupe);
        }

        /// <summary>
        /// Same merge without moving file data. Layers are copied with ignoreFiles set, MoveFiles
        /// is skipped, and _DedupeSubsystem does not clean up leftover empty containers.
        /// </summary>
        public static void FastMergeConfigs(Progress status, Configuration commonConfig, List<Configuration.NamedConfiguration> configs, bool mergeFlags = false, bool layerContentDedupe = true)
        {
            _MergeConfigsInternal(status, commonConfig, configs, mergeFlags, copyFiles: false, layerContentDedupe: layerContentDedupe);
        }
        /// <summary>
        /// The order of steps matters. Startup files come first, then flags and VM sizes, then
        /// per-config settings and layer copies, then the DNS rebuild, then dedupe against
        /// commonConfig's first layer, and finally harvest source copying. A null status throws
        /// before the empty check. An empty configs list returns before any status is reported.
        /// </summary>
        private static void _MergeConfigsInternal(Progress status, Configuration commonConfig, List<Configuration.NamedConfiguration> configs, bool mergeFlags, bool copyFiles, bool layerContentDedupe)
        {
            if (status == null)
            {
                throw new ArgumentNullException("status");
            }
            if (!configs.Any())
            {
                return;
            }

            // _MergeStartupFiles also empties each source config's startup file list, so this step
            // is not repeatable on the same inputs.
            status.StartObject(Resources.StatusMergeStartupFiles);
            _MergeStartupFiles(commonConfig, configs);

            // Flags
            if (mergeFlags)
            {
                // Flags are the bitwise OR over the common config and every source config, so a
                // bit set in any one of them ends up set. Example: common 0x1 with configs 0x4 and
                // 0x5 gives 0x5.
                uint flags = 0;
                uint tmpFlags;
                ulong vmFlags = 0;
                ulong tmpVmFlags;

                commonConfig.GetFlags(out tmpFlags, out tmpVmFlags);
                flags |= tmpFlags;
                vmFlags |= tmpVmFlags;

                foreach (Configuration.NamedConfiguration namedConfig in configs)
                {
                    namedConfig.Configuration.GetFlags(out tmpFlags, out tmpVmFlags);
                    flags |= tmpFlags;
                    vmFlags |= tmpVmFlags;
                }

                commonConfig.ApplyFlags(flags, vmFlags);
            }

            // VM
            int minStackSize = 0;
            // Each minimum becomes the largest value among the source configs. The sandbox value
            // starts at -1 and the stack value at 0, and commonConfig's own values are not read,
            // only overwritten. Example: configs with sandbox 100 and 250 give 250.
            int minSandboxSpace = -1;
            foreach (Configuration.NamedConfiguration namedConfig in configs)
            {
                Configuration config = namedConfig.Configuration;
                if (config.VirtualMachine.MinimumSandboxSpaceAvail > minSandboxSpace)
                {
                    minSandboxSpace = config.VirtualMachine.MinimumSandboxSpaceAvail;
                }
                if (config.VirtualMachine.MinimumStackSize > minStackSize)
                {
                    minStackSize = config.VirtualMachine.MinimumStackSize;
                }
            }
            commonConfig.VirtualMachine.MinimumSandboxSpaceAvail = minSandboxSpace;
            commonConfig.VirtualMachine.MinimumStackSize = minStackSize;

            // Named Object Isolation
            var firstConfig = configs.FirstOrDefault();
            // Isolation enablement is taken from the first config alone. Later configs whose
            // setting differs have their isolation exceptions dropped with a warning in the loop
            // below.
            if (firstConfig != null)
            {
                commonConfig.NamedObjectIsolation.Enabled = firstConfig.Configuration.NamedObjectIsolation.Enabled;
            }

            // DNS entries are keyed by name, with the common config's own entries seeded first.
            // Add throws ArgumentException if two of those already share a name.
            var dict = new Dictionary<string, DnsEntry>();
            foreach (var de in commonConfig.Dns)
            {
                dict.Add(de.Name, de);
            }

            // Collects every layer copied into commonConfig. The common first layer is removed
            // from this list later, and the rest are deduped against it.
            List<Layer> layers = new List<Layer>();
            foreach (Configuration.NamedConfiguration namedConfig in configs)
            {
                status.StartObject(namedConfig.Name);
                Configuration config = namedConfig.Configuration;

                // Child Process Virtualization
                ChildProcessVirtualization cpvCommon = commonConfig.VirtualMachine.ChildProcessVirtualization;
                ChildProcessVirtualization cpvConfig = config.VirtualMachine.ChildProcessVirtualization;
                // Exception lists are merged only when both sides agree on enablement. Otherwise
                // the source config's exceptions are dropped with a warning and the common setting
                // stays as it is. The Contains check keeps duplicates out of the common list, and
                // the COM server and isolation blocks below follow the same rule.
                if (cpvCommon.SpawnVm != cpvConfig.SpawnVm)
                {
                    LogManager.Current.Trace(
                        LogManager.TraceLevel.Warning,
                        "WARNING: dropping child process exceptions because their enablement is not compatible");
                }
                else
                {
                    foreach (var item in cpvConfig.Exceptions)
                    {
                        if (!cpvCommon.Exceptions.Contains(item))
                        {
                            cpvCommon.AddException(item);
                        }
                    }
                }
                if (cpvCommon.SpawnComServers != cpvConfig.SpawnComServers)
                {
                    LogManager.Current.Trace(
                        LogManager.TraceLevel.Warning,
                        "WARNING: dropping external COM server exceptions because their enablement is not compatible");
                }
                else
                {
                    foreach (var item in cpvConfig.ExternalComServerExceptions)
                    {
                        if (!cpvCommon.ExternalComServerExceptions.Contains(item))
                        {
                            cpvCommon.AddExternalComServerException(item);
                        }
                    }
                }

                // Named Object Isolation
                if (commonConfig.NamedObjectIsolation.Enabled != config.NamedObjectIsolation.Enabled)
                {
                    LogManager.Current.Trace(
                        LogManager.TraceLevel.Warning,
                        "WARNING: dropping named object isolation exceptions because their enablement is not compatible");
                }
                else
                {
                    foreach (var item in config.NamedObjectIsolation.ExceptionList)
                    {
                        if (!commonConfig.NamedObjectIsolation.ExceptionList.Contains(item))
                        {
                            commonConfig.NamedObjectIsolation.AddException(item);
                        }
                    }
                }

                // Requirements
                foreach (var item in config.Requirements.RequirementList)
                {
                    // Requirements are passed on without a duplicate check here; any filtering is
                    // left to AddRequirement.
                    commonConfig.Requirements.AddRequirement(item);
                }

                // DNS Entries
                foreach (var dnsEntry in config.Dns)
                {
                    // Earlier entries win. A name already present, whether from commonConfig or
                    // from an earlier config, keeps its original redirect.
                    if (!dict.ContainsKey(dnsEntry.Name))
                    {
                        dict.Add(dnsEntry.Name, dnsEntry);
                    }
                }

                // Disabled VM Settings
                foreach (var item in config.DisabledVmSettings.List)
                {
                    commonConfig.DisabledVmSettings.AddDisabledVmSetting(item);
                }

                // Active Directory
                if (!String.IsNullOrEmpty(config.ActiveDirectory.DomainPermissions) ||
                    !String.IsNullOrEmpty(config.ActiveDirectory.GroupPermissions))
                {
                    // Both Active Directory fields are taken together from the last config that
                    // sets either one. A config with only DomainPermissions therefore also
                    // overwrites GroupPermissions, even with an empty value.
                    commonConfig.ActiveDirectory.DomainPermissions = config.ActiveDirectory.DomainPermissions;
                    commonConfig.ActiveDirectory.GroupPermissions = config.ActiveDirectory.GroupPermissions;
                }

                // Scripts
                if (!String.IsNullOrEmpty(config.Scripts.StartupScriptPath))
                {
                    // The last config with a non-empty script path wins for each script.
                    // RunAsAdmin follows whichever script assignment ran last, so one shared flag
                    // covers both scripts.
                    commonConfig.Scripts.StartupScriptPath = config.Scripts.StartupScriptPath;
                    commonConfig.Scripts.RunAsAdmin = config.Scripts.RunAsAdmin;
                }
                if (!String.IsNullOrEmpty(config.Scripts.ShutdownScriptPath))
                {
                    commonConfig.Scripts.ShutdownScriptPath = config.Scripts.ShutdownScriptPath;
                    commonConfig.Scripts.RunAsAdmin = config.Scripts.RunAsAdmin;
                }

                // Startup/Shutdown Shims
                VirtualDirNode commonShimContainer = commonConfig.StartupShims.GetShimStorageFolder();
                foreach (var item in config.StartupShims)
                {
                    var newShim = commonConfig.StartupShims.Add(item.SourcePath, item.Parameter, item.ShimArchitecure, item.Type);
                    if (item.IsConfigSourced)
                    {
                        _MoveShimToCommonLocation(config, newShim, item.SourceNode, commonShimContainer);
                    }
                }
                commonShimContainer = commonConfig.ShutdownShims.GetShimStorageFolder();
                foreach (var item in config.ShutdownShims)
                {
                    var newShim = commonConfig.ShutdownShims.Add(item.SourcePath, item.Parameter, item.ShimArchitecure, item.Type);
                    if (item.IsConfigSourced)
                    {
                        _MoveShimToCommonLocation(config, newShim, item.SourceNode, commonShimContainer);
                    }
                }

                // Layers
                foreach (var srcLayer in config.Layers)
                {
                    // Copies the layer into commonConfig and names it source name + "_" + config
                    // name with spaces as hyphens. Example: layer "Base" from config "Win 10"
                    // becomes "Base_Win-10"; if that name is taken it becomes "Base_Win-10-2",
                    // then "-3", and so on.
                    Layer newLayer = srcLayer.CreateCopy(commonConfig, ignoreFiles: !copyFiles);
                    string sBaseNewLayerName = srcLayer.Name + "_" + namedConfig.Name.Replace(' ', '-');
                    string newLayerName = sBaseNewLayerName;
                    int nUniqueNum = 2;
                    while (commonConfig.Layers.Any(o => (o.Name == newLayerName)))
                    {
                        newLayerName = (sBaseNewLayerName + "-" + nUniqueNum);
                        ++nUniqueNum;
                    }
                    newLayer.Name = newLayerName;
                    commonConfig.Layers.AddOrReplace(newLayer);
                    layers.Add(newLayer);
                }
            }

            // The common config's first layer is the dedupe target. If commonConfig had no layers
            // of its own, the first copied layer becomes the target and is removed from the list
            // so it is not compared against itself. First throws when there are no layers at all.
            Layer mainLayer = commonConfig.Layers.First();
            layers.Remove(mainLayer);

            // The DNS list is rebuilt only after all configs have been seen, from fresh DnsEntry
            // objects holding just the name and redirect of each winning entry.
            commonConfig.Dns.Clear();
            foreach (var de in dict.Values)
            {
                commonConfig.Dns.Add(new DnsEntry(de.Name, de.Redirect));
            }

            // Dedupe runs after every layer has been copied and named, so that each copied layer
            // can be compared against all the others.
            _MergeLayersInternal(status, mainLayer, layers, copyFiles, layerContentDedupe);

            // Harvest Actions: copy any sources that are outside the appv
            foreach (var harvestAction in commonConfig.HarvestSettings.Actions)
            {
                // Only filesystem include actions are handled. Their nodes' source files are
                // copied under the action's Path inside the named layer's files folder, and
                // CopySources repoints each copied node.
                if (harvestAction.ActionType == HarvestAction.Type.Include &&
                    harvestAction.PathType == HarvestAction.Path.FileSystem)
                {
                    string path = commonConfig.GetFilesPathForLayer(harvestAction.LayerName);
                    CopySources(harvestAction.Nodes, Path.Combine(path, harvestAction.Path));
                }
            }


        }

        /// <summary>
        /// Copies the shim file into targetDirNode under the same name, repoints the shim at the
        /// copy, and removes the source node from its config. A missing source node only logs a
        /// warning, leaving shim.SourceNode as the Add call set it.
        /// </summary>
        private static void _MoveShimToCommonLocation(Configuration config, Shim shim, VirtualFileNode sourceFileNode, VirtualDirNode targetDirNode)
        {
            if (sourceFileNode == null)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Shim not present in '{0}': {1}", config.Filename, shim.SourcePath);
                return;
            }
            // put in common location
            var destFileNode = targetDirNode.GetFile(sourceFileNode.Name, create: true);
            destFileNode.Hide = true; // shims are accessed by 2 different configs within layers 1 level away, so they must be hidden to be merged with a common layer
            // The stream is taken while the source node is still attached to its tree; removing
            // the source node is the last step.
            destFileNode.SetSourceStream(sourceFileNode.GetStream());
            shim.SourceNode = destFileNode;
            sourceFileNode.RemoveSelf();
        }

        /// <summary>
        /// A source startup file counts as a duplicate when its full path, command line and tag
        /// match case-insensitively and its Default flag is equal. Duplicates are not added, but
        /// their shortcuts move onto the matching common entry. Other files are added as the same
        /// objects, not copies. Each source config's list is then cleared with false passed to
        /// Clear.
        /// </summary>
        private static void _MergeStartupFiles(Configuration commonConfig, List<Configuration.NamedConfiguration> namedConfigs)
        {

            // Startup Files
            foreach (var namedConfig in namedConfigs)
            {
                var config = namedConfig.Configuration;
                foreach (var sf in config.StartupFiles)
                {
                    bool bNeedsInsert = true;
                    // The loop does not stop at the first match. If several common entries match,
                    // each one gets the shortcuts added, and the last match ends up as their
                    // Target.
                    foreach (var f in commonConfig.StartupFiles)
                    {
                        if ((String.Compare(f.FullPath, sf.FullPath, true) == 0) &&
                            (String.Compare(f.CommandLine, sf.CommandLine, true) == 0) &&
                            (String.Compare(f.Tag, sf.Tag, true) == 0) &&
                            (f.Default == sf.Default))
                        {
                            bNeedsInsert = false;

                            // Shortcuts - add requirement
                            foreach (var shortcut in sf.Shortcuts)
                            {
                                f.Shortcuts.Add(shortcut);
                                shortcut.Target = f;
                            }
                        }
                    }

                    if (bNeedsInsert)
                    {
                        // Later configs compare against this updated list, so a file repeated
                        // across configs is added only once.
                        commonConfig.StartupFiles.Add(sf);
                    }
                }

                config.StartupFiles.Clear(false);
            }
        }

        /// <summary>
        /// Moves content that is identical in every layer of the list into commonLayer, first the
        /// filesystem, then the registry, then environment variables, services, shortcuts, ProgIDs
        /// and extensions. When copyFiles is set, file data for commonLayer and each layer is
        /// copied to disk between the filesystem and registry steps. Null arguments throw
        /// ArgumentException, and an empty list just ends the status.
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

            // reset layerContentDedupe in case there is only 1 layer or there is an OS condition, no need to dedupe
            layerContentDedupe = layerContentDedupe && layers.Count > 1 && layers.Any(l => l.Condition == null);

            // Strategy: first compare all filesystem nodes, then the registry.  For shortcuts,
            // they are configured directly in files, not through layers, so they will not
            // conflict.  Finally, compare the services.

            // Step 1: filesystem
            if (layerContentDedupe)
            {
                // The phase size is only an estimate: the first layer's file count plus one.
                status.StartPhase(Resources.StatusMergeFilesystems, layers[0].Filesystem.Files().Count() + 1);
                VirtualFilesystem commonFs = commonLayer.Filesystem;
                List<VirtualSubsystem> lsFs = new List<VirtualSubsystem>();
                for (int nRefIndex = 0; nRefIndex < layers.Count; ++nRefIndex)
                {
                    lsFs.Add(layers[nRefIndex].Filesystem);
                }
                _DedupeSubsystem(status, commonFs, lsFs, Resources.StatusMergeCommonFiles, copyFiles);
            }

            // Layer differencing only copies files that are new to the layer / changed from the parent
            // layer.  This step copies all the file data from disk into the layer.  Layer-only files
            // that were not merged with files are copied, as well as root-layer files that were not
            // pruned during the dedupe process.
            if (copyFiles)
            {
                // Each layer's file data is copied under that layer's own files folder, keyed by
                // each file's virtual path.
                string path = commonLayer.Config.GetFilesPathForLayer(commonLayer.Name);

                // The phase size counts every file node, including those with empty source paths,
                // which MoveFiles skips without reporting.
                int fileCount = commonLayer.Filesystem.Files().Count();
                foreach (var layer in layers)
                {
                    fileCount += layer.Filesystem.Files().Count();
                }

                status.StartPhase(Resources.StatusMergeCopyFiles, fileCount);
                // The common layer is copied after dedupe, so hoisted files are written once under
                // its folder rather than once per layer.
                MoveFiles(status, commonLayer.Filesystem, path);
                foreach (var layer in layers)
                {
                    MoveFiles(status, layer.Filesystem, layer.Config.GetFilesPathForLayer(layer.Name));
                }
            }

            // Step 2: registry
            if (layerContentDedupe)
            {
                // Registry keys and values use the same path-by-path comparison as files. Here
                // copyFiles only decides whether emptied keys are cleaned afterwards.
                status.StartPhase(Resources.StatusMergeCompareKeys, layers[0].Registry.Values().Count());
                VirtualRegistry commonReg = commonLayer.Registry;
                List<VirtualSubsystem> lsReg = new List<VirtualSubsystem>();
                foreach (var layer in layers)
                {
                    lsReg.Add(layer.Registry);
                }
                _DedupeSubsystem(status, commonReg, lsReg, Resources.StatusMergeKeys, copyFiles);
            }

            // Step 3: extra stuff (env vars, services, shortcuts, progids, extensions)
            if (layerContentDedupe)
            {
                // The progress count covers only the first layer's environment variables,
                // services, shortcuts and ProgIDs; extended variables and extensions are not
                // counted.
                Layer firstLayer = layers.First();

                // status estimate reasonably
                int count = 0;

                count += firstLayer.EnvironmentVariables.Count;
                count += firstLayer.Services.Count;
                count += firstLayer.MsiShortcuts.Count;
                count += firstLayer.MsiProgIds.Count;

                status.StartPhase(Resources.StatusMergeExtra, count);

                // Each helper takes its candidates from the first layer only, so an item missing
                // from the first layer is never hoisted, even if all other layers share it.
                _DedupeEnvVars(status, commonLayer, layers);
                _DedupeEnvVarExs(status, commonLayer, layers);
                _DedupeServices(status, commonLayer, layers);
                _DedupeShortcuts(status, commonLayer, layers);
                _DedupeProgIds(status, commonLayer, layers);
                _DedupeExtensions(status, commonLayer, layers);
            }

            status.End();
            return;
        }

        /// <summary>
        /// An extension is common when every other layer has one for which CompareTo returns 0. The
        /// scan over the other layers keeps going after a miss. A copy made for commonLayer's
        /// config is added there, and the first matching entry is removed from each layer, the
        /// first layer included.
        /// </summary>
        private static void _DedupeExtensions(Progress status, Layer commonLayer, IEnumerable<Layer> layers)
        {
            List<MsiExtension> lsCommon = new List<MsiExtension>();
            foreach (var firstLayerEnvVar in layers.First().MsiExtensions)
            {
                status.StartObject(String.Format(Resources.StatusMergeExtensionFormat, firstLayerEnvVar.Name));
                bool bInAll = true;
                foreach (var layer in layers.Skip(1))
                {
                    if (!layer.MsiExtensions.Any(e => firstLayerEnvVar.CompareTo(e) == 0))
                    {
                        bInAll = false;
                    }
                }
                if (bInAll)
                {
                    lsCommon.Add(firstLayerEnvVar);
                }
            }
            foreach (var commonas in lsCommon)
            {
                commonLayer.MsiExtensions.Add(commonas.CreateCopy(commonLayer.Config));
                foreach (var layer in layers)
                {
                    var lev = layer.MsiExtensions.FirstOrDefault(e => commonas.CompareTo(e) == 0);
                    layer.MsiExtensions.Remove(lev);
                }
            }
        }

        /// <summary>
        /// ProgIDs are matched with CompareTo, but removal looks each one up by ProgIdName. The
        /// entry removed from a layer is whatever GetFromProgId returns for that name.
        /// </summary>
        private static void _DedupeProgIds(Progress status, Layer commonLayer, IEnumerable<Layer> layers)
        {
            List<MsiProgId> lsCommon = new List<MsiProgId>();
            foreach (var progId in layers.First().MsiProgIds)
            {
                status.StartObject(String.Format(Resources.StatusMergeProgIdFormat, progId.ProgIdName));
                bool bInAll = true;
                foreach (var layer in layers.Skip(1))
                {
                    if (!layer.MsiProgIds.Any(p => progId.CompareTo(p) == 0))
                    {
                        bInAll = false;
                        break;
                    }
                }

                if (bInAll)
                {
                    lsCommon.Add(progId);
                }
            }

            foreach (var commonProgId in lsCommon)
            {

                commonLayer.MsiProgIds.Add(commonProgId.Copy(commonLayer.Config));
                foreach (var layer in layers)
                {
                    var lev = layer.MsiProgIds.GetFromProgId(commonProgId.ProgIdName);
                    layer.MsiProgIds.Remove(lev);
                }
            }
        }

        /// <summary>
        /// Shortcuts count as common when a node exists at the same full path in every other layer;
        /// their members are not compared. The first layer's members are copied into a node created
        /// at that path in commonLayer, the node is deleted in every layer, and folders emptied by
        /// this are cleared.
        /// </summary>
        private static void _DedupeShortcuts(Progress status, Layer commonLayer, IEnumerable<Layer> layers)
        {
            List<MsiShortcut> lsCommon = new List<MsiShortcut>();

            foreach (var shortcut in layers.First().MsiShortcuts)
            {
                status.StartObject(String.Format(Resources.StatusMergeShortcutFormat, shortcut.Filename));
                bool bInAll = true;
                foreach (var layer in layers.Skip(1))
                {
                    if (layer.MsiShortcuts.GetNodeFromPath(shortcut.GetFullPath()) == null)
                    {
                        bInAll = false;
                        break;
                    }
                }
                if (bInAll)
                {
                    lsCommon.Add(shortcut);
                }
            }

            foreach (var commonShortcut in lsCommon)
            {
                var vms = commonLayer.MsiShortcuts.GetNodeFromPath(commonShortcut.GetFullPath(), createIfMissing: true);
                commonShortcut.CopyMembers(vms);
                foreach (var layer in layers)
                {
                    var lcs = layer.MsiShortcuts.GetNodeFromPath(commonShortcut.GetFullPath());
                    lcs.Delete();
                }
            }

            foreach (var layer in layers)
            {
                layer.MsiShortcuts.ClearEmptyFolders();
            }
        }

        /// <summary>
        /// Membership is decided by each layer's Services.Contains. The first layer's service
        /// object itself is added to commonLayer, not a copy, and Remove takes it out of every
        /// layer.
        /// </summary>
        private static void _DedupeServices(Progress status, Layer commonLayer, IEnumerable<Layer> layers)
        {
            List<Service> lsCommon = new List<Service>();

            foreach (var service in layers.First().Services)
            {
                status.StartObject(String.Format(Resources.StatusMergeServiceFormat, service.FriendlyName));
                bool bServiceInAllLayers = true;
                foreach (var layer in layers.Skip(1))
                {
                    if (!layer.Services.Contains(service))
                    {
                        bServiceInAllLayers = false;
                        break;
                    }
                }
                if (bServiceInAllLayers)
                {
                    lsCommon.Add(service);
                }
            }

            foreach (var commonService in lsCommon)
            {
                commonLayer.Services.Add(commonService);
                foreach (var layer in layers)
                {
                    layer.Services.Remove(commonService);
                }
            }
        }

        /// <summary>
        /// Same pattern as services: Contains decides membership, and the first layer's variable
        /// object is added to commonLayer as is, then removed from each layer.
        /// </summary>
        private static void _DedupeEnvVars(Progress status, Layer commonLayer, IEnumerable<Layer> layers)
        {
            List<EnvironmentVariable> lsCommon = new List<EnvironmentVariable>();
            foreach (var firstLayerEnvVar in layers.First().EnvironmentVariables)
            {
                status.StartObject(String.Format(Resources.StatusMergeEVFormat, firstLayerEnvVar.Name));
                bool bInAll = true;
                foreach (var layer in layers.Skip(1))
                {
                    if (!layer.EnvironmentVariables.Contains(firstLayerEnvVar))
                    {
                        bInAll = false;
                        break;
                    }
                }
                if (bInAll)
                {
                    lsCommon.Add(firstLayerEnvVar);
                }
            }
            foreach (var commonEv in lsCommon)
            {
                commonLayer.EnvironmentVariables.Add(commonEv);
                foreach (var layer in layers)
                {
                    layer.EnvironmentVariables.Remove(commonEv);
                }
            }
        }

        /// <summary>
        /// Same as _DedupeEnvVars but for the extended variable list. It reuses the same status
        /// format string.
        /// </summary>
        private static void _DedupeEnvVarExs(Progress status, Layer commonLayer, IEnumerable<Layer> layers)
        {
            List<EnvironmentVariableEx> lsCommon = new List<EnvironmentVariableEx>();
            foreach (var firstLayerEnvVar in layers.First().EnvironmentVariablesEx)
            {
                status.StartObject(String.Format(Resources.StatusMergeEVFormat, firstLayerEnvVar.Name));
                bool bInAll = true;
                foreach (var layer in layers.Skip(1))
                {
                    if (!layer.EnvironmentVariablesEx.Contains(firstLayerEnvVar))
                    {
                        bInAll = false;
                        break;
                    }
                }
                if (bInAll)
                {
                    lsCommon.Add(firstLayerEnvVar);
                }
            }
            foreach (var commonEv in lsCommon)
            {
                commonLayer.EnvironmentVariablesEx.Add(commonEv);
                foreach (var layer in layers)
                {
                    layer.EnvironmentVariablesEx.Remove(commonEv);
                }
            }
        }

        /// <summary>
        /// Collects nodes from the first subsystem that match at the same path in all the others.
        /// Each one is recreated at that path in common and its members are copied, and common
        /// files are then removed from every subsystem. commonContainers records the full paths of
        /// common containers for the later empty-container cleanup.
        /// </summary>
        private static void _DedupeSubsystem(Progress status, VirtualSubsystem common, List<VirtualSubsystem> subsystems, string statusMergeMessage, bool copyFiles)
        {
            var leftSubsystem = subsystems.First();
            var rightSubsystems = subsystems.Skip(1);
            var commonNodes = new List<VirtualNode>();
            var commonContainers = new Hashtable();
            foreach (var root in leftSubsystem.GetRoots())
            {
                _RecurseFindCommonNodes(status, root, rightSubsystems, commonNodes, commonContainers);
            }

            status.StartPhase(statusMergeMessage, commonNodes.Count);
            foreach (var node in commonNodes)
            {
                string path = node.GetFullPath();
                status.StartObject(path);
                // isFile tells GetNode whether to create a file or a container when the path is
                // missing from common.
                bool isFile = !(node is VirtualContainerNode);
                VirtualNode n = common.GetNode(path, isFile, createIfMissing: true);
                // For file nodes, ignoreFile skips the file data itself when files are not being
                // copied.
                if (n is VirtualFileNode)
                {
                    (node as VirtualFileNode).CopyNodeMembers((VirtualFileNode)n, ignoreFile: !copyFiles);
                }
                else
                {
                    node.CopyNodeMembers(n);
                }
                // Only leaf items are removed here, because a common container may still hold
                // children unique to one layer. Containers are removed later only if they end up
                // empty.
                if (isFile)
                {
                    node.RemoveSelf();
                    foreach (var other in rightSubsystems)
                    {
                        // A node exists at this path in every other subsystem, since _CompareNodes
                        // required one there before this node was collected.
                        var nDel = other.GetNode(path, createIfMissing: false);
                        nDel.RemoveSelf();
                    }
                }
            }

            if (copyFiles)
            {
                // Clean up any leftover containers without items that were orignally only in 1/2 layers
                foreach (VirtualSubsystem subsystem in subsystems)
                {
                    foreach (var rootNode in subsystem.GetRoots())
                    {
                        _CleanNodes(rootNode, commonContainers);
                    }
                }
            }
        }

        /// <summary>
        /// Each file node with a source path is copied to sBasePath combined with its virtual full
        /// path, creating directories and overwriting any existing file. The node is then repointed
        /// at the copy. Nodes with an empty source path are skipped.
        /// </summary>
        public static void MoveFiles(Progress status, VirtualFilesystem filesystem, string sBasePath)
        {
            foreach (var fileNode in filesystem.Files())
            {
                string sSourcePath = fileNode.SourcePath;
                if (!String.IsNullOrEmpty(sSourcePath))
                {
                    status.StartObject(fileNode.Name);
                    string sDestPath = Path.Combine(sBasePath, fileNode.GetFullPath());
                    LongFile.CreateDirectory(LongFile.GetDirectoryName(sDestPath));
                    LongFile.CopyFile(sSourcePath, sDestPath, true);
                    fileNode.SetSourcePath(sDestPath);
                }
            }
        }

        /// <summary>
        /// Works depth-first, so children are cleaned first and a container emptied by that can
        /// qualify itself. An empty container is removed when its parent is fully isolated, its
        /// path was common, or its own isolation is None. Removals are collected and applied after
        /// the loop so Containers is not changed while it is being enumerated.
        /// </summary>
        private static void _CleanNodes(VirtualContainerNode rootNode, Hashtable tblCommonContainers)
        {
            List<VirtualContainerNode> itemsToRemove = new List<VirtualContainerNode>();
            foreach (var container in rootNode.Containers)
            {
                _CleanNodes(container, tblCommonContainers);

                bool isParentVirtualized = ((container.Parent != null) && (container.Parent.Isolation == VirtualNodeIsolation.Full));
                bool isCommon = tblCommonContainers.Contains(container.GetFullPath());
                if ((container.Containers.Count == 0) && (container.Items.Count == 0) &&
                    (isParentVirtualized || isCommon || (container.Isolation == VirtualNodeIsolation.None)))
                {
                    itemsToRemove.Add(container);
                }
            }
            foreach (var cn in itemsToRemove)
            {
                cn.RemoveSelf();
            }
        }

        private static void _RecurseFindCommonNodes(
            Progress status,
            VirtualContainerNode rootNode,
            IEnumerable<VirtualSubsystem> alSubsystems,
            List<VirtualNode> commonNodes,
            Hashtable commonContainers)
        {
            // With no other subsystems there is nothing to compare against, so nothing is
            // collected.
            if (!(alSubsystems.Any()))
            {
                return;
            }

            // Items are checked before containers. A container is only descended into when it is
            // common itself, so items under a non-common container are never collected.
            foreach (var node in rootNode.Items)
            {
                status.StartObject(node.Name);
                if (_CompareNodes(node, alSubsystems))
                {
                    commonNodes.Add(node);
                }
            }

            foreach (var containerNode in rootNode.Containers)
            {
                if (_CompareNodes(containerNode, alSubsystems))
                {
                    commonNodes.Add(containerNode);
                    // Recorded by full path so _CleanNodes can recognise common containers in any
                    // subsystem's tree.
                    commonContainers.Add(containerNode.GetFullPath(), true);
                    _RecurseFindCommonNodes(status, containerNode, alSubsystems, commonNodes, commonContainers);
                }
            }
        }

        /// <summary>
        /// True only when every subsystem has a node at the same full path that matches pairwise.
        /// With no subsystems the loop never runs and the result is true.
        /// </summary>
        private static bool _CompareNodes(VirtualNode node, IEnumerable<VirtualSubsystem> subsystems)
        {
            if (node == null)
            {
                return false;
            }

            string sName = node.GetFullPath();
            foreach (var subsystem in subsystems)
            {
                var nComp = subsystem.GetNode(sName, createIfMissing: false);

                if (!_CompareNodes(node, nComp))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Nodes match when they have the same runtime type, case-insensitively equal names and the
        /// same isolation. File nodes also compare source path presence and MD5 of contents. Value
        /// nodes also compare blob bytes, string arrays, strings, expand strings and both integer
        /// values. Two files without source paths match on metadata alone.
        /// </summary>
        private static bool _CompareNodes(VirtualNode leftNode, VirtualNode rightNode)
        {
            if ((leftNode == null) || (rightNode == null))
            {
                return false;
            }

            if (leftNode.GetType() != rightNode.GetType())
            {
                return false;
            }

            if (String.Compare(leftNode.Name, rightNode.Name, true) != 0)
            {
                return false;
            }

            if (leftNode.Isolation != rightNode.Isolation)
            {
                return false;
            }

            if (leftNode is VirtualFileNode)
            {
                var vfnLeft = (leftNode as VirtualFileNode);
                var vfnRight = (rightNode as VirtualFileNode);
                // Example: one file with a source path and one without never match. When both are
                // empty, the content check is skipped.
                if (String.IsNullOrEmpty(vfnLeft.SourcePath) != String.IsNullOrEmpty(vfnRight.SourcePath))
                {
                    return false;
                }
                else if (!String.IsNullOrEmpty(vfnLeft.SourcePath))
                {
                    // Both source files are opened and hashed in full. A missing path makes the
                    // FileStream constructor throw instead of returning false.
                    byte[] bufLeft;
                    using (var streamLeft = new FileStream(vfnLeft.SourcePath, FileMode.Open, FileAccess.Read))
                    {
                        bufLeft = _hash.ComputeHash(streamLeft);
                    }
                    byte[] bufRight;
                    using (var streamRight = new FileStream(vfnRight.SourcePath, FileMode.Open, FileAccess.Read))
                    {
                        bufRight = _hash.ComputeHash(streamRight);
                    }
                    if ((bufLeft == null) || (bufRight == null) || (bufLeft.Length != bufRight.Length))
                    {
                        return false;
                    }
                    for (int nIndex = 0; nIndex < bufLeft.Length; ++nIndex)
                    {
                        if (bufLeft[nIndex] != bufRight[nIndex])
                        {
                            return false;
                        }
                    }
                }
            }

            if (leftNode is VirtualValueNode)
            {
                var vvnLeft = (leftNode as VirtualValueNode);
                var vvnRight = (rightNode as VirtualValueNode);
                // Each field follows the same rule: null against non-null differs, two nulls
                // match, and non-null values are compared element by element. The two-argument
                // String.Compare is case-sensitive, so "a" and "A" differ.
                if (vvnLeft.BlobValue != null)
                {
                    if (vvnRight.BlobValue == null)
                    {
                        return false;
                    }
                    if (vvnLeft.BlobValue.Length != vvnRight.BlobValue.Length)
                    {
                        return false;
                    }
                    for (int nIndex = 0; nIndex < vvnLeft.BlobValue.Length; ++nIndex)
                    {
                        if (vvnLeft.BlobValue[nIndex] != vvnRight.BlobValue[nIndex])
                        {
                            return false;
                        }
                    }
                }
                else if (vvnRight.BlobValue != null)
                {
                    return false;
                }
                if (vvnLeft.StringArrayValue != null)
                {
                    if (vvnRight.StringArrayValue == null)
                    {
                        return false;
                    }
                    if (vvnLeft.StringArrayValue.Length != vvnRight.StringArrayValue.Length)
                    {
                        return false;
                    }
                    for (int nIndex = 0; nIndex < vvnLeft.StringArrayValue.Length; ++nIndex)
                    {
                        if (String.Compare(vvnLeft.StringArrayValue[nIndex], vvnRight.StringArrayValue[nIndex]) != 0)
                        {
                            return false;
                        }
                    }
                }
                else if (vvnRight.StringArrayValue != null)
                {
                    return false;
                }
                if (vvnLeft.StringValue != null)
                {
                    if (String.Compare(vvnLeft.StringValue, vvnRight.StringValue) != 0)
                    {
                        return false;
                    }
                }
                else if (vvnRight.StringValue != null)
                {
                    return false;
                }
                if (vvnLeft.ExpandStringValue != null)
                {
                    if (String.Compare(vvnLeft.ExpandStringValue, vvnRight.ExpandStringValue) != 0)
                    {
                        return false;
                    }
                }
                else if (vvnRight.ExpandStringValue != null)
                {
                    return false;
                }
                // Both integer fields are compared for every value node, whatever kind of data the
                // value holds.
                if (vvnLeft.UInt32Value != vvnRight.UInt32Value)
                {
                    return false;
                }
                if (vvnLeft.UInt64Value != vvnRight.UInt64Value)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Copies the source files under the given nodes, recursing through directories. A file
        /// goes to destinationPath plus its name, overwriting, and is repointed at the copy. A
        /// directory's items and containers go under destinationPath plus the directory name.
        /// Example: dir "bin" holding "a.dll" under D ends as D\bin\a.dll. Files whose source does
        /// not exist are skipped and keep their old path.
        /// </summary>
        internal static void CopySources(System.Collections.IEnumerable nodes, string destinationPath)
        {
            foreach (VirtualNode node in nodes)
            {
                if (node is VirtualFileNode)
                {
                    VirtualFileNode vfn = node as VirtualFileNode;
                    if (LongFile.FileExists(vfn.SourcePath))
                    {
                        // The directory is created only when a file is actually copied, so a
                        // directory holding no copyable files leaves no folder behind.
                        LongFile.CreateDirectory(destinationPath);
                        string target = Path.Combine(destinationPath, vfn.Name);
                        LongFile.CopyFile(vfn.SourcePath, target, true);
                        vfn.SetSourcePath(target);
                    }
                }
                else if (node is VirtualDirNode)
                {
                    VirtualDirNode vdn = node as VirtualDirNode;
                    CopySources(vdn.Items, Path.Combine(destinationPath, vdn.Name));
                    CopySources(vdn.Containers, Path.Combine(destinationPath, vdn.Name));
                }
            }
        }
    }
}
