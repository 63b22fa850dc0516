/*
 * Implements the config command, which records option values in private fields, checks how they
 * combine, then applies each requested change to the current settings and trusted-source list
 * before saving and printing them. The constructor registers options whose callbacks only store
 * values. OverrideAfterHandlingArgumentsBeforeRun rejects a domain given together with reset.
 * RunWithOutput either swaps in a new Settings and clears trusted sources, or applies features,
 * domain, composition mode, paths, trusted sources, cache size and cleanup timing in that order,
 * returning at the first failure. Settings and trusted sources are written and reloaded for
 * display only after every step succeeds.
 */
using ManyConsole;
using System;
using System.Collections.Generic;
using System.Linq;
using Braretro.Cmd.Containers;
using Braretro.Cmd.Images;
using Braretro.Cmd.Output;
using Braretro.Cmd.Security;
using Braretro.Cmd.Properties;
using Braretro.Common.Utility;
using Braretro.Common.Logging;
using static Braretro.Common.Logging.LogManager;


namespace Braretro.Cmd.Commands
{
    public class ConfigCommand : OutputCommand
    {
        /// <summary>
        /// Names accepted by --enable and --disable; the deprecated flags map onto these members
        /// through ToString, so renaming a member changes what users must type.
        /// </summary>
        private enum Feature
        {
            ImageIndexing,
            DirectDownload,
            DrmLogging,
            BraretroDrive,
            MergeIsolation,
            LocalNetworkAccess,
            AssemblyCache
        }

        private class FeatureOption
        {
            /// <summary>
            /// Array order sets the order of names in the help text. Hidden entries are left out of
            /// help but still parse, because _HandleFeatures parses against the Feature enum, not
            /// this array.
            /// </summary>
            public static readonly FeatureOption[] Options = new[]
            {
                    new FeatureOption(Feature.DirectDownload),
                    new FeatureOption(Feature.DrmLogging, true),
                    new FeatureOption(Feature.ImageIndexing, true),
                    new FeatureOption(Feature.MergeIsolation),
                    new FeatureOption(Feature.BraretroDrive),
                    new FeatureOption(Feature.LocalNetworkAccess),
                    new FeatureOption(Feature.AssemblyCache)
            };

            public Feature Feature { get; private set; }
            public bool Hidden { get; private set; }

            public FeatureOption(Feature f, bool hidden = false)
            {
                this.Feature = f;
                this.Hidden = hidden;
            }

            public static string GetHelpText()
            {
                // Only non-hidden features are listed, e.g. "DirectDownload, MergeIsolation,
                // BraretroDrive, LocalNetworkAccess, AssemblyCache".
                return string.Join(", ", Options.Where(o => !o.Hidden).Select(o => o.Feature.ToString()));
            }
        }

