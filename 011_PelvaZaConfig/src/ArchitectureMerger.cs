/*
 * Merges separate x86, x64 and optional ARM64 configurations into one AnyCpu configuration by
 * rebuilding the common configuration in place. MergeArchitectures first checks that each input
 * really targets its own architecture: its target architecture, its startup files and every layer
 * condition. It then runs ArchitectureConverter.X86ToX64 on the x86 input, so that input is
 * changed too. Next it clears the common configuration's layers and startup files. Finally it
 * copies in each architecture's startup files and layers, gating every copied layer behind an OS
 * architecture condition. The same commonConfig object that was passed in is returned.
 */
using System;
using System.Collections.Generic;
using Braretro.Common.Utility;

namespace PelvaZa.Config
{
    /// <summary>
    /// <para>Contains static utilities which merge per-architecture configurations (x86, x64 and ARM64) into a single configuration.</para>
    /// </summary>
    public class ArchitectureMerger
    {
        /// <summary>
        /// Merges x86 and x64 configs into an 'any cpu' config.
        /// </summary>
        /// <param name="status">Progress tracker</param>
        /// <returns>Any Cpu configuration</returns>
        public static Configuration MergeArchitectures(Progress status, Configuration commonConfig, Configuration x86Configuration, Configuration x64Configuration, Configuration arm64Configuration = null)
        {
            // ARM64 is optional, but x86 and x64 are both required. When either is missing, null
            // is returned and nothing is changed; commonConfig itself is not checked for null.
            if (x86Configuration == null || x64Configuration == null)
            {
                return null;
            }

            // check all the conditions are set to x86 / x64 and the correct folders to be used for the file source
            if (!_ValidateArchitecture(OSArchitecture.x86, x86Configuration) || !_ValidateArchitecture(OSArchitecture.x64, x64Configuration))
            {
                // Validation runs before any conversion or clearing, so a rejected input leaves
                // all of the configurations as they were.
                throw new ArgumentException("Invalid architecture configuration");
            }

            // check all the conditions are set to arm64 and the correct folders to be used for the file source
            if (arm64Configuration != null && !_ValidateArchitecture(OSArchitecture.Arm64, arm64Configuration))
            {
                throw new ArgumentException("Invalid ARM64 architecture configuration");
            }

            // clean up incompatible registry - this might be due to importing from non-isolated registry. 
            ArchitectureConverter.X86ToX64(x86Configuration);

            // remove any machine env vars and set architecutre setting
            commonConfig.EnvironmentStats.Clear();
            // Machine environment entries are dropped and the target is switched to AnyCpu,
            // because the per-architecture layers now carry their own architecture conditions.
            commonConfig.VirtualMachine.TargetArchitecture = TargetArchitecture.AnyCpu;

            // The merge writes into commonConfig, which is the same object returned on the next
            // line.
            _MergeConfigs(status, commonConfig, x86Configuration, x64Configuration, arm64Configuration);
            return commonConfig;
        }

        /// <summary>
        /// Before we merge, there are certain features that times are not yet supported so we need to verify that 
        /// pre-conditions hold true so we don't compromise the data, examples:
        /// Directory mergining is not supported in a selected set of conditions.
        /// </summary>
        /// <param name="machineValue">Can either be x86, x64 or ARM64 architecture</param>
        /// <param name="configuration">Configuration to verify</param>
        /// <returns>True if the preconditions have been met, false if not met.</returns>
        private static bool _ValidateArchitecture(OSArchitecture machineValue, Configuration configuration)
        {
            // All three checks must pass. The configuration's own target must equal the machine
            // value, and its startup files and layer conditions must not name another
            // architecture.
            if (!_ValidateArchitecture(machineValue, configuration.VirtualMachine.TargetArchitecture))
            {
                return false;
            }

            if (!_ValidateArchitecture(machineValue, configuration.StartupFiles))
            {
                return false;
            }

            if (!_ValidateArchitecture(machineValue, configuration.Layers))
            {
                return false;
            }

            return true;
        }

