/*
 * Edits a project's output settings in a WinForms panel: a diagnostic-mode checkbox, platform and
 * isolation radio pairs, an isolation-level dropdown and launch-option checkboxes. RefreshGuiState
 * copies values from the shared IConfigApp configuration into the controls. Each change handler
 * writes one value back and calls RefreshTitle. The isolation radio pair and the dropdown share
 * one rule: the Full level is kept only while full isolation is allowed, and each side adjusts the
 * other when a change breaks it. The dropdown holds IsoLevelWrapper items, so selections are
 * compared and converted through that class.
 */
using System.Windows.Forms;
using System;
using System.ComponentModel;
using System.Drawing;
using PelvaZa.Config;

namespace TelvoVex.UI
{
    public class ControlOutputOptions : UserControl
    {
        private IConfigApp _configApp;

        private IContainer components;
        private CheckBox checkBoxXDiagnosticMode;
        private RadioButton radioSupportWin8;
        private RadioButton radioSupportXp;
        private RadioButton radioIsolationIncludeFull;
        private RadioButton radioIsolationNoFull;
        private GroupBox groupBraretroExePlatforms;
        private GroupBox groupBraretroExeIsolation;
        private GroupBox groupBraretroExeOptions;
        private CheckBox showOptions;
        private CheckBox update;
        private CheckBox sync;
        private CheckBox mergeUserIso;
        private Label label1;
        private ComboBox isolation;

        public ControlOutputOptions(IConfigApp configApp)
        {
            InitializeComponent();
            _configApp = configApp;

            // InitializeComponent must run first so the dropdown exists. One wrapper per enum
            // value is added, in the order Enum.GetValues returns them, before RefreshGuiState
            // selects the configured one.
            foreach (BraretroExeOutputOptions.IsolationLevel iso in Enum.GetValues(typeof(BraretroExeOutputOptions.IsolationLevel)))
            {
                isolation.Items.Add(new IsoLevelWrapper(iso));
            }

            RefreshGuiState();
        }

        public void RefreshGuiState()
        {
            // The diagnostic checkbox depends only on IsExecutableProjectType. The three group
            // boxes below depend on the project being an Application. For any other type the
            // groups are disabled, and their controls keep whatever values they last showed.
            checkBoxXDiagnosticMode.Enabled = _configApp.Config.IsExecutableProjectType;
            checkBoxXDiagnosticMode.Checked = _configApp.Config.Output.DiagnosticMode;

            if (_configApp.Config.ProjectType == ProjectTypeEnum.Application)
            {
                BraretroExeOutputOptions braretroExeOutputOptions = _configApp.Config.Output.BraretroExeOutputOptions;

                // Checking a radio button unchecks its partner in the same group box. When the
                // state changes, the pair's CheckedChanged handler runs and writes the value back
                // into the configuration.
                if (braretroExeOutputOptions.AllowFullIsolation)
                {
                    radioIsolationIncludeFull.Checked = true;
                }
                else
                {
                    radioIsolationNoFull.Checked = true;
                }

                // IncludeRuntimeDotNetImage maps to the XP radio: true selects Windows XP+, false
                // selects Windows 8+.
                if (braretroExeOutputOptions.IncludeRuntimeDotNetImage)
                {
                    radioSupportXp.Checked = true;
                }
                else
                {
                    radioSupportWin8.Checked = true;
                }

                // A new wrapper is assigned rather than a stored one. The dropdown finds the
                // matching item through IsoLevelWrapper.Equals, which compares only the wrapped
                // level.
                isolation.SelectedItem = new IsoLevelWrapper(braretroExeOutputOptions.IsoLevel);
                // HasFlag tests only the MergeUser bit, so other isolation option bits do not
                // affect the checkbox.
                mergeUserIso.Checked = braretroExeOutputOptions.IsoOptions.HasFlag(BraretroExeOutputOptions.IsolationOption.MergeUser);
                sync.Checked = braretroExeOutputOptions.EnableSync;
                showOptions.Checked = braretroExeOutputOptions.ShowLaunchSettings;
                update.Checked = braretroExeOutputOptions.EnableAutoUpdate;

                groupBraretroExePlatforms.Enabled = groupBraretroExeIsolation.Enabled = groupBraretroExeOptions.Enabled = true;
            }
            else
            {
                groupBraretroExePlatforms.Enabled = groupBraretroExeIsolation.Enabled = groupBraretroExeOptions.Enabled = false;
            }
        }

