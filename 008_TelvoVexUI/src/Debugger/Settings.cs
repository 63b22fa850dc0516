using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Braretro.Common.Logging;

namespace TelvoVex.UI.Debugger
{
    /// <summary>
    /// The debugger's own settings, kept as JSON beside its saved workspace. Current reads the file
    /// once; a missing or unreadable file gives the defaults. Save writes every value back.
    /// </summary>
    [DataContract]
    public class Settings
    {
        public static readonly string SettingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Braretro", "debugger_settings.json");

        private static Settings _current;

        public static Settings Current
        {
            get { return _current ?? (_current = Load(SettingsPath)); }
        }

        /// <summary>
        /// The editor that opens text files; null opens them with the system's default program.
        /// </summary>
        [DataMember(Name = "textEditorPath", EmitDefaultValue = false)]
        public string TextEditorPath { get; set; }

        /// <summary>
        /// The diff tool, started with the two file paths as its arguments.
        /// </summary>
        [DataMember(Name = "textDiffPath", EmitDefaultValue = false)]
        public string TextDiffPath { get; set; }

        [DataMember(Name = "hideTextEditorConsole")]
        public bool HideTextEditorConsole { get; set; }

        [DataMember(Name = "hideTextDiffConsole")]
        public bool HideTextDiffConsole { get; set; }

        [DataMember(Name = "workspaceSaveOption")]
        public Workspace.WorkspaceSaveOptions WorkspaceSaveOption { get; set; }

        [DataMember(Name = "normalizationRulesPath", EmitDefaultValue = false)]
        private string _normalizationRulesPath;

        /// <summary>
        /// The JSON file of log normalization rules, by default beside the settings file.
        /// </summary>
        public string NormalizationRulesPath
        {
            get { return _normalizationRulesPath ?? Path.Combine(Path.GetDirectoryName(_path), "debugger_normalization_rules.json"); }
            set { _normalizationRulesPath = value; }
        }

        private string _path;

        public static Settings Load(string path)
        {
            Settings settings = null;
            try
            {
                if (File.Exists(path))
                {
                    using (var fs = File.OpenRead(path))
                    {
                        settings = new DataContractJsonSerializer(typeof(Settings)).ReadObject(fs) as Settings;
                    }
                }
            }
            catch (Exception e)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception while loading debugger settings from '{0}': {1}", path, e);
            }
            settings = settings ?? new Settings();
            settings._path = path;
            return settings;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            using (var fs = new FileStream(_path, FileMode.Create))
            {
                new DataContractJsonSerializer(typeof(Settings)).WriteObject(fs, this);
            }
        }
    }
}
