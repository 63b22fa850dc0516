using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Braretro.Tests.UI;

/// <summary>
/// WinForms needs an X display under Mono: without one, an Xvfb of our own is started for the tests.
/// Every WinForms test joins the "Display" collection, so they share the display and never run two
/// message loops at once; the collection runs alone, after the tests that run in parallel.
/// </summary>
public sealed class DisplayFixture : IDisposable
{
    readonly Process _xvfb;

    public DisplayFixture()
    {
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            return;
        int display = 90 + Process.GetCurrentProcess().Id % 400;
        while (File.Exists($"/tmp/.X{display}-lock"))
            display++;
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
        // SIGTERM, so that Xvfb removes its lock file (Kill would leave it behind).
        if (!_xvfb.HasExited)
            Process.Start("kill", $"-TERM {_xvfb.Id}").WaitForExit(5000);
        if (!_xvfb.WaitForExit(5000))
            _xvfb.Kill();
        _xvfb.Dispose();
    }
}

[CollectionDefinition("Display", DisableParallelization = true)]
public class DisplayCollection : ICollectionFixture<DisplayFixture> { }
