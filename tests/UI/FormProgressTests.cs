using System;
using System.Threading;
using System.Windows.Forms;
using Braretro.Common.Utility;
using TelvoVex.UI;
using Xunit;

namespace Braretro.Tests.UI;

[Collection("Display")]
public class FormProgressTests
{
    // The build's way: the work runs through a delegate's BeginInvoke while the modal progress
    // dialog waits on its IAsyncResult; EndInvoke afterwards rethrows what the work threw.
    static (DialogResult, IAsyncResult, Action) Run(Progress progress, Action work, Action<FormProgress> whenShown = null)
    {
        using var pg = new FormProgress(progress, true);
        // A dialog that misses the end of the work is closed after a while, so the test fails
        // instead of hanging.
        using var guard = new System.Windows.Forms.Timer { Interval = 15000 };
        guard.Tick += (s, e) => pg.Close();
        guard.Start();
        if (whenShown != null)
            pg.Shown += (s, e) => whenShown(pg);
        IAsyncResult asyncResult = work.BeginInvoke(null, null);
        pg.AsyncResult = asyncResult;
        DialogResult result = pg.ShowDialog(null);
        return (result, asyncResult, work);
    }

    [Fact]
    public void BuildRunsThroughTheDialogWhichClosesWhenItEnds()
    {
        var progress = new Progress();
        progress.SetPhaseCount(2);
        var phases = 0;
        var (result, asyncResult, work) = Run(progress, () =>
        {
            progress.StartPhase("Copying files", 3);
            for (int i = 0; i < 3; i++)
            {
                progress.StartObject("file" + i);
                Thread.Sleep(100);
            }
            phases++;
            progress.StartMarqueePhase("Packing");
            Thread.Sleep(200);
            phases++;
            progress.End();
        });

        Assert.True(asyncResult.IsCompleted);
        work.EndInvoke(asyncResult);
        Assert.Equal(DialogResult.OK, result);
        Assert.Equal(2, phases);
        Assert.True(progress.Ended);
    }

    [Fact]
    public void CancelEndsTheDialogAndStopsTheWorkAtItsNextCheck()
    {
        var progress = new Progress();
        var cancelled = false;
        var (result, asyncResult, work) = Run(progress, () =>
        {
            progress.StartPhase("Building", 1000);
            for (int i = 0; i < 1000; i++)
            {
                progress.StartObject("step" + i);
                Thread.Sleep(20);
            }
        }, pg =>
        {
            pg.Cancel += () => cancelled = true;
            pg.CancelButton.PerformClick();
        });

        Assert.Equal(DialogResult.Cancel, result);
        Assert.True(cancelled);
        Assert.Throws<UserCancelledException>(() => work.EndInvoke(asyncResult));
    }
}