        public ConfigCommand() : base(true)
        {
            IsCommand("config", Resources.Config_Command_ShortDescription);
            // Option callbacks only store values; nothing is validated or applied until
            // RunWithOutput, so a repeated value option keeps its last value.
            HasOption<string>("debug-vm-path=", Resources.Config_Help_DebugXvm, opt => _debugXvmPath = opt);
            HasOption<string>("domain=", Resources.Config_Help_Domain, opt =>  _newDomain = opt);
            // hub= writes the same field as domain=, so whichever of the two appears last on the
            // command line wins.
            HasOption<string>("hub=", Resources.Config_Help_Domain, opt => _newDomain = opt, true);
            // reset takes no value; the callback ignores opt and only sets the flag, as no-verify
            // does below.
            HasOption<string>("reset", Resources.Config_Help_Reset, opt => _reset = true);
            HasOption<string>("container-path=", Resources.Config_Help_SandboxPath, opt => _sandboxPath = opt);
            HasOption<string>("image-path=", Resources.Config_Help_ImagePath, opt => _imagePath = opt);
            HasOption<string>("storage-path=", Resources.Config_Help_StoragePath, opt => _storagePath = opt);
            HasOption<string>("using=", Resources.Config_Help_Using, opt => _using = opt);
            HasOption<string>("image-cache-size=", Resources.Config_Help_ImageCacheSize, opt => _imageCacheSize = opt);
            HasOption<string>("gci-interval=", Resources.Config_Help_GciIntervalHelp, opt => _autoGciIntervalMinutes = opt);
            HasOption<string>("gci-expiration=", Resources.Config_Help_GciExpirationHelp, opt => _gciExpirationDays = opt);

            HasOption<string>("no-verify", "Disables verification of input", opt => _skipVerification = true, true);

            // Each --enable or --disable appends a (name, state) pair in command-line order, so a
            // later entry for the same feature overwrites an earlier one in _HandleFeatures; e.g.
            // --enable=AssemblyCache --disable=AssemblyCache ends disabled.
            HasOption<string>("enable=", string.Format(Resources.Config_Help_EnableFormat1, FeatureOption.GetHelpText()), opt => _featureParams.Add(new Tuple<string, bool>(opt, true)));
            HasOption<string>("disable=", string.Format(Resources.Config_Help_DisableFormat1, FeatureOption.GetHelpText()), opt => _featureParams.Add(new Tuple<string, bool>(opt, false)));

            // The three trusted-source options share one case-insensitive dictionary: true means
            // trust, false block, null remove. The last option naming a source wins, e.g.
            // add-trusted-source=X then remove-trusted-source=x leaves a single removal for that
            // source.
            HasOption<string>("add-trusted-source=", Resources.Config_Help_AddTrustedSource, v => _trustedSources[v] = true);
            HasOption<string>("block-trusted-source=", Resources.Config_Help_BlockTrustedSource, v => _trustedSources[v] = false);
            HasOption<string>("remove-trusted-source=", Resources.Config_Help_RemoveTrustedSource, v => _trustedSources[v] = null);

            // Deprecated Options
            HasOption<string>("enable-image-indexing", Resources.Config_Help_EnableImageIndex, opt => _featureParams.Add(new Tuple<string, bool>(Feature.ImageIndexing.ToString(), true)), true);
            // Deprecated flags append to the same _featureParams list as --enable and --disable,
            // so they are resolved together in command-line order.
            HasOption<string>("disable-image-indexing", Resources.Config_Help_DisableImageIndex, opt => _featureParams.Add(new Tuple<string, bool>(Feature.ImageIndexing.ToString(), false)), true);
            HasOption<string>("enable-direct-image-download", Resources.Config_Help_EnableDirectImageDownload, opt =>  _featureParams.Add(new Tuple<string, bool>(Feature.DirectDownload.ToString(), true)), true);
            HasOption<string>("disable-direct-image-download", Resources.Config_Help_DisableDirectImageDownload, opt => _featureParams.Add(new Tuple<string, bool>(Feature.DirectDownload.ToString(), false)), true);
            HasOption<string>("enable-braretro-drive", Resources.Config_Help_EnableBraretroDrive, opt => _featureParams.Add(new Tuple<string, bool>(Feature.BraretroDrive.ToString(), true)), true);
            HasOption<string>("disable-braretro-drive", Resources.Config_Help_DisableBraretroDrive, opt => _featureParams.Add(new Tuple<string, bool>(Feature.BraretroDrive.ToString(), false)), true);

            HasOption<string>("disable-logging", "Disables drm logging", opt => _featureParams.Add(new Tuple<string, bool>(Feature.DrmLogging.ToString(), false)), true);
            HasOption<string>("enable-logging", "Enables drm logging", opt => _featureParams.Add(new Tuple<string, bool>(Feature.DrmLogging.ToString(), true)), true);

            // as-inherit and as-override set the same nullable field, so the last one given wins;
            // RunWithOutput rejects either outside the all-users context.
            HasOption<string>("as-inherit", Resources.Config_Help_ApplyAsInherit, opt => _allUsersCompositionMode = Settings.CompositionMode.Inherit);
            HasOption<string>("as-override", Resources.Config_Help_ApplyAsOverride, opt => _allUsersCompositionMode = Settings.CompositionMode.Override);
        }

