/*
 * Combines an x86 configuration and an x64 configuration into the common configuration, which
 * becomes an AnyCpu package. The _ValidateArchitecture overloads check each input's target,
 * startup files and layer conditions, and ArchitectureConverter.X86ToX64 then rewrites the x86
 * registry in place. _MergeConfigs empties the common configuration and replays the x86 input and
 * then the x64 input through _MergeArchitecture. That step folds matching startup files into
 * AnyCpu entries and copies every layer under a name prefix and an OS architecture condition. The
 * x86 input is modified by the conversion, and the common configuration is changed in place and
 * returned.
 */
using System;
using System.Security.Cryptography;
using Braretro.Common.Utility;

namespace Braretro.Common.Config
{
    /// <summary>
    /// Merges platform-specific configurations into a single combined configuration.
    /// </summary>
    public class ArchitectureMerger
    {
        /// <summary>
        /// Merges the specified x86 and x64 configurations into a single combined configuration.
        /// </summary>
        /// <param name="status">The status object used to track merge progress.</param>
        /// <param name="commonConfig">The common configuration to use as the base configuration options.</param>
        /// <param name="x86Configuration">The x86 configuration to convert and merge.</param>
        /// <param name="x64Configuration">The x64 configuration to merge.</param>
        public static Configuration MergeArchitectures(Progress status, Configuration commonConfig, Configuration x86Configuration, Configuration x64Configuration)
        {
            // Missing inputs return null instead of throwing; commonConfig itself is not checked.
            if (x86Configuration == null || x64Configuration == null)
                return null;

            // Validation has to run before the conversion, because X86ToX64 only acts on configs
            // whose target is still x86.
            if (!_ValidateArchitecture(LayerAppArchitectureCondition.MachineValue.x86, x86Configuration) ||
                !_ValidateArchitecture(LayerAppArchitectureCondition.MachineValue.x64, x64Configuration))
            {
                throw new ArgumentException("Invalid architecture configuration");
            }

            // Convert the x86 configuration to x64 and leave it's configuration to x86
            ArchitectureConverter.X86ToX64(x86Configuration);

            commonConfig.EnvironmentStats.Clear();
            commonConfig.VirtualMachine.TargetArchitecture = TargetArchitecture.AnyCpu;
            _MergeConfigs(status, commonConfig, x86Configuration, x64Configuration);

            return commonConfig;
        }

        private static bool _ValidateArchitecture(LayerAppArchitectureCondition.MachineValue machineValue, Configuration configuration)
        {
            if (!_ValidateArchitecture(machineValue, configuration.VirtualMachine.TargetArchitecture))
                return false;

            if (!_ValidateArchitecture(machineValue, configuration.StartupFiles))
                return false;

            return _ValidateArchitecture(machineValue, configuration.Layers);
        }

        /// <summary>
        /// Machine values other than x86 and x64 pass unchecked; otherwise the target must match
        /// exactly, so an AnyCpu target fails here.
        /// </summary>
        private static bool _ValidateArchitecture(LayerAppArchitectureCondition.MachineValue machineValue, TargetArchitecture targetArchitecture)
        {
            switch (machineValue)
            {
                case LayerAppArchitectureCondition.MachineValue.x86:
                    if (targetArchitecture != TargetArchitecture.x86)
                        return false;
                    break;
                case LayerAppArchitectureCondition.MachineValue.x64:
                    if (targetArchitecture != TargetArchitecture.x64)
                        return false;
                    break;
            }

            return true;
        }

        /// <summary>
        /// AnyCpu startup files are allowed in either input; any other architecture must match the
        /// input's machine.
        /// </summary>
        private static bool _ValidateArchitecture(LayerAppArchitectureCondition.MachineValue machineValue, StartupFileCollection startupFiles)
        {
            foreach (StartupFile startupFile in startupFiles)
            {
                if (startupFile.Architecture != TargetArchitecture.AnyCpu)
                {
                    if (!_ValidateArchitecture(machineValue, startupFile.Architecture))
                        return false;
                }
            }

            return true;
        }

        private static bool _ValidateArchitecture(LayerAppArchitectureCondition.MachineValue machineValue, Layers layers)
        {
            foreach (Layer layer in layers)
            {
                if (!_ValidateArchitecture(machineValue, layer))
                    return false;
            }

            return true;
        }

        private static bool _ValidateArchitecture(LayerAppArchitectureCondition.MachineValue machineValue, Layer layer)
        {
            return _ValidateArchitecture(machineValue, layer.Condition);
        }

        /// <summary>
        /// Only OS architecture and Boolean conditions are checked; a null condition or any other
        /// condition type passes.
        /// </summary>
        private static bool _ValidateArchitecture(LayerAppArchitectureCondition.MachineValue machineValue, LayerCondition layerCondition)
        {
            if (layerCondition is LayerOSArchitectureCondition)
                return _ValidateArchitecture(machineValue, layerCondition as LayerOSArchitectureCondition);

            if (layerCondition is LayerBoolCondition)
                return _ValidateArchitecture(machineValue, layerCondition as LayerBoolCondition);

            return true;
        }

        private static bool _ValidateArchitecture(LayerAppArchitectureCondition.MachineValue machineValue, LayerOSArchitectureCondition machineCondition)
        {
            return machineCondition.Architecture == machineValue;
        }

