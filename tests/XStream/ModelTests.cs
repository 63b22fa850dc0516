using System;
using System.IO;
using System.Linq;
using Braretro.XStream.Model.Assets;
using Braretro.XStream.Model.Automata;
using Braretro.XStream.Model.Build;
using Braretro.XStream.Model.Prediction;
using Braretro.XStream.Model.Transcript;
using Xunit;
using XModel = Braretro.XStream.Model.Model;

namespace Braretro.Tests.XStream;

public class ModelTests
{
    // A root transcript holding one process with one thread that reads the given pages in order.
    internal static Transcript MakeTranscript(int totalPages, params int[] pages)
    {
        var root = new Transcript(totalPages);
        var process = new Transcript(totalPages);
        process.AddTranscriptEvent(new ProcessStartTranscriptEvent("app.exe", 1));
        var thread = new Transcript(totalPages);
        thread.AddTranscriptEvent(new ThreadStartTranscriptEvent(2) { ThreadDiscriminant = 7 });
        long ticks = 3;
        foreach (int p in pages)
            thread.AddTranscriptEvent(new PageAccessTranscriptEvent(ticks += 1000, p));
        process.AddTranscript(thread);
        root.AddTranscript(process);
        return root;
    }

    // Pages 10-12 are always read; then 20-21 twice as often as 30-31.
    private static XModel TrainBranchingModel()
    {
        var mb = new ModelBuilder(Guid.Empty);
        mb.AddSample(MakeTranscript(64, 10, 11, 12, 20, 21));
        mb.AddSample(MakeTranscript(64, 10, 11, 12, 30, 31));
        mb.AddSample(MakeTranscript(64, 10, 11, 12, 20, 21));
        return mb.Train();
    }

    private static string[] Schedule(XModel m)
    {
        var thread = m.States.OfType<ThreadStartState>().Single();
        return new DFSPredictionSchedule(m, thread).Select(t => t.PageSequence.ToString()).ToArray();
    }

    private static byte[] Save(XModel m)
    {
        var ms = new MemoryStream();
        m.Save(ms);
        return ms.ToArray();
    }

    [Fact]
    public void TrainedModelPredictsTheMoreFrequentBranchAfterTheCommonPrefix()
    {
        XModel m = TrainBranchingModel();

        Assert.Equal(new[] { "10 11 12", "20 21", "30 31" }, Schedule(m));
        var branch = m.States.OfType<PredictionState>().Single();
        var likely = branch.Predict(null, null).Single(p => p.Transition.PageSequence[0] == 20);
        Assert.Equal(2.0 / 3.0, likely.Prob, 6);
    }

    [Fact]
    public void ModelIsWrittenAndReadBackEqual()
    {
        XModel m = TrainBranchingModel();
        byte[] saved = Save(m);

        var loaded = new XModel(0);
        loaded.Load(new MemoryStream(saved), false);

        Assert.Equal(64, loaded.TotalPages);
        Assert.Equal(m.StateCount, loaded.StateCount);
        Assert.Equal(Schedule(m), Schedule(loaded));
        Assert.Equal(saved, Save(loaded));
    }

    [Fact]
    public void PathThroughAnObjectHoldsOnlyThePagesRead()
    {
        var mb = new ModelBuilder(Guid.Empty);
        mb.AddSample(MakeTranscript(64, 10, 11, 12));
        XModel m = mb.Train();
        m.ObjectIndex.Add(new ObjectIndexEntry("lib.dll", ObjectIndexEntryType.File, 40, 60));

        var t = new Transcript(64);
        t.AddTranscriptEvent(new ThreadStartTranscriptEvent(2) { ThreadDiscriminant = 7 });
        foreach (int p in new[] { 10, 11, 12, 40 })
            t.AddTranscriptEvent(new PageAccessTranscriptEvent(p, p));
        t.AddTranscriptEvent(new BlockedExecutionTranscriptEvent(41, 40));
        t.AddTranscriptEvent(new PageAccessTranscriptEvent(42, 41));
        t.AddTranscriptEvent(new BlockedExecutionTranscriptEvent(43, 41));
        t.AddTranscriptEvent(new PageAccessTranscriptEvent(50, 50));

        var path = new PathOptimizer(m, t, "app.exe", 7).ConstructOptimalPath();
        Assert.Equal("40 41", path.Single(e => e.Target == m.ObjectState).PageSequence.ToString());
    }

    [Fact]
    public void LoadRejectsAStreamThatIsNotAModel()
    {
        var ms = new MemoryStream();
        new Transcript(4).Save(new BinaryWriter(ms));
        Assert.Throws<InvalidDataException>(() => new XModel(0).Load(new MemoryStream(ms.ToArray()), false));
    }
}