        private string _newDomain;
        private bool _reset;
        private string _debugXvmPath;
        private string _using;
        private string _storagePath;
        private string _sandboxPath;
        /// <summary>
        /// Null means neither --as-inherit nor --as-override was given, which leaves Settings.Mode
        /// unchanged.
        /// </summary>
        private Braretro.Cmd.Settings.CompositionMode? _allUsersCompositionMode;
        private string _imagePath;
        private bool _skipVerification;
        /// <summary>
        /// Numeric options are kept as raw strings and parsed in RunWithOutput, where a bad value
        /// is reported with its own Config_Invalid resource.
        /// </summary>
        private string _imageCacheSize;
        private string _autoGciIntervalMinutes;
        private string _gciExpirationDays;
        private List<Tuple<string, bool>> _featureParams = new List<Tuple<string, bool>>();
        private Dictionary<string, bool?> _trustedSources = new Dictionary<string, bool?>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Runs the base checks first and returns their message unchanged. Otherwise the only extra
        /// rule is that a non-empty domain cannot be combined with --reset, which yields a help
        /// error; returning null lets the command proceed to RunWithOutput.
        /// </summary>
        public override ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
        {
            var message = base.OverrideAfterHandlingArgumentsBeforeRun(remainingArguments);
            if (message != null)
            {
                return message;
            }

            if (!string.IsNullOrEmpty(_newDomain) && _reset)
            {
                return new ConsoleHelpError(Resources.Command_Error_Parameters);
            }
            return null;
        }

