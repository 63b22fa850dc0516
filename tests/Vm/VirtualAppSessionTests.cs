using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using PelvaZa;
using Xunit;

namespace Braretro.Tests.Vm;

public class VirtualAppSessionTests : IDisposable
{
    readonly string _sandbox = Path.Combine(Path.GetTempPath(), "vmtest-" + Guid.NewGuid().ToString("N"));
    readonly string _name = Guid.NewGuid().ToString("N");

    public void Dispose()
    {
        if (Directory.Exists(_sandbox))
            Directory.Delete(_sandbox, true);
    }

    VirtualAppStartInfo StartInfo()
    {
        var info = new VirtualAppStartInfo(Path.Combine(_sandbox, "runtime.xvm"), _sandbox);
        // the stand-in for the native runtime, copied beside the tests
        info.RuntimePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VmRuntime.exe");
        info.EntrySvm = new SvmRef(Path.Combine(_sandbox, "app.svm"));
        return info;
    }

    [Fact]
    public void LaunchRunsTheStartupFileThroughTheRuntimeAndReportsItsProcess()
    {
        using (var manager = new VirtualAppManager(4096, _name))
        using (var session = manager.CreateSession())
        {
            var started = new List<string>();
            var ended = new ManualResetEvent(false);
            uint endedPseudoPid = 0;
            session.ProcessStarted += (s, pid, pseudoPid, name, path) => started.Add(pid + " " + name + " " + path);
            session.ProcessEnded += (s, pseudoPid) => { endedPseudoPid = pseudoPid; ended.Set(); };
            session.Init(StartInfo(), 0);
            Assert.Equal(System.Diagnostics.Process.GetCurrentProcess().Id, (int)Utils.GetAppSessionProcessIds(_sandbox)[0]);

            int runtimePid;
            using (var process = session.Launch(@"C:\Apps\app.exe", "open", "-x \"a b\"", @"C:\Apps", null,
                new Dictionary<string, string> { { "GREETING", "hello" } }))
            {
                runtimePid = process.Id;
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
            Assert.True(ended.WaitOne(10000));
            Assert.True(session.WaitForIdle(10000));
            Assert.Equal(VmState.Idle, session.State);
            Assert.Equal(new[] { runtimePid + @" app C:\Apps\app.exe" }, started);
            Assert.Equal(1u, endedPseudoPid);

            var log = File.ReadAllLines(Path.Combine(_sandbox, "logs", "vmruntime_" + runtimePid + ".log"));
            Assert.Contains(@"file: C:\Apps\app.exe", log);
            Assert.Contains("verb: open", log);
            Assert.Contains("params: -x \"a b\"", log);
            Assert.Contains(@"dir: C:\Apps", log);
            Assert.Contains("env: GREETING=hello", log);
            Assert.Contains("layer: " + Path.Combine(_sandbox, "app.svm").ToLowerInvariant(), log);
            Assert.Contains("sandbox: " + _sandbox, log);
        }
        Assert.False(Utils.IsAppSessionRunning(_sandbox));
    }
}
