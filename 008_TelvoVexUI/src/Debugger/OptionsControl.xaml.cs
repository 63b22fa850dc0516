/*
 * Backs the debugger options form and exposes typed properties over its text boxes, check boxes
 * and combo boxes. The constructor loads enum names into the combo boxes, and the skin and
 * save-option properties convert between those names and enum values. The text editor path shows a
 * placeholder in place of an empty value. The button handlers work with the normalization rules
 * file at Settings.Current.NormalizationRulesPath.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using TelvoVex.UI.Debugger.Logs;

namespace TelvoVex.UI.Debugger
{
    public partial class OptionsControl : UserControl
    {
        /// <summary>
        /// This placeholder text stands in for "no editor configured" and is never returned as a
        /// path.
        /// </summary>
        private const string SystemDefault = "[System Default]";

        public string TextEditorPath
        {
            get
            {
                // The placeholder maps back to null, so a value set as "" reads back as null.
                if (textEditor.Text == SystemDefault)
                {
                    return null;
                }

                return textEditor.Text;
            }
            set
            {
                // Null or empty shows the placeholder. For example, setting "" displays "[System
                // Default]", and the getter then returns null.
                textEditor.Text = value;
                if (string.IsNullOrEmpty(textEditor.Text))
                {
                    textEditor.Text = SystemDefault;
                }
            }
        }

        public string TextDiffPath
        {
            get { return textDiff.Text; }
            set { textDiff.Text = value; }
        }

        public bool HideTextEditorConsole
        {
            // An unchecked or indeterminate box reads as false.
            get { return hideTextEditor.IsChecked.GetValueOrDefault(false); }
            set { hideTextEditor.IsChecked = value; }
        }

        public bool HideTextDiffConsole
        {
            get { return hideTextDiff.IsChecked.GetValueOrDefault(false); }
            set { hideTextDiff.IsChecked = value; }
        }


        public SkinManager.Skin Skin
        {
            get
            {
                String strSkin = (String)(this.skins.SelectedItem);
                // With nothing selected, Dark is the fallback.
                if (string.IsNullOrEmpty(strSkin))
                {
                    return SkinManager.Skin.Dark;
                }

                // Items are enum names from the constructor, and parsing ignores case, so "dark"
                // also gives Dark.
                return (SkinManager.Skin)Enum.Parse(typeof(SkinManager.Skin), strSkin, true);
            }
            set { this.skins.SelectedItem = value.ToString(); }
        }

        public Workspace.WorkspaceSaveOptions WorkspaceSaveOption
        {
            get
            {
                String strSaveOptions = (String)(this.workspaceSaveOptions.SelectedItem);
                if (string.IsNullOrEmpty(strSaveOptions))
                {
                    // With nothing selected, Never is the fallback.
                    return Workspace.WorkspaceSaveOptions.Never;
                }

                return (Workspace.WorkspaceSaveOptions)Enum.Parse(typeof(Workspace.WorkspaceSaveOptions), strSaveOptions, true);
            }
            set { this.workspaceSaveOptions.SelectedItem = value.ToString(); }
        }

        public OptionsControl()
        {
            InitializeComponent();

            // The items are plain name strings, so each setter's value.ToString() selects the
            // matching entry.
            this.skins.ItemsSource = Enum.GetNames(typeof(SkinManager.Skin));
            this.workspaceSaveOptions.ItemsSource = Enum.GetNames(typeof(Workspace.WorkspaceSaveOptions));
        }

        private void editNormalizationRules_Click(object sender, RoutedEventArgs e)
        {
            // If the file is missing, the current rules are written there first so the editor has
            // a file to open.
            if (!File.Exists(Settings.Current.NormalizationRulesPath))
            {
                LogsUtil.GetNormalizationRule(this).WriteToJson(Settings.Current.NormalizationRulesPath);
            }

            Util.OpenTextFile(Settings.Current.NormalizationRulesPath);
        }

        private void restoreNormalizationRules_Click(object sender, RoutedEventArgs e)
        {
            // The user's rules file is removed before the reload, so the reload runs without it.
            if (File.Exists(Settings.Current.NormalizationRulesPath))
            {
                File.Delete(Settings.Current.NormalizationRulesPath);
            }
            LogsUtil.ReloadNormalizationRules(this);
        }

        private void reloadNormalizationRules_Click(object sender, RoutedEventArgs e)
        {
            LogsUtil.ReloadNormalizationRules(this);
        }
    }
}