        private static bool _ValidateArchitecture(OSArchitecture machineValue, TargetArchitecture targetArchitecture)
        {
            // Any machine value other than the three listed falls through the switch and is
            // accepted.
            switch (machineValue)
            {
                case OSArchitecture.x86:
                    if (targetArchitecture != TargetArchitecture.x86)
                    {
                        return false;
                    }
                    break;
                case OSArchitecture.x64:
                    if (targetArchitecture != TargetArchitecture.x64)
                    {
                        return false;
                    }
                    break;
                case OSArchitecture.Arm64:
                    if (targetArchitecture != TargetArchitecture.Arm64)
                    {
                        return false;
                    }
                    break;
            }

            return true;
        }

        private static bool _ValidateArchitecture(OSArchitecture machineValue, StartupFileCollection startupFiles)
        {
            foreach (var startupFile in startupFiles)
            {
                // Startup files marked AnyCpu are accepted for every architecture; any other value
                // must match the machine value exactly.
                if (startupFile.Architecture != TargetArchitecture.AnyCpu && !_ValidateArchitecture(machineValue, startupFile.Architecture))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool _ValidateArchitecture(OSArchitecture machineValue, Layers layers)
        {
            foreach (var layer in layers)
            {
                if (!_ValidateArchitecture(machineValue, layer))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool _ValidateArchitecture(OSArchitecture machineValue, Layer layer)
        {
            return _ValidateArchitecture(machineValue, layer.Condition);
        }

        private static bool _ValidateArchitecture(OSArchitecture machineValue, LayerCondition layerCondition)
        {
            // Only OS architecture and boolean conditions are inspected. Every other condition
            // type is accepted, and so is a null condition, because the type tests fail on null.
            if (layerCondition is LayerOSArchitectureCondition)
            {
                return _ValidateArchitecture(machineValue, layerCondition as LayerOSArchitectureCondition);
            }

            if (layerCondition is LayerBoolCondition)
            {
                return _ValidateArchitecture(machineValue, layerCondition as LayerBoolCondition);
            }

            return true;
        }

        private static bool _ValidateArchitecture(OSArchitecture machineValue, LayerOSArchitectureCondition machineCondition)
        {
            // Requires an exact match, so a layer conditioned on x64 inside the x86 configuration
            // fails the whole validation.
            return machineCondition.Architecture == machineValue;
        }

        private static bool _ValidateArchitecture(OSArchitecture machineValue, LayerBoolCondition boolCondition)
        {
            // Only AND and OR conditions are accepted. Each subcondition is then checked
            // recursively, so a nested condition for another architecture is rejected even under
            // OR.
            switch (boolCondition.Op)
            {
                case LayerCondition.Operator.AND:
                case LayerCondition.Operator.OR:
                    break;
                default:
                    // anything except For All and For Any not supported for directory merging
                    return false;
            }

            foreach (var condition in boolCondition.Conditions)
            {
                if (!_ValidateArchitecture(machineValue, condition))
                {
                    return false;
                }
            }

            return true;
        }

        private static void _MergeConfigs(Progress status, Configuration commonConfig, Configuration x86Configuration, Configuration x64Configuration, Configuration arm64Configuration = null)
        {
            var architectures = new List<Config.NamedConfiguration>();
            architectures.Add(new Config.NamedConfiguration("x86", x86Configuration));
            architectures.Add(new Config.NamedConfiguration("x64", x64Configuration));
            if (arm64Configuration != null)
            {
                architectures.Add(new Config.NamedConfiguration("arm64", arm64Configuration));
            }

            // Whatever layers and startup files commonConfig held before are discarded. It then
            // receives a single layer named Default, followed by the copied architecture layers.
            commonConfig.Layers.Clear();
            commonConfig.StartupFiles.Clear(true);

            // add default layer
            var defaultLayer = new Layer(commonConfig);
            defaultLayer.Name = "Default";
            commonConfig.Layers.Add(defaultLayer);

            commonConfig.OutputFile = null;

            // Layers are appended in a fixed order: x86 first, then x64, then arm64. Startup file
            // merging depends on this order, because x64 entries are compared against x86 entries
            // that are already present.
            _MergeArchitecture(status, "x86", commonConfig, x86Configuration, OSArchitecture.x86);
            _MergeArchitecture(status, "x64", commonConfig, x64Configuration, OSArchitecture.x64);
            if (arm64Configuration != null)
            {
                _MergeArchitecture(status, "arm64", commonConfig, arm64Configuration, OSArchitecture.Arm64);
            }

            // replace directory actions (blank layer) in the arch configs with copy actions in the common config
            foreach (var action in commonConfig.HarvestSettings.Actions)
            {
                // Once all layers are in place, each harvest action that adds a layer path has its
                // nodes copied into the common configuration's files folder for that layer,
                // combined with the action's path.
                if (action.ActionType == HarvestActionType.Add && action.PathType == HarvestPathType.Layer)
                {
                    var sourceLayerFilesPath = commonConfig.GetFilesPathForLayer(action.LayerName);
                    Merger.CopySources(action.Nodes, System.IO.Path.Combine(sourceLayerFilesPath, action.Path));
                }
            }
        }

        private static void _MergeArchitecture(Progress status, string prefix, Configuration commonConfig, Configuration config, OSArchitecture machine)
        {
            // Reports one progress object per architecture, formatted with the machine value.
            status.StartObject(string.Format(Properties.Resources.StatueMergeArchitectureFormat, machine));

            foreach (var startupFile in config.StartupFiles)
            {
                _AddArchitectureStartupFile(commonConfig, machine, startupFile);
            }

            foreach (var layer in config.Layers)
            {
                _AddArchitectureLayer(prefix, commonConfig, machine, layer);
            }
        }

        private static TargetArchitecture _MachineValueToTargetArchitecture(OSArchitecture machine)
        {
            switch (machine)
            {
                case OSArchitecture.x86:
                    return TargetArchitecture.x86;
                case OSArchitecture.x64:
                    return TargetArchitecture.x64;
                case OSArchitecture.Arm64:
                    return TargetArchitecture.Arm64;
                default:
                    // Any machine value outside x86, x64 and Arm64 throws instead of being mapped.
                    throw new ArgumentException(string.Format("Unsupported machine value: {0}", machine));
            }
        }

        private static void _AddArchitectureStartupFile(Configuration commonConfig, OSArchitecture machine, StartupFile startupFile)
        {
            var fileArchitecture = _MachineValueToTargetArchitecture(machine);
            // Looks for an existing common startup entry with the same full path and tag.
            var startup = commonConfig.StartupFiles.GetStartupFileFromPath(startupFile.FullPath, startupFile.Tag);
            // Example: x86 adds app.exe with tag T and command line "/a" as an x86 entry. x64 then
            // finds that entry with the same command line and a different architecture, so it
            // turns it into AnyCpu and ORs the Default flags. If the command lines differ, a
            // separate x64 entry is added instead.
            if (startup != null && startup.CommandLine == startupFile.CommandLine && startup.Architecture != fileArchitecture)
            {
                startup.Architecture = TargetArchitecture.AnyCpu;
                startup.Default |= startupFile.Default;
            }
            else
            {
                startup = new StartupFile(commonConfig, startupFile.FullPath, startupFile.Tag, startupFile.CommandLine, startupFile.Default, fileArchitecture);
                commonConfig.StartupFiles.Add(startup);
            }
        }

        private static void _AddArchitectureLayer(string prefix, Configuration commonConfig, OSArchitecture machineValue, Layer layer)
        {
            var newLayer = layer.CreateCopy(commonConfig, false);
            // Prefixes the layer name with the architecture, so an x64 layer named Base becomes
            // x64_Base. This keeps the names distinct across the merged configurations.
            newLayer.Name = prefix + "_" + layer.Name;
            // The copy's condition restricts the layer to the architecture it came from, wrapping
            // any condition the layer already had.
            newLayer.Condition = _CreateMachineRuntimeCondition(machineValue, layer.Condition);
            commonConfig.Layers.Add(newLayer);
        }

        private static LayerCondition _CreateMachineRuntimeCondition(OSArchitecture machineValue, LayerCondition layerCondition)
        {
            // With no existing condition, the layer gets only the OS architecture condition.
            // Otherwise both are combined with AND, for example (OS is x64) AND (the original
            // condition).
            var machineRuntimeCondition = new LayerOSArchitectureCondition(machineValue);
            if (layerCondition == null)
            {
                return machineRuntimeCondition;
            }

            var newCondition = new LayerBoolCondition(LayerCondition.Operator.AND);
            newCondition.Conditions.Add(machineRuntimeCondition);
            newCondition.Conditions.Add(layerCondition);
            return newCondition;
        }
    }
}
