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
            var info = StartInfo();
            info.ForceEnableSettings.Add(VmSettings.IsContainer);
            session.Init(info, 0);
            Assert.Equal(System.Diagnostics.Process.GetCurrentProcess().Id, (int)Utils.GetAppSessionProcessIds(_sandbox)[0]);

            int runtimePid;
            using (var process = session.Launch(@"C:\Apps\app.exe", "open", "-x \"a b\"", @"C:\Apps", null,
                new Dictionary<string, string> { { "GREETING", "hello" } }))
            {
                runtimePid = process.Id;
                // in a container the runtime keeps its process running until the session ends it
                Assert.True(SpinWait.SpinUntil(() => started.Count == 1, 10000));
                Assert.False(process.HasExited);
                session.Shutdown();
                Assert.True(process.WaitForExit(10000));
            }
            Assert.True(ended.WaitOne(10000));
            Assert.True(session.WaitForIdle(10000));
            Assert.Equal(VmState.Stopping, session.State);
            Assert.Equal(new[] { runtimePid + @" app C:\Apps\app.exe" }, started);
            Assert.Equal(1u, endedPseudoPid);

            var log = File.ReadAllLines(Path.Combine(_sandbox, "logs", string.Format("xclog_0x{0:x}.txt", runtimePid)));
            Assert.Equal("Process started with command line: \\\"C:\\Apps\\app.exe\\\" -x \\\"a b\\\", current pid: " + runtimePid, log[0]);
            Assert.Contains(@"file: C:\Apps\app.exe", log);
            Assert.Contains("verb: open", log);
            Assert.Contains("params: -x \"a b\"", log);
            Assert.Contains(@"dir: C:\Apps", log);
            Assert.Contains("env: GREETING=hello", log);
            Assert.Contains("layer: " + Path.Combine(_sandbox, "app.svm"), log);
            Assert.Contains("sandbox: " + _sandbox, log);
        }
        Assert.False(Utils.IsAppSessionRunning(_sandbox));
    }

    [Fact]
    public void AnotherProcessLaunchesInTheRunningSessionsSandbox()
    {
        using (var manager = new VirtualAppManager(4096, _name))
        using (var session = manager.CreateSession())
        {
            session.Init(StartInfo(), 0);
            uint? pid = Utils.LaunchInSandbox(_sandbox, null, @"C:\Apps\tool.exe", "/q", null, new[] { "extra.svm" });
            Assert.NotNull(pid);
            Assert.True(session.WaitForIdle(10000));
            var log = File.ReadAllLines(Path.Combine(_sandbox, "logs", string.Format("xclog_0x{0:x}.txt", pid)));
            Assert.Contains(@"file: C:\Apps\tool.exe", log);
            Assert.Contains("params: /q", log);
            Assert.Contains("merge: extra.svm", log);
            Assert.DoesNotContain(log, l => l.StartsWith("verb:"));
        }
    }

    [Fact]
    public void ASecondSessionInTheSameSandboxIsRefused()
    {
        using (var manager = new VirtualAppManager(4096, _name))
        using (var session = manager.CreateSession())
        using (var other = new VirtualAppManager(4096, _name + "-2"))
        {
            session.Init(StartInfo(), 0);
            Assert.Throws<SandboxInUseException>(() => other.CreateSession().Init(StartInfo(), 200));
        }
    }

    [Fact]
    public void NoLaunchIsTakenAfterShutdown()
    {
        using (var manager = new VirtualAppManager(4096, _name))
        using (var session = manager.CreateSession())
        {
            session.Init(StartInfo(), 0);
            session.Shutdown();
            Assert.Throws<InvalidOperationException>(() => session.Launch("app.exe", null, null, null, null, null));
        }
    }

    static byte[] ConnectMessage(long idSession, uint pid, string name)
    {
        var stm = new MemoryStream();
        var writer = new BinaryWriter(stm, Encoding.Unicode);
        writer.Write(6);
        writer.Write(idSession);
        writer.Write(pid);
        writer.Write(7u);
        writer.Write(name.Length);
        writer.Write(0);
        writer.Write(name.ToCharArray());
        writer.Write(new byte[612 - 28 - 2 * name.Length]);
        return stm.ToArray();
    }

    [Fact]
    public void AMessageSplitAcrossWritesIsReadWhole()
    {
        using (var manager = new VirtualAppManager(4096, _name))
        using (var session = manager.CreateSession())
        {
            var info = StartInfo();
            info.ExclusiveXLayerIdToSendExecutionStatsFor = info.EntrySvm.Id;
            session.Init(info, 0);
            var started = new ManualResetEvent(false);
            SvmExecutionStatistic stat = null;
            session.ProcessStarted += (s, pid, pseudoPid, name, path) => started.Set();
            session.ExecutionStatistic += (s, st) => stat = st;

            var connect = ConnectMessage(session.Id, 4242, "app");
            var chunk = new MemoryStream();
            var writer = new BinaryWriter(chunk);
            writer.Write(2); writer.Write(100u); writer.Write(3u); writer.Write(1u); writer.Write(0x5000u); writer.Write(9L); writer.Write(1L);
            using (var pipe = new NamedPipeClientStream(".", manager.PipeName, PipeDirection.Out))
            {
                pipe.Connect(5000);
                pipe.Write(connect, 0, 100);
                pipe.Flush();
                Thread.Sleep(200);
                pipe.Write(connect, 100, connect.Length - 100);
                pipe.Write(chunk.ToArray(), 0, (int)chunk.Length);
                pipe.Flush();
                Assert.True(started.WaitOne(5000));
                Assert.Equal(new uint[] { 4242 }, session.GetCurrentProcessIds());
            }
            Assert.True(session.WaitForIdle(5000));
            Assert.Equal(7u, stat.PseudoPid);
            Assert.Equal(3u, stat.PseudoTid);
            Assert.Equal(0x5000, stat.Offset);
            Assert.True(stat.Blocked);
            Assert.Equal(info.EntrySvm.Id, stat.SvmId);
        }
    }

    [Fact]
    public void AnUnknownMessageEndsTheProcessOfItsConnection()
    {
        using (var manager = new VirtualAppManager(4096, _name))
        using (var session = manager.CreateSession())
        {
            session.Init(StartInfo(), 0);
            var ended = new ManualResetEvent(false);
            session.ProcessEnded += (s, pseudoPid) => ended.Set();
            using (var pipe = new NamedPipeClientStream(".", manager.PipeName, PipeDirection.Out))
            {
                pipe.Connect(5000);
                var connect = ConnectMessage(session.Id, 4243, "app");
                pipe.Write(connect, 0, connect.Length);
                pipe.Write(BitConverter.GetBytes(99), 0, 4);
                pipe.Flush();
                Assert.True(ended.WaitOne(5000));
                Assert.Empty(session.GetCurrentProcessIds());
            }
        }
    }

}
