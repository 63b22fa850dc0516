/*
 * Runs a before/after snapshot workflow from the UI. CreateBeforeSnapshot captures the initial
 * state on a background task behind a progress dialog, then writes it to an auto-save path.
 * TakeAfterSnapshot asks for an output folder and captures the final state against that earlier
 * snapshot. It then applies transforms to the config, shows a wizard for any resulting pages,
 * saves the config and deletes the auto-saved file. Both methods catch exceptions and report them
 * in a message dialog instead of throwing.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Braretro.Common.Utility;
using TelvoVex.CaptureSuccess.Controls;
using TelvoVex.CaptureSuccess.Transforms;
using TelvoVex.Common;
using TelvoVex.Common.Logging;
using TelvoVex.Common.Snapshot;
using TelvoVex.UI.Controls;
using static TelvoVex.UI.Interop.FileDialogs;
using static TelvoVex.UI.Controls.WindowOrForm;
using TelvoVex.UI.Transforms;
using TelvoVex.Xapp.Extensions;
using PelvaZa.Config;


namespace TelvoVex.UI.Snapshot
{
    public static class SnapshotControl
    {
        public static Common.Snapshot.Snapshot CreateBeforeSnapshot(WindowOrForm owner)
        {
            Common.Snapshot.Snapshot snap = null;

            try
            {
                // Snapshot logging is on only when the persisted SnapshotLogs setting is true, and
                // it defaults to false.
                using (var logManager = new SnapshotLogManager("BeforeSnapshot", Persistence.GetBool("SnapshotLogs", false)))
                {
                    snap = Common.Snapshot.Snapshot.GetInitialSnapshotObj(EnvironmentStats.FromHost(), logManager);
                    var t = Task.Run(() =>
                    {
                        // The FastSnapshot setting defaults to true when it was never stored.
                        snap.SnapBefore(Persistence.GetBool("FastSnapshot", true));
                    });

                    // The dialog is given the snapshot's progress and its cancel source, so the
                    // user can follow and cancel the capture.
                    ProgressWindow.DoAsyncDialog(owner, null, snap.Progress, ProgressType.DetailedMarquee, t,
                        snap.Progress.CancelSource);

                    var t2 = Task.Run(() =>
                    {
                        // TakeAfterSnapshot deletes this file once its own steps succeed.
                        Common.Snapshot.Snapshot.SaveToXml(snap, Common.Snapshot.Snapshot.AutoSavedPresnapshotPath);
                    });

                    ProgressWindow.DoAsyncDialog(owner, "Saving snapshot...", null, ProgressType.Marquee, t2);
                }

                return snap;
            }
            catch (Exception e)
            {
                // Any failure is shown with the shared error prefix, and the method falls through
                // to return null.
                owner.ShowMessageDialog(Messages.SnapshotErrorPrefix + e.Message, System.Windows.MessageBoxButton.OK);
            }

            return null;
        }

        public static bool TakeAfterSnapshot(WindowOrForm owner, Common.Snapshot.Snapshot snapBefore, IConfigApp configApp)
        {
            var destinationPath = OpenFolder.Invoke(null, "Select Output Folder");
            // Cancelling the folder picker returns false before any snapshot work starts.
            if (string.IsNullOrEmpty(destinationPath))
            {
                return false;
            }

            try
            {
                using (var logManager =
                    new SnapshotLogManager("Snapshot", Persistence.GetBool("SnapshotLogs", false), destinationPath))
                {
                    var snap = Common.Snapshot.Snapshot.GetFinalSnapshotObj(EnvironmentStats.FromHost(), snapBefore, configApp.Config, logManager);
                    var t = Task.Run(() => { snap.SnapAfter(destinationPath, true); });

                    ProgressWindow.DoAsyncDialog(owner, null, snap.Progress, ProgressType.DetailedMarquee, t, snap.Progress.CancelSource);

                    var t2 = Task.Run(() =>
                    {
                        // ToList forces the transforms to run inside the background task rather
                        // than later, when the queue enumerates them.
                        return Transformer.ApplyTransforms(configApp.Config).ToList();
                    });

                    ProgressWindow.DoAsyncDialog(owner, "Applying transforms...", null, ProgressType.Marquee, t2);

                    var queue = new System.Collections.Generic.Queue<Page>(t2.Result);
                    // The wizard appears only when the transforms produced at least one page.
                    if (queue.Any())
                    {
                        TransformWizard.ShowWizard(owner, CommonSettings.ProductNameFlavored, queue);
                    }

                    var t3 = Task.Run(() => { configApp.Config.Save(Path.Combine(destinationPath, "Snapshot.xappl")); });

                    ProgressWindow.DoAsyncDialog(owner, "Saving configuration...", null, ProgressType.Marquee, t3);

                    // The deletion comes after the config is saved, so an exception in an earlier
                    // step leaves the auto-saved file in place.
                    if (LongFile.FileExists(Common.Snapshot.Snapshot.AutoSavedPresnapshotPath))
                    {
                        LongFile.DeleteFile(Common.Snapshot.Snapshot.AutoSavedPresnapshotPath, false);
                    }
                }
            }
            catch (Exception e)
            {
                owner.ShowMessageDialog(Messages.SnapshotErrorPrefix + e.Message, System.Windows.MessageBoxButton.OK);
                return false;
            }

            return true;
        }
    }
}