        /// <summary>
        /// Every early return happens before SaveForUser, so a failing option leaves nothing
        /// persisted even if earlier options were already applied to the in-memory settings.
        /// </summary>
        public override Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
        {
            var settings = Paths.Current.Settings;

            var trustedSources = TrustedSources.Load();
            if (_reset)
            {
                // Reset domain, reset havit files.
                settings = new Settings();
                // Reset skips every other option: no feature, path or trusted-source flag is
                // applied, and the emptied list is saved below.
                trustedSources.Clear();
            }
            else
            {
                // Features are applied first; an unknown feature name aborts before the domain or
                // any path is touched.
                var result = _HandleFeatures(settings);
                if (result.IsFailure)
                {
                    return result;
                }

                if (!string.IsNullOrEmpty(_newDomain))
                {
                    // The second argument requests verification of the domain unless --no-verify
                    // was given.
                    var setResult = settings.SetDomain(_newDomain, !_skipVerification);
                    if (setResult.IsFailure)
                    {
                        return setResult.ToResult();
                    }
                }

                if (_allUsersCompositionMode.HasValue)
                {
                    // The composition mode is only accepted in the all-users context; otherwise
                    // the command fails with the message below.
                    if (!AllUsers.Enabled)
                    {
                        return Result.Failed("Setting a configuration --as-override or --as-inherit must be specified with --all-users");
                    }
                    settings.Mode = _allUsersCompositionMode.Value;
                }

                if (_debugXvmPath != null)
                {
                    // An empty path skips the existence check, so --debug-vm-path= stores an empty
                    // value; a non-empty path must name an existing file.
                    if (!string.IsNullOrEmpty(_debugXvmPath) && !LongFile.FileExists(_debugXvmPath))
                    {
                        return Result.Failed(Resources.Config_InvalidDebugXvmPath);
                    }
                    settings.DebugXvmPath = _debugXvmPath;
                }

                if (_using != null)
                {
                    // The list is parsed only to validate it; the parsed images are discarded and
                    // the raw string is stored.
                    var loadResult = ImageList.ParseImages(_using, true);
                    if (loadResult.IsFailure)
                    {
                        return loadResult.ToResult();
                    }
                    settings.Using = _using;
                }

                if (_storagePath != null)
                {
                    try
                    {
                        // An empty string skips directory creation and is stored as is. A missing
                        // non-empty directory is created, and any exception from creation or from
                        // the setter is logged at Verbose level and turned into a failure.
                        if (_storagePath != string.Empty && !LongFile.DirectoryExists(_storagePath))
                        {
                            // Try to create the directory to check we have write access.
                            LongFile.CreateDirectory(_storagePath, true);
                        }

                        settings.StoragePath = _storagePath;
                    }
                    catch (Exception e)
                    {
                        LogManager.Current.Trace(TraceLevel.Verbose, "Exception while setting storage path to '{0}': {1}", _storagePath, e);
                        return Result.Failed(Resources.Config_InvalidStoragePath);
                    }
                }

                if (_sandboxPath != null)
                {
                    try
                    {
                        // Same pattern as the storage path, failing with the container-path
                        // resource.
                        if (_sandboxPath != string.Empty && !LongFile.DirectoryExists(_sandboxPath))
                        {
                            // Try to create the directory to check we have write access.
                            LongFile.CreateDirectory(_sandboxPath, true);
                        }

                        settings.SandboxPath = _sandboxPath;
                    }
                    catch (Exception e)
                    {
                        LogManager.Current.Trace(TraceLevel.Verbose, "Exception while setting sandbox path to '{0}': {1}", _sandboxPath, e);
                        return Result.Failed(Resources.Config_InvalidContainerPath);
                    }
                }

                if (_imagePath != null)
                {
                    try
                    {
                        if (_imagePath != string.Empty)
                        {
                            // The literal values allusers and all-users are aliases for the shared
                            // all-users image repository path; the alias replaces _imagePath
                            // before the existence check and the assignment.
                            if (string.Equals(_imagePath, "allusers") || string.Equals(_imagePath, "all-users"))
                            {
                                _imagePath = Paths.AllUsersSharedImageRepoPath;
                            }

                            if (!LongFile.DirectoryExists(_imagePath))
                            {
                                // Try to create the directory to check we have write access.
                                LongFile.CreateDirectory(_imagePath, true);
                            }
                        }

                        settings.ImagePath = _imagePath;
                        // Runs after ImagePath is assigned and receives the whole settings object.
                        // It also runs when the path is empty, and any exception it throws is
                        // reported like a bad path.
                        GrantUserConfigPermissions.GrantRepoPermission(settings);
                    }
                    catch (Exception e)
                    {
                        LogManager.Current.Trace(TraceLevel.Verbose, "Exception while setting image path to '{0}': {1}", _imagePath, e);
                        return Result.Failed(Resources.Config_InvalidContainerPath);
                    }
                }

                if (_trustedSources.Any())
                {
                    // Changes are applied in dictionary enumeration order and stop at the first
                    // failed Remove, Trust or Block; changes already made stay unsaved because the
                    // save below is skipped.
                    foreach (var trustConfig in _trustedSources)
                    {
                        Result change;
                        if (!trustConfig.Value.HasValue)
                        {
                            change = trustedSources.Remove(trustConfig.Key).ToResult();
                        }
                        else if (trustConfig.Value.Value)
                        {
                            change = trustedSources.Trust(trustConfig.Key).ToResult();
                        }
                        else
                        {
                            change = trustedSources.Block(trustConfig.Key).ToResult();
                        }

                        if (change.IsFailure)
                        {
                            return change;
                        }
                    }
                }


                if (_imageCacheSize != null)
                {
                    try
                    {
                        // Int64.Parse throws on empty, non-numeric or out-of-range text, e.g.
                        // 99999999999999999999. Unlike the two GCI options below, an empty string
                        // reaches Parse here and fails.
                        settings.ImageCacheSizeLimit = Int64.Parse(_imageCacheSize);
                    }
                    catch (Exception e)
                    {
                        LogManager.Current.Trace(TraceLevel.Verbose, "Exception while setting image cache size to {0}: {1}", _imageCacheSize, e);
                        return Result.Failed(Resources.Config_InvalidImageCacheSize);
                    }
                }

                // An empty value counts as not given, so --gci-interval= cannot clear the
                // interval; text outside Int32 range fails, e.g. 3000000000.
                if (!string.IsNullOrEmpty(_autoGciIntervalMinutes))
                {
                    try
                    {
                        settings.AutoGciInterval = Int32.Parse(_autoGciIntervalMinutes);
                    }
                    catch (Exception e)
                    {
                        LogManager.Current.Trace(TraceLevel.Verbose, "Exception while setting gci interval to {0}: {1}", _autoGciIntervalMinutes, e);
                        return Result.Failed(Resources.Config_InvalidGcInterval);
                    }
                }

                // Same rules as the interval: empty is ignored and only text that parses as Int32
                // is stored.
                if (!string.IsNullOrEmpty(_gciExpirationDays))
                {
                    try
                    {
                        settings.GciExpiration = Int32.Parse(_gciExpirationDays);
                    }
                    catch (Exception e)
                    {
                        LogManager.Current.Trace(TraceLevel.Verbose, "Exception while setting gci expiration to {0}: {1}", _gciExpirationDays, e);
                        return Result.Failed(Resources.Config_InvalidGcExpiration);
                    }
                }
            }

            // Save new settings.
            settings.SaveForUser();
            // Settings are saved before trusted sources; if SaveForUser throws, the trusted-source
            // changes are not written.
            trustedSources.Save();

            // Only display settings for this user in the Machine (all-users) context
            if (AllUsers.Enabled)
            {
                // The list is reloaded from storage instead of printing the in-memory copy.
                // Outside all-users mode the load receives settings.Mode, so the printed list
                // follows that composition mode.
                trustedSources = Braretro.Cmd.TrustedSources.Load();
            }
            else
            {
                trustedSources = Braretro.Cmd.TrustedSources.Load(settings.Mode);
            }

            settings.PrintValues(lineOutput);
            trustedSources.PrintValues(lineOutput);

            // The result carries the service topology's domain as HubUrl, including after --reset.
            var settingsMeta = settings.ServiceTopology.Domain.ToString();
            return new Result() { Configuration = new ConfigurationResult() { HubUrl = settingsMeta } };
        }


