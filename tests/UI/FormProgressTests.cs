using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Braretro.Common.Utility;
using TelvoVex.UI;
using Xunit;

namespace Braretro.Tests.UI;

/// <summary>
/// WinForms needs an X display under Mono: without one, an Xvfb of our own is started for the tests.
/// </summary>
public sealed class DisplayFixture : IDisposable
{
    readonly Process _xvfb;

    public DisplayFixture()
    {
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            return;
        int display = 90 + Process.GetCurrentProcess().Id % 400;
        _xvfb = Process.Start(new ProcessStartInfo("Xvfb", $":{display} -screen 0 1024x768x24 -nolisten tcp")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        });
        // Its output is drained on its own threads so it never blocks on a full pipe.
        _xvfb.OutputDataReceived += (s, e) => { };
        _xvfb.ErrorDataReceived += (s, e) => { };
        _xvfb.BeginOutputReadLine();
        _xvfb.BeginErrorReadLine();
        for (int i = 0; i < 100 && !File.Exists($"/tmp/.X11-unix/X{display}"); i++)
            Thread.Sleep(50);
        Environment.SetEnvironmentVariable("DISPLAY", $":{display}");
    }

    public void Dispose()
    {
        if (_xvfb == null)
            return;
        _xvfb.Kill();
        _xvfb.WaitForExit(5000);
        _xvfb.Dispose();
    }
}

[CollectionDefinition("Display")]
public class DisplayCollection : ICollectionFixture<DisplayFixture> { }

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
