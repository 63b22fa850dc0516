using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Braretro.Common.Utility;
using Microsoft.Diagnostics.Tracing.Session;
using TelvoVex.Common.Capture;
using TelvoVex.Common.Logging;
using TelvoVex.Common.Snapshot;
using Xunit;

namespace Braretro.Tests.Common;

public class EtwTraceMonitorTests
{
    private class Monitor : EtwTraceMonitor
    {
        public Monitor() : base("TelvoVexTest", new LogManager(LogManager.LogMode.None)) { }
        protected override void StartInit(TraceEventSession session) { }
        protected override IEnumerable<string> _GetCapturedProcesses() => new string[0];
        protected override IEnumerable<MonitorItem> _GetCapturedItems(HashSet<string> processes, SnapshotSettings settings, EventHandler<CaptureErrorEventArgs> errorHandler) => new MonitorItem[0];
    }

    [Fact]
    public async Task ALongSessionListingDoesNotKeepStopSessionOrphansWaiting()
    {
        if (!EtwTraceMonitor.IsSupported())
            return;
        using var dir = new TempDirectory();
        // logman lists far more sessions than a pipe holds
        string logman = Path.Combine(dir.TempPath, "logman");
        File.WriteAllText(logman, "#!/bin/sh\nseq 1 100000 | sed 's/^/Session /'\n");
        System.Diagnostics.Process.Start("chmod", "+x " + logman).WaitForExit();
        string path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", dir.TempPath + ":" + path);
        try
        {
            Task stop = Task.Run(() => new Monitor().StopSessionOrphans());
            Assert.Same(stop, await Task.WhenAny(stop, Task.Delay(TimeSpan.FromSeconds(20))));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
