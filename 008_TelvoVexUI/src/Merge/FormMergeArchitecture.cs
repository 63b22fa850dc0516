/*
 * Dialog that merges an x86 and an x64 configuration into one file. The Merge button is enabled
 * only while all three path boxes hold text. When the dialog closes with OK, FormClosing checks
 * that both input files exist. It then runs Merge on a worker through an async delegate while a
 * modal progress dialog is shown. On success the saved merged Configuration is exposed through
 * Config. On any failure an error is shown and the close is cancelled.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using PelvaZa.Config;
using Braretro.Common.Shared;
using Braretro.Common.Utility;
using TelvoVex.Common;
using static TelvoVex.UI.Interop.FileDialogs;

namespace TelvoVex.UI.Merge
{
    public partial class FormMergeArchitecture : Form
    {
        /// <summary>
        /// Set only after the merged file has been saved, so it stays null if the dialog is
        /// cancelled or the merge fails.
        /// </summary>
        private Configuration _config;
        /// <summary>
        /// Signature used to run Merge asynchronously with BeginInvoke and EndInvoke.
        /// </summary>
        private delegate void MergeDelegate(string x86ConfigPath, string x64ConfigPath, Progress status);

        public Configuration Config => _config;

        public FormMergeArchitecture()
        {
            this.InitializeComponent();
            // The title is the product name, the resource separator, then "Architecture Merge".
            this.Text = CommonSettings.ProductNameFlavored + UI.Resources.DialogTitleSeparator +
                        "Architecture Merge";
        }

        #region Local Command Handlers

        private void buttonXBrowse_Click ( object sender, EventArgs e )
        {
            // Shows a save dialog seeded with the current text; an empty result means the user
            // cancelled, so the box is left unchanged.
            var sPath = SaveFile.Invoke ( null, null, UI.Resources.ConfigFilter, this.textBoxMergePath.Text );
            if ( ! string.IsNullOrEmpty ( sPath ) )
                {
                this.textBoxMergePath.Text = sPath;
                }
        }

        private void textBoxXMergePath_TextChanged ( object sender, EventArgs e )
        {
            this.UpdateState();
        }

        private void textBoxPath32_TextChanged ( object sender, EventArgs e )
        {
            this.UpdateState();
        }

        private void textBoxPath64_TextChanged ( object sender, EventArgs e )
        {
            this.UpdateState();
        }
        #endregion Local Command Handlers

        /// <summary>
        /// Shared by all three TextChanged handlers; every box must be non-empty, though existence
        /// is checked only on close.
        /// </summary>
        private void UpdateState()
        {
            var bState = ( ! string.IsNullOrEmpty ( this.textBoxMergePath.Text ) ) &&
                         ( ! string.IsNullOrEmpty ( this.textBoxPath32.Text ) ) &&
                         ( ! string.IsNullOrEmpty ( this.textBoxPath64.Text ) );

            this.buttonMerge.Enabled = bState;
        }

        /// <summary>
        /// Normalizes the output path when focus leaves the box, for example "C:\out\" becomes
        /// "C:\out\Merged.xappl" and "C:\out\app" becomes "C:\out\app.xappl".
        /// </summary>
        private void textBoxMergePath_Leave ( object sender, EventArgs e )
        {
            if ( string.IsNullOrEmpty ( this.textBoxMergePath.Text ) )
                {
                return;
                }

            // if path is an existing directory or ends with a path separator character, append appname

            if ( ( Directory.Exists ( this.textBoxMergePath.Text ) ) ||
                 ( this.textBoxMergePath.Text.EndsWith ( "\\" ) ) )
                {
                // Returns here so the extension rule below never runs on the combined name.
                this.textBoxMergePath.Text = Path.Combine ( this.textBoxMergePath.Text, "Merged.xappl" );
                return;
                }

            // if path does not contain an extension, append default extension

            if ( ! Path.GetFileName ( this.textBoxMergePath.Text ).Contains ( "." ) )
                {
                this.textBoxMergePath.Text = Path.ChangeExtension ( this.textBoxMergePath.Text, ".xappl" );
                }
        }

        private void FormMergeArchitecture_FormClosing ( object sender, FormClosingEventArgs e )
        {
            // buttonMerge carries DialogResult.OK and button1 carries Cancel; any close other than
            // OK skips validation and merging.
            if ( this.DialogResult != DialogResult.OK )
                {
                return;
                }

            // Each missing input shows a warning naming the file and its architecture, then
            // cancels the close so the user can correct the path.
            if ( ! LongFile.FileExists ( this.textBoxPath32.Text ) )
                {
                MessageBox.Show ( this, string.Format ( Resources.SnapshotFileDNEFormat, this.textBoxPath32.Text,
                                                 LayerAppArchitectureCondition.GetMachineValueString ( OSArchitecture.x86 ) ),
                                  CommonSettings.ProductNameFlavored, MessageBoxButtons.OK, MessageBoxIcon.Warning );
                e.Cancel = true;
                return;
                }
            if ( ! LongFile.FileExists ( this.textBoxPath64.Text ) )
                {
                MessageBox.Show ( this, string.Format ( Resources.SnapshotFileDNEFormat, this.textBoxPath64.Text,
                                                 LayerAppArchitectureCondition.GetMachineValueString ( OSArchitecture.x64 ) ),
                                  CommonSettings.ProductNameFlavored, MessageBoxButtons.OK, MessageBoxIcon.Warning );
                e.Cancel = true;
                return;
                }

            try
            {
                var progressStatus = new Progress();
                var d = new MergeDelegate ( this.Merge );
                IAsyncResult result = null;
                using ( var formProgress = new FormProgress ( progressStatus, false ) )
                    {
                    // The completion sound is set only when the persisted PlaySound setting is
                    // true, which is the default.
                    if ( Persistence.GetBool ( "PlaySound", true ) )
                        {
                        formProgress.CompletionSound = "Desk Bell.wav";
                        }
                    // Merge runs off the UI thread while the progress dialog runs modally over
                    // this form, reporting through the shared Progress object.
                    result = d.BeginInvoke ( this.textBoxPath32.Text, this.textBoxPath64.Text, progressStatus, null,
                                             null );
                    formProgress.AsyncResult = result;
                    formProgress.ShowDialog ( this );
                    }
                // EndInvoke waits for the worker if it is still running and rethrows its
                // exception, which the catch below turns into an error dialog.
                d.EndInvoke ( result );
            }
            catch ( Exception ex )
            {
                ErrorDialog.Show ( this, string.Format ( Resources.GenericErrorFormat1, Resources.GenericError, ex.Message ), ex,
                                   MessageBoxIcon.Error );
                // Cancelling keeps the dialog open after a failed merge so the user can retry.
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Creates the output folder first so that Save has a target directory. It declares one
        /// phase with two objects, the x86 load and the x64 load. The merge itself runs between
        /// those loads and the save.
        /// </summary>
        private void Merge ( string x86ConfigPath, string x64ConfigPath, Progress status )
        {
            try
                {
                Directory.CreateDirectory ( Path.GetDirectoryName ( this.textBoxMergePath.Text ) );
                status.SetPhaseCount ( 1 );
                status.StartPhase ( Resources.StatusMergePrep, 2 );
                status.StartObject ( string.Format ( Resources.StatusLoadingArchitectureFormat,
                                                     LayerAppArchitectureCondition.GetMachineValueString ( OSArchitecture.x86 ) ) );

                // Both configurations are disposed when the merge finishes, including when it
                // throws.
                using ( var x86 = this._LoadConfig ( x86ConfigPath ) )
                    {
                    status.StartObject ( string.Format ( Resources.StatusLoadingArchitectureFormat,
                                                         LayerAppArchitectureCondition.GetMachineValueString ( OSArchitecture.x64 ) ) );
                    using ( var x64 = this._LoadConfig ( x64ConfigPath ) )
                        {
                        var sXmlPath = this.textBoxMergePath.Text;
                        var sOutputDir = Path.GetDirectoryName ( sXmlPath );
                        var mergedConfig = new Configuration();
                        ArchitectureMerger.MergeArchitectures ( status, mergedConfig, x86, x64 );
                        // ReSharper disable once PossibleNullReferenceException
                        mergedConfig.OutputLocation = sOutputDir;

                        mergedConfig.Save ( sXmlPath );
                        this._config = mergedConfig;
                        }
                    }
                }
            catch ( Exception )
            {
                // Flags the failure on the shared Progress object before rethrowing, so the
                // exception still reaches EndInvoke.
                status.Exception = true;
                throw;
            }
        }

        /// <summary>
        /// Returns null for an empty path and otherwise a freshly loaded Configuration.
        /// </summary>
        [SuppressMessage ( "Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes" )]
        private Configuration _LoadConfig ( string sConfigPath )
        {
            if ( string.IsNullOrEmpty ( sConfigPath ) )
                {
                return null;
                }

            var config = new Configuration();
            config.Load ( sConfigPath );

            return config;
        }

        /// <summary>
        /// Lets the user pick the x86 input file; cancelling leaves the existing text in place.
        /// browse64_Click does the same for the x64 box.
        /// </summary>
        private void browse32_Click ( object sender, EventArgs e )
        {
            var result = OpenFile.Invoke ( null, "Select Configuration File", UI.Resources.XapplFilter,
                                              this.textBoxPath32.Text );
            if ( ! string.IsNullOrEmpty ( result ) )
                {
                this.textBoxPath32.Text = result;
                }
        }

        private void browse64_Click ( object sender, EventArgs e )
        {
            var result = OpenFile.Invoke ( null, "Select Configuration File", UI.Resources.XapplFilter,
                                              this.textBoxPath64.Text );
            if ( ! string.IsNullOrEmpty ( result ) )
                {
                this.textBoxPath64.Text = result;
                }
        }
    }
}