        /// <summary>
        /// Collapses the recorded feature parameters into one state per feature, then writes only
        /// the named features into settings; features that were not named keep their current
        /// values.
        /// </summary>
        private Result _HandleFeatures(Settings settings)
        {
            // Map from feature name to enabled status (no parameters means all have this same status)
            var features = new Dictionary<Feature, bool>();

            foreach (var param in _featureParams)
            {
                Feature f;
                // Parsing ignores case, so "turbodrive" and "BraretroDrive" both match.
                if (!Enum.TryParse(param.Item1, true, out f))
                {
                    // The first unrecognized name fails the whole call before any feature is
                    // written, because all parsing happens before the assignments below.
                    return Result.Failed("Invalid feature: " + param.Item1);
                }

                features[f] = param.Item2;
            }

            // With no feature options the settings are left untouched.
            if (features.Count == 0)
            {
                return Result.Success();
            }

            // enabled is reused as the out variable for each lookup; its initial false never
            // reaches settings, since each assignment is guarded by TryGetValue.
            bool enabled = false;
            if (features.TryGetValue(Feature.ImageIndexing, out enabled))
            {
                settings.EnableImageIndexing = enabled;
            }
            if (features.TryGetValue(Feature.DirectDownload, out enabled))
            {
                settings.EnableDirectImageDownload = enabled;
            }
            if (features.TryGetValue(Feature.DrmLogging, out enabled))
            {
                settings.EnableDrmLogging = enabled;
            }
            if (features.TryGetValue(Feature.BraretroDrive, out enabled))
            {
                settings.EnableBraretroDrive = enabled;
            }
            if (features.TryGetValue(Feature.MergeIsolation, out enabled))
            {
                settings.EnableMergeIsolation = enabled;
            }
            if (features.TryGetValue(Feature.LocalNetworkAccess, out enabled))
            {
                settings.EnableLocalNetworkAccess = enabled;
            }
            if (features.TryGetValue(Feature.AssemblyCache, out enabled))
            {
                settings.EnableAssemblyCache = enabled;
            }
            return Result.Success();
        }
    }
}
