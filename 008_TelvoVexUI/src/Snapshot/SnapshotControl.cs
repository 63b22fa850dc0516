/*
 * Runs the two halves of a snapshot, each behind a modal progress dialog. The before pass is
 * captured and autosaved to a fixed path. The after pass is built from it, writes into a folder
 * the user picks, runs a follow-up configuration wizard and saves the config there. Each long step
 * runs on a worker thread through a delegate's BeginInvoke while the progress form is shown, and
 * EndInvoke brings any worker exception back to the caller's catch. Failures show an error dialog
 * and come back as null or false instead of being thrown.
 */
using System;
using System.IO;
using System.Windows.Forms;
using PelvaZa.Config;
using Braretro.Common.Logging;
using Braretro.Common.Net;
using Braretro.Common.Shared;
using Braretro.Common.Utility;
using TelvoVex.Common;
using TelvoVex.Common.Snapshot;
using TelvoVex.UI.Interop;
using TelvoVex.UI.Wizard;
using TelvoVex.UI.Wizard.Snapshot;

namespace TelvoVex.UI.Snapshot
{
    public static class SnapshotControl
    {
        public static Common.Snapshot.Snapshot CreateBeforeSnapshot(IWin32Window owner)
        {
            Common.Snapshot.Snapshot snapBefore = null;

            try
            {
                // The log manager gets no output folder here (null), while the after pass logs
                // into the chosen folder; logging is on only when the SnapshotLogs setting is
                // true.
                using (var pre = new SnapshotLogManager("BeforeSnapshot", Persistence.GetBool("SnapshotLogs", false), null))
                {
                    snapBefore = Common.Snapshot.Snapshot.GetInitialSnapshotObj(EnvironmentStats.FromHost(), pre);
                    var delegateInstance = new Common.Snapshot.Snapshot.SnapBeforeDelegate(snapBefore.SnapBefore);


                    using (var form = new FormProgress(snapBefore.Progress, true))
                    {
                        // FastSnapshot counts as true when the setting is absent; callback and
                        // state are null because completion is handed to the form through
                        // AsyncResult and collected with EndInvoke.
                        IAsyncResult result = delegateInstance.BeginInvoke(Persistence.GetBool("FastSnapshot", true),
                            null, null);
                        form.AsyncResult = result;

                        form.ShowDialog(owner);

                        // EndInvoke waits if the work is still running and rethrows any exception
                        // from SnapBefore, which then lands in the catch below.
                        delegateInstance.EndInvoke(result);
                    }


                    // This is written only after the worker has finished, and it is the same file
                    // TakeAfterSnapshot deletes after a successful after pass.
                    Common.Snapshot.Snapshot.SaveToXml(snapBefore,  Common.Snapshot.Snapshot.AutoSavedPresnapshotPath);
                }


                return snapBefore;
            }
            catch (Exception ex)
            {
                // Any failure, during capture or during the save, yields null, so callers must
                // check the result before passing it to TakeAfterSnapshot.
                ErrorDialog.ShowPrefix(null, Messages.SnapshotErrorPrefix, ex);
            }

            return null;
        }

        public static bool TakeAfterSnapshot(IWin32Window owner, Common.Snapshot.Snapshot snapBefore,
            IConfigApp configApp)
        {
            // A cancelled or empty folder choice returns false before anything is captured or
            // written.
            string dirpath = FileDialogs.OpenFolder.Invoke(new Controls.WindowOrForm(owner), "Select Output Folder", null);
            if (string.IsNullOrEmpty(dirpath))
            {
                return false;
            }

            try
            {
                using (
                    var post = new SnapshotLogManager("Snapshot", Persistence.GetBool("SnapshotLogs", false), dirpath)
                    )
                {
                    var snapAfter = Common.Snapshot.Snapshot.GetFinalSnapshotObj(
                        EnvironmentStats.FromHost(),
                        snapBefore,
                        configApp.Config,
                        post);
                    var delegateInstance = new Common.Snapshot.Snapshot.SnapAfterDelegate(snapAfter.SnapAfter);

                    using (var progress = new FormProgress(snapAfter.Progress, true))
                    {
                        // The worker writes into dirpath while the dialog blocks; the true flag is
                        // passed straight through to SnapAfter.
                        IAsyncResult result = delegateInstance.BeginInvoke(dirpath, true, null, null);
                        progress.AsyncResult = result;

                        progress.ShowDialog(owner);

                        delegateInstance.EndInvoke(result);

                        // This is reached only if EndInvoke returned without throwing; the
                        // wizard's dialog result is not read, so the save below follows however
                        // the wizard is closed.
                        using (var form = new WizardForm("HideWizard"))
                        using (var wizard = new PostSnapConfigWizard(form, configApp))
                        {
                            form.Wizard = wizard;
                            form.ShowDialog(owner);
                        }

                        configApp.Config.Save(Path.Combine(dirpath, "Snapshot.xappl"));

                        //Remove any older autosaved presnaps since we have just successfully taken a snap
                        if (LongFile.FileExists(Common.Snapshot.Snapshot.AutoSavedPresnapshotPath))
                        {
                            LongFile.DeleteFile(Common.Snapshot.Snapshot.AutoSavedPresnapshotPath, false);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                ErrorDialog.ShowPrefix(null, Messages.SnapshotErrorPrefix, ex);
                // On failure the autosaved before snapshot stays on disk, because the delete above
                // is skipped.
                return false;
            }

            return true;
        }
    }
}