        /// <summary>
        /// Each change handler writes straight into the shared configuration and then calls
        /// RefreshTitle. This also happens when RefreshGuiState sets a control to a different
        /// state.
        /// </summary>
        private void checkBoxXDiagnosticMode_CheckedChanged(object sender, EventArgs e)
        {
            _configApp.Config.Output.DiagnosticMode = checkBoxXDiagnosticMode.Checked;
            _configApp.RefreshTitle();
        }

        private void radioSupportedPlatform_CheckedChanged(object sender, EventArgs e)
        {
            _configApp.Config.Output.BraretroExeOutputOptions.IncludeRuntimeDotNetImage = radioSupportXp.Checked;
            _configApp.RefreshTitle();
        }

        private void radioSupportedIsolation_CheckedChanged(object sender, EventArgs e)
        {
            _configApp.Config.Output.BraretroExeOutputOptions.AllowFullIsolation = radioIsolationIncludeFull.Checked;
            // Turning off full isolation while the level is Full moves the dropdown to WriteCopy.
            // That selection change runs isolation_SelectedIndexChanged, which stores WriteCopy in
            // IsoLevel.
            if (!radioIsolationIncludeFull.Checked && _configApp.Config.Output.BraretroExeOutputOptions.IsoLevel == BraretroExeOutputOptions.IsolationLevel.Full)
            {
                isolation.SelectedItem = new IsoLevelWrapper(BraretroExeOutputOptions.IsolationLevel.WriteCopy);
            }
            _configApp.RefreshTitle();
        }

        private void mergeUserIso_CheckedChanged(object sender, EventArgs e)
        {
            if (mergeUserIso.Checked)
            {
                // Only the MergeUser bit is set or cleared here. Other isolation option
                // bits are kept.
                _configApp.Config.Output.BraretroExeOutputOptions.IsoOptions |= BraretroExeOutputOptions.IsolationOption.MergeUser;
            }
            else
            {
                _configApp.Config.Output.BraretroExeOutputOptions.IsoOptions &= ~BraretroExeOutputOptions.IsolationOption.MergeUser;
            }
            _configApp.RefreshTitle();
        }

        private void sync_CheckedChanged(object sender, EventArgs e)
        {
            _configApp.Config.Output.BraretroExeOutputOptions.EnableSync = sync.Checked;
            _configApp.RefreshTitle();
        }

        private void update_CheckedChanged(object sender, EventArgs e)
        {
            _configApp.Config.Output.BraretroExeOutputOptions.EnableAutoUpdate = update.Checked;
            _configApp.RefreshTitle();
        }

        private void showOptions_CheckedChanged(object sender, EventArgs e)
        {
            _configApp.Config.Output.BraretroExeOutputOptions.ShowLaunchSettings = showOptions.Checked;
            _configApp.RefreshTitle();
        }