        /// <summary>
        /// For AND and OR, every nested condition must pass regardless of the operator, and any
        /// other operator fails the whole layer. Example: a layer in the x86 input with AND(OS x64,
        /// ...) is rejected.
        /// </summary>
        private static bool _ValidateArchitecture(LayerAppArchitectureCondition.MachineValue machineValue, LayerBoolCondition boolCondition)
        {
            switch (boolCondition.Op)
            {
                case LayerCondition.Operator.AND:
                case LayerCondition.Operator.OR:
                    {
                        foreach (LayerCondition sbc in boolCondition.Conditions)
                        {
                            if (!_ValidateArchitecture(machineValue, sbc))
                                return false;
                        }
                        return true;
                    }
            }

            return false;
        }

        private static void _MergeConfigs(Progress status, Configuration commonConfig, Configuration x86Configuration, Configuration x64Configuration)
        {
            // The common config is rebuilt from scratch: its own layers and startup files are
            // discarded, and only an empty Default layer sits beside the copied ones.
            commonConfig.Layers.Clear();
            commonConfig.StartupFiles.Clear(true);

            // Create a default layer that now contains the staging content for merging configurations together
            Layer defaultLayer = new Layer(commonConfig);
            defaultLayer.Name = "Default";
            commonConfig.Layers.Add(defaultLayer);

            commonConfig.OutputFile = null;

            // The x86 input is merged first, so its startup files are already present when the x64
            // pass looks for matches.
            _MergeArchitecture(status, "x86", commonConfig, x86Configuration, LayerAppArchitectureCondition.MachineValue.x86);
            _MergeArchitecture(status, "x64", commonConfig, x64Configuration, LayerAppArchitectureCondition.MachineValue.x64);
            
            // Since we're no longer performing merging that originally generated harvest files,
            // we need stage the files for any harvest rules still performing merging
            foreach(HarvestAction action in commonConfig.HarvestSettings.Actions)
            {
                // Only Merge actions with a Private path are staged: their sources are copied into
                // the named layer's files folder, joined with the action's path.
                if(action.ActionType == HarvestActionType.Merge && action.PathType == HarvestActionPathType.Private)
                {
                    string sFilesPath = commonConfig.GetFilesPathForLayer(action.LayerName);
                    Merger.CopySources(action.Nodes, System.IO.Path.Combine(sFilesPath, action.Path));
                }
            }
        }

        private static void _MergeArchitecture(Progress status, string prefix, Configuration commonConfig, Configuration config, LayerAppArchitectureCondition.MachineValue machine)
        {
            status.StartObject(String.Format(Braretro.Common.Config.Properties.Resources.StatueMergeArchitectureFormat, machine));

            foreach (StartupFile sf in config.StartupFiles)
            {
                _AddArchitectureStartupFile(commonConfig, machine, sf);
            }

            foreach (Layer layer in config.Layers)
            {
                _AddArchitectureLayer(prefix, commonConfig, machine, layer);
            }
        }

        private static void _AddArchitectureStartupFile(Configuration commonConfig, LayerAppArchitectureCondition.MachineValue machine, StartupFile startupFile)
        {
            // Any machine value other than x64 maps to x86.
            TargetArchitecture _target = machine == LayerAppArchitectureCondition.MachineValue.x64 ? TargetArchitecture.x64 : TargetArchitecture.x86;
            
            Braretro.Common.Config.StartupFile file = commonConfig.StartupFiles.GetStartupFileFromPath(startupFile.FullPath, startupFile.Tag);
            
            // If the found file has the same command line and its architecture differs from _target, set it to any and do not add a new startup file.
            if(file != null && file.CommandLine == startupFile.CommandLine && file.Architecture != _target)
            {
                // Example: the x86 pass adds app.exe as x86, and the x64 pass finds the same path,
                // tag and command line with architecture x86. The single entry then becomes
                // AnyCpu, and it is the default if either input's entry was.
                file.Architecture = TargetArchitecture.AnyCpu;
                file.Default |= startupFile.Default;
                return;
            }

            // This is reached when no entry matches, the command lines differ or the architectures
            // are equal; the new entry is then added beside any existing one for the same path and
            // tag.
            file = new StartupFile(commonConfig, startupFile.FullPath, startupFile.Tag, startupFile.CommandLine, startupFile.Default, _target);
            commonConfig.StartupFiles.Add(file);
        }

        private static void _AddArchitectureLayer(string prefix, Configuration commonConfig, LayerAppArchitectureCondition.MachineValue machineValue, Layer layer)
        {
            // Layer names get the architecture prefix, so Setup from the x64 input becomes
            // x64_Setup and the two inputs yield distinct names.
            Layer newLayer = layer.CreateCopy(commonConfig, false);
            newLayer.Name = prefix + "_" + layer.Name;
            newLayer.Condition = _CreateMachineRuntimeCondition(machineValue, layer.Condition);
            commonConfig.Layers.Add(newLayer);
        }

        /// <summary>
        /// A null condition becomes just the OS architecture condition; otherwise the original
        /// condition is ANDed with it. Either result contains an OS architecture condition, so
        /// ArchitectureConverter.IsMachineRuntimeCondition treats the merged layers as
        /// machine-specific.
        /// </summary>
        private static LayerCondition _CreateMachineRuntimeCondition(LayerAppArchitectureCondition.MachineValue machineValue, LayerCondition layerCondition)
        {
            LayerOSArchitectureCondition osAACondition = new LayerOSArchitectureCondition(machineValue);
            if (layerCondition == null)
                return osAACondition;

            LayerBoolCondition boolCondition = new LayerBoolCondition(LayerCondition.Operator.AND);
            boolCondition.Conditions.Add(osAACondition);
            boolCondition.Conditions.Add(layerCondition);
            return boolCondition;
        }
    }
}
