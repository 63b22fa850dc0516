using System;
using System.IO;
using System.Linq;
using Braretro.XStream.Client.Util;
using Braretro.XStream.Model.Automata;
using Braretro.XStream.Model.Build;
using Braretro.XStream.Model.Prediction;
using Braretro.XStream.Model.Transcript;
using PelvaZa;
using Xunit;

namespace Braretro.Tests.XStream;

public class ProfilerTests
{
    [Fact]
    public void ExecutionStatisticsBecomeATranscriptTheModelIsBuiltFrom()
    {
        var app = Guid.NewGuid();
        var profiler = new Profiler(16, app);
        // Statistics before Start are dropped.
        profiler.ExecutionStatistic(null, new SvmExecutionStatistic(1, 2, 5, 6 * 4096, false, 0, 0));
        profiler.Start();
        profiler.ProcessStarted(null, 100, 1, "app.exe", @"C:\app.exe");
        profiler.ThreadStarted(null, 1, 2, 7);
        foreach (uint page in new uint[] { 3, 4, 3, 9 })
            profiler.ExecutionStatistic(null, new SvmExecutionStatistic(1, 2, 10 + page, page * 4096 + 12, false, 0, 0));
        profiler.Stop();

        // Saved and loaded as the profiling run writes it.
        var ms = new MemoryStream();
        profiler.CreateTranscript().Save(new BinaryWriter(ms));
        var transcript = new Transcript(new BinaryReader(new MemoryStream(ms.ToArray())));

        var mb = new ModelBuilder(app);
        mb.AddSample(transcript);
        var m = mb.Train();
        var thread = m.States.OfType<ThreadStartState>().Single();
        Assert.Equal(7, thread.ThreadDiscriminant);
        Assert.Equal(new[] { "3 4 9" }, new DFSPredictionSchedule(m, thread).Select(t => t.PageSequence.ToString()));
    }
}