        private void isolation_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The selected wrapper converts to the enum through its implicit operator. Choosing
            // Full while full isolation is not allowed checks the include-full radio, whose
            // handler sets AllowFullIsolation to true. That handler then sees the radio checked,
            // so it leaves the level alone and the two handlers stop there.
            _configApp.Config.Output.BraretroExeOutputOptions.IsoLevel = (IsoLevelWrapper)isolation.SelectedItem;
            if (_configApp.Config.Output.BraretroExeOutputOptions.IsoLevel == BraretroExeOutputOptions.IsolationLevel.Full
                && !_configApp.Config.Output.BraretroExeOutputOptions.AllowFullIsolation)
            {
                radioIsolationIncludeFull.Checked = true;
            }
            _configApp.RefreshTitle();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.checkBoxXDiagnosticMode = new CheckBox();
            this.radioIsolationIncludeFull = new RadioButton();
            this.radioIsolationNoFull = new RadioButton();
            this.radioSupportWin8 = new RadioButton();
            this.radioSupportXp = new RadioButton();
            this.groupBraretroExePlatforms = new GroupBox();
            this.groupBraretroExeIsolation = new GroupBox();
            this.groupBraretroExeOptions = new GroupBox();
            this.showOptions = new CheckBox();
            this.update = new CheckBox();
            this.sync = new CheckBox();
            this.mergeUserIso = new CheckBox();
            this.label1 = new Label();
            this.isolation = new ComboBox();
            this.groupBraretroExePlatforms.SuspendLayout();
            this.groupBraretroExeIsolation.SuspendLayout();
            this.groupBraretroExeOptions.SuspendLayout();
            this.SuspendLayout();
            // 
            // checkBoxXDiagnosticMode
            // 
            this.checkBoxXDiagnosticMode.Location = new Point(3, 0);
            this.checkBoxXDiagnosticMode.Name = "checkBoxXDiagnosticMode";
            this.checkBoxXDiagnosticMode.Size = new Size(252, 24);
            this.checkBoxXDiagnosticMode.TabIndex = 9;
            this.checkBoxXDiagnosticMode.Text = "Generate diagnostic mode executable";
            this.checkBoxXDiagnosticMode.CheckedChanged += new EventHandler(this.checkBoxXDiagnosticMode_CheckedChanged);
            // 
            // radioIsolationIncludeFull
            // 
            this.radioIsolationIncludeFull.AutoSize = true;
            this.radioIsolationIncludeFull.ImeMode = ImeMode.NoControl;
            this.radioIsolationIncludeFull.Location = new Point(7, 48);
            this.radioIsolationIncludeFull.Name = "radioIsolationIncludeFull";
            this.radioIsolationIncludeFull.Size = new Size(269, 19);
            this.radioIsolationIncludeFull.TabIndex = 10;
            this.radioIsolationIncludeFull.Text = "Full and Write Copy (increases executable size)";
            this.radioIsolationIncludeFull.UseVisualStyleBackColor = true;
            this.radioIsolationIncludeFull.CheckedChanged += new EventHandler(this.radioSupportedIsolation_CheckedChanged);
            // 
            // radioIsolationNoFull
            // 
            this.radioIsolationNoFull.AutoSize = true;
            this.radioIsolationNoFull.Checked = true;
            this.radioIsolationNoFull.ImeMode = ImeMode.NoControl;
            this.radioIsolationNoFull.Location = new Point(7, 22);
            this.radioIsolationNoFull.Name = "radioIsolationNoFull";
            this.radioIsolationNoFull.Size = new Size(84, 19);
            this.radioIsolationNoFull.TabIndex = 9;
            this.radioIsolationNoFull.TabStop = true;
            this.radioIsolationNoFull.Text = "Write Copy";
            this.radioIsolationNoFull.UseVisualStyleBackColor = true;
            this.radioIsolationNoFull.CheckedChanged += new EventHandler(this.radioSupportedIsolation_CheckedChanged);
            // 
            // radioSupportWin8
            // 
            this.radioSupportWin8.AutoSize = true;
            this.radioSupportWin8.Checked = true;
            this.radioSupportWin8.ImeMode = ImeMode.NoControl;
            this.radioSupportWin8.Location = new Point(7, 22);
            this.radioSupportWin8.Name = "radioSupportWin8";
            this.radioSupportWin8.Size = new Size(91, 19);
            this.radioSupportWin8.TabIndex = 7;
            this.radioSupportWin8.TabStop = true;
            this.radioSupportWin8.Text = "Windows 8+";
            this.radioSupportWin8.UseVisualStyleBackColor = true;
            this.radioSupportWin8.CheckedChanged += new EventHandler(this.radioSupportedPlatform_CheckedChanged);
            // 
            // radioSupportXp
            // 
            this.radioSupportXp.AutoSize = true;
            this.radioSupportXp.ImeMode = ImeMode.NoControl;
            this.radioSupportXp.Location = new Point(7, 48);
            this.radioSupportXp.Name = "radioSupportXp";
            this.radioSupportXp.Size = new Size(239, 19);
            this.radioSupportXp.TabIndex = 6;
            this.radioSupportXp.Text = "Windows XP+ (increases executable size)";
            this.radioSupportXp.UseVisualStyleBackColor = true;
            this.radioSupportXp.CheckedChanged += new EventHandler(this.radioSupportedPlatform_CheckedChanged);
            // 
            // groupBraretroExePlatforms
            // 
            this.groupBraretroExePlatforms.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right));
            this.groupBraretroExePlatforms.Controls.Add(this.radioSupportWin8);
            this.groupBraretroExePlatforms.Controls.Add(this.radioSupportXp);
            this.groupBraretroExePlatforms.Location = new Point(3, 31);
            this.groupBraretroExePlatforms.Name = "groupBraretroExePlatforms";
            this.groupBraretroExePlatforms.Size = new Size(303, 83);
            this.groupBraretroExePlatforms.TabIndex = 24;
            this.groupBraretroExePlatforms.TabStop = false;
            this.groupBraretroExePlatforms.Text = "Supported Platforms";
            // 
            // groupBraretroExeIsolation
            // 
            this.groupBraretroExeIsolation.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right));
            this.groupBraretroExeIsolation.Controls.Add(this.radioIsolationIncludeFull);
            this.groupBraretroExeIsolation.Controls.Add(this.radioIsolationNoFull);
            this.groupBraretroExeIsolation.Location = new Point(3, 121);
            this.groupBraretroExeIsolation.Name = "groupBraretroExeIsolation";
            this.groupBraretroExeIsolation.Size = new Size(303, 83);
            this.groupBraretroExeIsolation.TabIndex = 25;
            this.groupBraretroExeIsolation.TabStop = false;
            this.groupBraretroExeIsolation.Text = "Supported Isolation Modes";
            // 
            // groupBraretroExeOptions
            // 
            this.groupBraretroExeOptions.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right));
            this.groupBraretroExeOptions.Controls.Add(this.showOptions);
            this.groupBraretroExeOptions.Controls.Add(this.update);
            this.groupBraretroExeOptions.Controls.Add(this.sync);
            this.groupBraretroExeOptions.Controls.Add(this.mergeUserIso);
            this.groupBraretroExeOptions.Controls.Add(this.label1);
            this.groupBraretroExeOptions.Controls.Add(this.isolation);
            this.groupBraretroExeOptions.Location = new Point(3, 211);
            this.groupBraretroExeOptions.Name = "groupBraretroExeOptions";
            this.groupBraretroExeOptions.Size = new Size(303, 158);
            this.groupBraretroExeOptions.TabIndex = 26;
            this.groupBraretroExeOptions.TabStop = false;
            this.groupBraretroExeOptions.Text = "Launch Options";
            // 
            // showOptions
            // 
            this.showOptions.AutoSize = true;
            this.showOptions.Location = new Point(10, 130);
            this.showOptions.Name = "showOptions";
            this.showOptions.Size = new Size(194, 19);
            this.showOptions.TabIndex = 5;
            this.showOptions.Text = "Show launch options on startup";
            this.showOptions.UseVisualStyleBackColor = true;
            this.showOptions.CheckedChanged += new EventHandler(this.showOptions_CheckedChanged);
            // 
            // update
            // 
            this.update.AutoSize = true;
            this.update.Location = new Point(10, 104);
            this.update.Name = "update";
            this.update.Size = new Size(197, 19);
            this.update.TabIndex = 4;
            this.update.Text = "Automatically check for updates";
            this.update.UseVisualStyleBackColor = true;
            this.update.CheckedChanged += new EventHandler(this.update_CheckedChanged);
            // 
            // sync
            // 
            this.sync.AutoSize = true;
            this.sync.Location = new Point(10, 77);
            this.sync.Name = "sync";
            this.sync.Size = new Size(183, 19);
            this.sync.TabIndex = 3;
            this.sync.Text = "Synchronize settings and data";
            this.sync.UseVisualStyleBackColor = true;
            this.sync.CheckedChanged += new EventHandler(this.sync_CheckedChanged);
            // 
            // mergeUserIso
            // 
            this.mergeUserIso.AutoSize = true;
            this.mergeUserIso.Location = new Point(10, 51);
            this.mergeUserIso.Name = "mergeUserIso";
            this.mergeUserIso.Size = new Size(284, 19);
            this.mergeUserIso.TabIndex = 2;
            this.mergeUserIso.Text = "Allow access to My Documents and other folders";
            this.mergeUserIso.UseVisualStyleBackColor = true;
            this.mergeUserIso.CheckedChanged += new EventHandler(this.mergeUserIso_CheckedChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(7, 23);
            this.label1.Name = "label1";
            this.label1.Size = new Size(55, 15);
            this.label1.TabIndex = 1;
            this.label1.Text = "Isolation:";
            // 
            // isolation
            // 
            this.isolation.DropDownStyle = ComboBoxStyle.DropDownList;
            this.isolation.FormattingEnabled = true;
            this.isolation.Location = new Point(68, 20);
            this.isolation.Name = "isolation";
            this.isolation.Size = new Size(226, 23);
            this.isolation.TabIndex = 0;
            this.isolation.SelectedIndexChanged += new EventHandler(this.isolation_SelectedIndexChanged);
            // 
            // ControlOutputOptions
            // 
            this.AutoScaleDimensions = new SizeF(7F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.AutoSize = true;
            this.BackColor = Color.White;
            this.Controls.Add(this.groupBraretroExeOptions);
            this.Controls.Add(this.groupBraretroExeIsolation);
            this.Controls.Add(this.groupBraretroExePlatforms);
            this.Controls.Add(this.checkBoxXDiagnosticMode);
            this.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.MinimumSize = new Size(310, 375);
            this.Name = "ControlOutputOptions";
            this.Size = new Size(310, 375);
            this.groupBraretroExePlatforms.ResumeLayout(false);
            this.groupBraretroExePlatforms.PerformLayout();
            this.groupBraretroExeIsolation.ResumeLayout(false);
            this.groupBraretroExeIsolation.PerformLayout();
            this.groupBraretroExeOptions.ResumeLayout(false);
            this.groupBraretroExeOptions.PerformLayout();
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Wraps an isolation level so dropdown items show readable text and compare by value.
        /// Equals and GetHashCode both use only the wrapped level, so two wrappers of the same
        /// level are interchangeable.
        /// </summary>
        private class IsoLevelWrapper
        {
            BraretroExeOutputOptions.IsolationLevel _iso;
            public IsoLevelWrapper(BraretroExeOutputOptions.IsolationLevel iso)
            {
                _iso = iso;
            }

            public static implicit operator BraretroExeOutputOptions.IsolationLevel(IsoLevelWrapper w)
            {
                return w._iso;
            }

            public override bool Equals(object obj)
            {
                IsoLevelWrapper wrapper = obj as IsoLevelWrapper;
                if (wrapper == null)
                {
                    return false;
                }

                return _iso == wrapper._iso;
            }

            public override int GetHashCode()
            {
                return _iso.GetHashCode();
            }

            public override string ToString()
            {
                // The combo box lists the wrapper objects by their ToString, so this text is what
                // the user sees for each level.
                if (_iso == BraretroExeOutputOptions.IsolationLevel.WriteCopy)
                    return "Write Copy";

                return _iso.ToString();
            }
        }
    }
}
