/*
 * Lets the user view and set a project's startup file through an editable dropdown, with a button
 * that opens a dialog for several files. The configuration comes from an IConfigApp when one is
 * set, otherwise from SetConfig, and edits go straight into its StartupFiles. Normally the
 * dropdown holds only the current value. The first time it opens after RefreshStartupFile, it is
 * refilled with every file path from every layer. Programmatic text changes raise TextChanged
 * again, so a correctness check stops the handler when the text already matches the configuration.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PelvaZa.Config;

namespace TelvoVex.UI
{
    /// <summary>
    /// Represents the controls when the startup file can be dynamically changed from the GUI
    /// </summary>
    public class ControlStartupFiles : UserControl
    {
        private Configuration _config;
        private IConfigApp _refreshable;

        private IContainer components;
        private Button buttonXStartupFiles;
        private DevComponents.DotNetBar.Controls.ComboBoxEx comboBoxExStartupFile;
        private Label labelStartupFile;

        /// <summary>
        /// An IConfigApp, when set, wins over a configuration given to SetConfig. With the
        /// parameterless constructor and no SetConfig call this returns null, so SetConfig or
        /// SetRefreshable must come before any refresh.
        /// </summary>
        private Configuration _Config
        {
            get
            {
                if (_refreshable != null)
                {
                    return _refreshable.Config;
                }

                return _config;
            }
        }

        /// <summary>
        /// True means the dropdown list is in its compact form and must be refilled with all layer
        /// files the next time it opens. It starts true so the first opening fills it.
        /// </summary>
        private bool _fFullDropDownRefreshNeeded = true;

        public ControlStartupFiles()
        {
            InitializeComponent();
            _refreshable = null;
        }

        public ControlStartupFiles(IConfigApp refreshable)
        {
            InitializeComponent();
            _refreshable = refreshable;
        }

        public void SetConfig(Configuration config)
        {
            _config = config;
        }

        public void SetRefreshable(IConfigApp refreshable)
        {
            _refreshable = refreshable;
        }

        public void Reset()
        {
            comboBoxExStartupFile.Text = null;
        }

        public void RefreshGuiState()
        {
            // The dropdown can be edited only when there is no Java runtime and zero or one
            // startup file. Two or more files can be changed only through the Multiple button,
            // which stays enabled for any non-Java project.
            labelStartupFile.Enabled = comboBoxExStartupFile.Enabled =
                _Config.Packages.Java.Runtime == null && _Config.StartupFiles.Count <= 1;

            buttonXStartupFiles.Enabled = _Config.Packages.Java.Runtime == null;
        }

        public void RefreshStartupFile()
        {
            // A compact refresh is cheap. Setting the flag afterwards defers building the full
            // file list to the next dropdown opening.
            _RefreshStartupFile(false);
            _fFullDropDownRefreshNeeded = true;
        }

        private void _RefreshStartupFile(bool fFullRefresh)
        {
            // special for java applications, we can't specify the startup file yet
            if (_Config.Packages.Java.Runtime != null)
            {
                // The Java path returns without measuring widths or calling RefreshGuiState. The
                // single placeholder is also selected so the text shows it.
                comboBoxExStartupFile.Items.Clear();
                string text = Messages.JavaStartupFile;
                comboBoxExStartupFile.Items.Add(text);
                comboBoxExStartupFile.SelectedItem = text;
                return;
            }

            comboBoxExStartupFile.SuspendLayout();
            try
            {
                // The drop-down width starts at the control's own width and only grows. With a
                // 262-pixel control and items measuring 180 and 410 pixels, DropDownWidth becomes
                // 410.
                int maxWidth = comboBoxExStartupFile.Width;
                comboBoxExStartupFile.Items.Clear();
                bool fHasStartupFile = _Config.StartupFiles.Count > 0;
                // Exactly one file shows its full path, and two or more show the MultipleFiles
                // text. With zero files this text is computed but not shown, since the text is set
                // to empty below.
                string text = _Config.StartupFiles.Count == 1 ? _Config.StartupFiles.GetDefaultFile().FullPath : Resources.MultipleFiles;
                if (fFullRefresh)
                {
                    foreach (Layer layer in _Config.Layers)
                    {
                        // Each layer's files are added by full path. The control has Sorted set,
                        // so they appear in sorted order regardless of layer.
                        comboBoxExStartupFile.Items.AddRange(layer.Filesystem.Files().Select(f => f.GetFullPath()).ToArray());
                    }
                }
                else
                {
                    // compact mode, only keep the default
                    if (fHasStartupFile)
                    {
                        comboBoxExStartupFile.Items.Add(text);
                    }
                }

                using (Graphics g = comboBoxExStartupFile.CreateGraphics())
                {
                    // Every item is a string here, both the paths and the single compact entry, so
                    // the foreach cast holds.
                    foreach (string itemText in comboBoxExStartupFile.Items)
                    {
                        SizeF stringRect = g.MeasureString(itemText, comboBoxExStartupFile.Font);

                        if (stringRect.Width > maxWidth)
                        {
                            maxWidth = (int)stringRect.Width;
                        }
                    }
                }

                comboBoxExStartupFile.DropDownWidth = maxWidth;

                // Setting Text raises TextChanged. For text that matches the configuration, the
                // handler's correctness check makes that event a no-op.
                if (fHasStartupFile)
                {
                    comboBoxExStartupFile.Text = text;
                }
                else
                {
                    comboBoxExStartupFile.Text = string.Empty;
                }
            }
            finally
            {
                // The finally block resumes layout even if reading the layers or measuring throws.
                comboBoxExStartupFile.ResumeLayout();
            }

            RefreshGuiState();
        }

        /// <summary>
        /// Synchronization primitive to prevent cyclic events
        /// </summary>
        private bool _IsComboBoxExStartupFileCorrect()
        {
            // Returns true only when the text already reflects the configuration: the Java
            // placeholder, no text for zero files, the single file's path, or the MultipleFiles
            // text for several.
            if (_Config.Packages.Java.Runtime != null && comboBoxExStartupFile.Text == Messages.JavaStartupFile)
            {
                return true;
            }

            if (_Config.StartupFiles.Count == 0 && comboBoxExStartupFile.Text == null)
            {
                return true;
            }

            if (_Config.StartupFiles.Count == 1 && comboBoxExStartupFile.Text == _Config.StartupFiles[0].FullPath)
            {
                return true;
            }

            if (_Config.StartupFiles.Count > 1 && comboBoxExStartupFile.Text == Resources.MultipleFiles)
            {
                return true;
            }

            return false;
        }

        private void comboBoxExStartupFile_TextChanged(object sender, EventArgs e)
        {
            if (_IsComboBoxExStartupFileCorrect())
                return;

            // Text that differs from the configuration becomes the single startup file. The caret
            // position is saved before the refresh and restored after, because the refresh
            // rewrites Text, which can move the caret while the user types.
            if (_Config.Packages.Java.Runtime == null)
            {
                _Config.StartupFiles.SetStartupFile(comboBoxExStartupFile.Text);
                int nSelStart = comboBoxExStartupFile.SelectionStart;
                if (_refreshable != null)
                {
                    _refreshable.RefreshGuiState();
                }
                else
                {
                    RefreshStartupFile();
                }
                comboBoxExStartupFile.SelectionStart = nSelStart;

                return;
            }

            // For Java projects any typed text is rejected: startup files are cleared and the
            // placeholder is put back. Restoring the placeholder raises TextChanged again, but the
            // correctness check then passes.
            _Config.StartupFiles.Clear(true);
            comboBoxExStartupFile.Text = Messages.JavaStartupFile;
            if (_refreshable != null)
            {
                _refreshable.RefreshGuiState();
            }
            else
            {
                RefreshStartupFile();
            }
        }

        private void buttonXStartupFiles_Click(object sender, EventArgs e)
        {
            using (FormStartupFiles formStartupFiles = new FormStartupFiles(_Config))
            {
                // The dialog receives the current configuration. The control refreshes only when
                // the dialog closes with OK.
                if (DialogResult.OK == formStartupFiles.ShowDialog())
                {
                    if (_refreshable != null)
                    {
                        _refreshable.RefreshGuiState();
                    }
                    else
                    {
                        RefreshStartupFile();
                    }
                }
            }
        }

        private void comboBoxExStartupFile_DropDown(object sender, EventArgs e)
        {
            // The full list is built once per RefreshStartupFile cycle. Later openings reuse it
            // until the next compact refresh sets the flag again.
            if (_fFullDropDownRefreshNeeded)
            {
                _RefreshStartupFile(true);
                _fFullDropDownRefreshNeeded = false;
            }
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
            ComponentResourceManager resources = new ComponentResourceManager(typeof(ControlStartupFiles));
            this.buttonXStartupFiles = new Button();
            this.comboBoxExStartupFile = new DevComponents.DotNetBar.Controls.ComboBoxEx();
            this.labelStartupFile = new Label();
            this.SuspendLayout();
            // 
            // buttonXStartupFiles
            // 
            this.buttonXStartupFiles.AccessibleRole = AccessibleRole.PushButton;
            this.buttonXStartupFiles.Anchor = ((AnchorStyles)(AnchorStyles.Top | AnchorStyles.Right));
            this.buttonXStartupFiles.Location = new Point(359, 1);
            this.buttonXStartupFiles.Name = "buttonXStartupFiles";
            this.buttonXStartupFiles.Size = new Size(66, 21);
            this.buttonXStartupFiles.TabIndex = 2;
            this.buttonXStartupFiles.Text = "Multiple...";
            this.buttonXStartupFiles.Click += new EventHandler(this.buttonXStartupFiles_Click);
            // 
            // comboBoxExStartupFile
            // 
            this.comboBoxExStartupFile.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right));
            this.comboBoxExStartupFile.DrawMode = DrawMode.OwnerDrawFixed;
            this.comboBoxExStartupFile.DropDownWidth = 262;
            this.comboBoxExStartupFile.Enabled = false;
            this.comboBoxExStartupFile.FormattingEnabled = true;
            this.comboBoxExStartupFile.ItemHeight = 15;
            this.comboBoxExStartupFile.Location = new Point(91, 1);
            this.comboBoxExStartupFile.Name = "comboBoxExStartupFile";
            this.comboBoxExStartupFile.Size = new Size(262, 21);
            this.comboBoxExStartupFile.Sorted = true;
            this.comboBoxExStartupFile.TabIndex = 1;
            this.comboBoxExStartupFile.DropDown += new EventHandler(this.comboBoxExStartupFile_DropDown);
            this.comboBoxExStartupFile.TextChanged += new EventHandler(this.comboBoxExStartupFile_TextChanged);
            // 
            // labelStartupFile
            // 
            this.labelStartupFile.Image = ((Image)(resources.GetObject("labelStartupFile.Image")));
            this.labelStartupFile.ImageAlign = ContentAlignment.MiddleLeft;
            this.labelStartupFile.ImeMode = ImeMode.NoControl;
            this.labelStartupFile.Location = new Point(0, 0);
            this.labelStartupFile.Name = "labelStartupFile";
            this.labelStartupFile.Size = new Size(85, 21);
            this.labelStartupFile.TabIndex = 0;
            this.labelStartupFile.Text = "Startup File:";
            this.labelStartupFile.TextAlign = ContentAlignment.MiddleRight;
            // 
            // ControlStartupFiles
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.Transparent;
            this.Controls.Add(this.labelStartupFile);
            this.Controls.Add(this.buttonXStartupFiles);
            this.Controls.Add(this.comboBoxExStartupFile);
            this.Name = "ControlStartupFiles";
            this.Size = new Size(425, 22);
            this.ResumeLayout(false);
        }
    }
}
