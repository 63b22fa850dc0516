using System;
using System.Collections.Generic;
using System.Windows.Forms;

using PelvaZa.Config;
using TelvoVex.Common;


namespace TelvoVex.UI
{
    /// <summary>
    /// Edits the startup files of a configuration.
    /// </summary>
    public partial class FormStartupFiles : Form
    {
        // nested types
        /// <summary>Bind this to the datagridview instead of the startup file. Edits are only written back to the startup file on commit.</summary>
        public class StartupFileDataSource
        {
            /// <summary>
            /// Rows are matched to configuration entries by this reference. That is how deletions
            /// are detected when the form closes.
            /// </summary>
            public StartupFile SourceStartupFile { get; private set; }
            public string FullPath { get; set; }
            public string CommandLine { get; set; }
            public string Tag { get; set; }
            public Boolean Default { get; set; }
            public TargetArchitecture Architecture { get; set; }

            /// <summary>
            /// New rows wrap a fresh file that is not yet in the configuration, so they are never
            /// treated as deletions.
            /// </summary>
            public StartupFileDataSource(Configuration config) : this(new StartupFile(config))
            {}

            public StartupFileDataSource(StartupFile file)
            {
                this.SourceStartupFile = file;
                this.FullPath = this.SourceStartupFile.FullPath;
                this.CommandLine = this.SourceStartupFile.CommandLine;
                this.Tag = this.SourceStartupFile.Tag;
                this.Default = this.SourceStartupFile.Default;
                this.Architecture = this.SourceStartupFile.Architecture;
            }

            /// <summary>Effectively writing the data to the original object, and then returning that original object.</summary>
            public StartupFile CommitChanges()
            {
                // Writes into the existing object rather than replacing it, so references
                // elsewhere still point to the same instance.
                this.SourceStartupFile.FullPath = this.FullPath;
                this.SourceStartupFile.CommandLine = this.CommandLine;
                this.SourceStartupFile.Tag = this.Tag;
                this.SourceStartupFile.Default = this.Default;
                this.SourceStartupFile.Architecture = this.Architecture;

                return this.SourceStartupFile;
            }
        }


        // private vars
        private Configuration _config; // set in constructor


        public FormStartupFiles(Configuration config)
        {
            InitializeComponent();
            _config = config;

            this.Text = CommonSettings.ProductNameFlavored + Resources.DialogTitleSeparator + Resources.StartupFiles;

            this.architectureBindingSource.Add(TargetArchitecture.x86);
            this.architectureBindingSource.Add(TargetArchitecture.x64);
            this.architectureBindingSource.Add(TargetArchitecture.AnyCpu);
        }

        /// <summary>
        /// The grid gets wrappers only. The configuration is untouched until OK.
        /// </summary>
        private void FormStartupFiles_Load(object sender, EventArgs e)
        {
            foreach (StartupFile startupFile in _config.StartupFiles)
            {
                this.startupFileBindingSource.Add(new StartupFileDataSource(startupFile));
            }
        }

        private void FormStartupFiles_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Any other close discards all grid edits.
            if (this.DialogResult != DialogResult.OK)
            {
                return;
            }

            // Rows with an empty path are dropped. If such a row wrapped an existing file, that
            // file counts as deleted.
            List<StartupFile> lNewFiles = new List<StartupFile>();
            foreach (DataGridViewRow rLine in dataGridView.Rows)
            {
                StartupFileDataSource rdsNewStartupFile = (StartupFileDataSource)rLine.DataBoundItem;
                if (!String.IsNullOrEmpty(rdsNewStartupFile.FullPath))
                {
                    lNewFiles.Add(rdsNewStartupFile.SourceStartupFile);
                }
            }
            bool lbAskedUser = false;
            foreach(StartupFile rExistingFile in _config.StartupFiles)
            {
                if(!lNewFiles.Contains(rExistingFile))
                {
                    // File is being deleted. Is it referenced by anything?
                    if(rExistingFile.HasReferences)
                    {
                        if(!lbAskedUser)
                        {
                            // This is set before asking, so the question is asked at most once.
                            // The question comes before any ClearReferences call, so declining
                            // leaves the configuration unchanged.
                            lbAskedUser = true;
                            // Ask user if they want to continue
                            if(!TelvoVex.UI.EditorPanel.Desktop.MsiChangeQuestion.Ask(this))
                            {
                                // User doesn't want to continue. Cancel saving of settings
                                e.Cancel = true;
                                return;
                            }
                        }
                        // We need to remove references before deleting the startup file, otherwise the list of references in Configuration will have NULLs in it.
                        rExistingFile.ClearReferences();
                    }
                }
            }

            // Commit changes
            _config.StartupFiles.Clear(false);
            // Rebuilt in grid order, using the same empty-path filter as above, so the saved list
            // matches lNewFiles.
            foreach (DataGridViewRow rLine in dataGridView.Rows)
            {
                StartupFileDataSource rdsNewStartupFile = (StartupFileDataSource)rLine.DataBoundItem;
                if (!String.IsNullOrEmpty(rdsNewStartupFile.FullPath))
                {
                    _config.StartupFiles.Add(rdsNewStartupFile.CommitChanges());
                }
            }
        }

        /// <summary>Add a new empty line to the data source.</summary>
        private void buttonAdd_Click(object sender, EventArgs e)
        {
            this.startupFileBindingSource.Add(new StartupFileDataSource(_config)); // add a new empty one
            dataGridView.Update(); // so that bindings are refreshed
            dataGridView.Select(); // to focus on the selected line, setting this will select focus on the newly added line
        }

        /// <summary>Remove all selected lines.</summary>
        private void buttonRemove_Click(object sender, EventArgs e)
        {
            foreach (DataGridViewRow lLine in dataGridView.SelectedRows)
            {
                // This only removes the row. The file leaves the configuration on OK, after the
                // reference check.
                this.startupFileBindingSource.Remove(lLine.DataBoundItem);
            }
        }
    }
}
