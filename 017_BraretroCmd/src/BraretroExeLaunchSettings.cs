/*
 * Holds the five launcher settings (hub address, isolation, launch-settings dialog flag, sync and
 * update check) as readonly fields and moves them between a JSON settings file and option objects.
 * Load reads a "launch" object and an optional "config" object, and Save writes the same two
 * objects with the same keys. Equals and GetHashCode compare by value, so a loaded copy can be
 * checked against another instance.
 */
using System;

using PelvaZa.Config;
using Braretro.Cmd.Isolation;

using Newtonsoft.Json.Linq;
using System.IO;
using System.Text;

namespace Braretro.Cmd
{
    /// <summary>
    /// These settings are specifically for the launcher executables
    /// </summary>
    public class BraretroExeLaunchSettings
    {
        public readonly IsolationSetting Isolation;
        public readonly bool ShowLaunchSettings;
        public readonly bool Sync;
        public readonly bool CheckForUpdates;
        public readonly string Hub;

        public BraretroExeLaunchSettings(string hub, bool showLaunchSettingsDialog, IsolationSetting isolation, bool sync, bool checkForUpdates)
        {
            Hub = hub;
            Isolation = isolation;
            ShowLaunchSettings = showLaunchSettingsDialog;
            CheckForUpdates = checkForUpdates;
            Sync = sync;
        }

        /// <summary>
        /// Copies the output options into launcher settings. The isolation level and options are
        /// combined into one IsolationSetting, and EnableAutoUpdate and EnableSync map to
        /// CheckForUpdates and Sync.
        /// </summary>
        public BraretroExeLaunchSettings(BraretroExeOutputOptions options)
        {
            ShowLaunchSettings = options.ShowLaunchSettings;
            CheckForUpdates = options.EnableAutoUpdate;
            Sync = options.EnableSync;
            Isolation = new IsolationSetting(options.IsoLevel, options.IsoOptions);
            Hub = options.Hub;
        }

        /// <summary>
        /// Fully defined default settings
        /// </summary>
        public static BraretroExeLaunchSettings Default
        {
            // Builds a new instance on every read, so callers never share one default object. Load
            // uses it for the fallback hub and the fallback isolation.
            get
            {
                return new BraretroExeLaunchSettings(
                    "https://hub.example",
                    false,
                    new IsolationSetting(IsolationLevel.WriteCopy, IsolationOption.MergeUser),
                    false,
                    false);
            }
        }

        public static BraretroExeLaunchSettings Load(string settingPath)
        {
            // The file is read as UTF-8. The "launch" object supplies the isolation and the three
            // flags, and its key "showLaunchOptions" feeds ShowLaunchSettings.
            JObject o = JObject.Parse(File.ReadAllText(settingPath, Encoding.UTF8));

            JToken l = o["launch"];
            string isolationString = l.Value<string>("isolation");
            bool showLaunchSettings = l.Value<bool>("showLaunchOptions");
            bool sync = l.Value<bool>("sync");
            bool checkForUpdates = l.Value<bool>("checkForUpdates");
            
            // The hub starts as the default and is replaced only when a "config" object exists and
            // its "hub" value is non-empty, so a file without that section still loads.
            string hub = BraretroExeLaunchSettings.Default.Hub;
            JToken c = o["config"];
            if (c != null)
            {
                string hubValue = c.Value<string>("hub");
                if (!string.IsNullOrEmpty(hubValue))
                    hub = hubValue;
            }

            // The isolation string is the text that Save writes with ToFriendlyString. If it
            // cannot be parsed, the default isolation is used instead of failing the load.
            Return<IsolationSetting> isolationR = IsolationSettingParser.FromString(isolationString, null);
            if (isolationR.IsFailure)
            {
                // Should never fail, if it does, use default.
                isolationR = BraretroExeLaunchSettings.Default.Isolation;
            }

            return new BraretroExeLaunchSettings(hub, showLaunchSettings, isolationR.Value, sync, checkForUpdates);
        }

        public void Save(string settingsPath)
        {
            // These keys must match the ones Load reads, so a saved file loads back to an equal
            // instance as long as the isolation text round-trips through the parser.
            JObject o = new JObject(
                new JProperty("launch", new JObject(
                    new JProperty("isolation", this.Isolation.ToFriendlyString()),
                    new JProperty("showLaunchOptions", this.ShowLaunchSettings),
                    new JProperty("sync", this.Sync),
                    new JProperty("checkForUpdates", this.CheckForUpdates)
                    )),
                new JProperty("config", new JObject(
                    new JProperty("hub", this.Hub)
                    ))
            );

            File.WriteAllText(settingsPath, o.ToString());
        }

        public override bool Equals(object obj)
        {
            BraretroExeLaunchSettings rhs = obj as BraretroExeLaunchSettings;
            if (rhs == null)
                return false;

            return this.CheckForUpdates == rhs.CheckForUpdates
                && this.Isolation.Equals(rhs.Isolation)
                && this.ShowLaunchSettings == rhs.ShowLaunchSettings
                && this.Sync == rhs.Sync
                && this.Hub == rhs.Hub;
        }

        /// <summary>
        /// XORs the hashes of the same five fields that Equals compares, so equal instances give
        /// equal hash codes.
        /// </summary>
        public override int GetHashCode()
        {
            return this.CheckForUpdates.GetHashCode()
                ^ this.Isolation.GetHashCode()
                ^ this.ShowLaunchSettings.GetHashCode()
                ^ this.Sync.GetHashCode()
                ^ this.Hub.GetHashCode();
        }
    }
}
