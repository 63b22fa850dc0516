using System;
using Braretro.XStream.Client.Session;
using Braretro.XStream.Model.Build;
using Braretro.XStream.Model.Transcript;
using Xunit;
using XModel = Braretro.XStream.Model.Model;

namespace Braretro.Tests.XStream;

public class SessionTests
{
    // One process with one thread that reads 10, 11, then the pages from second on after the given pause.
    private static Transcript Run(int second, long pauseTicks)
    {
        var root = new Transcript(64);
        var process = new Transcript(64);
        process.AddTranscriptEvent(new ProcessStartTranscriptEvent("app.exe", 1));
        var thread = new Transcript(64);
        thread.AddTranscriptEvent(new ThreadStartTranscriptEvent(2) { ThreadDiscriminant = 7 });
        thread.AddTranscriptEvent(new PageAccessTranscriptEvent(1000, 10));
        thread.AddTranscriptEvent(new PageAccessTranscriptEvent(2000, 11));
        thread.AddTranscriptEvent(new PageAccessTranscriptEvent(2000 + pauseTicks, second));
        thread.AddTranscriptEvent(new PageAccessTranscriptEvent(3000 + pauseTicks, second + 1));
        process.AddTranscript(thread);
        root.AddTranscript(process);
        return root;
    }

    // A thread whose pages have all arrived reads 10, 11 and then the given page.
    private static ThreadSession ReadThrough(XModel m, int next)
    {
        var app = new ApplicationSession(m);
        for (int p = 0; p < 64; p++)
            app.ApplicationStreamManager.OnPageReceived(p);
        ThreadSession thread = app.CreateProcess("app.exe").CreateThread(7);
        foreach (int p in new[] { 10, 11, next })
            thread.OnPageAccess(p);
        return thread;
    }

    [Fact]
    public void AThreadIsBufferingOnlyAtABufferState()
    {
        // A pause of a second after 11 puts a buffer state before 20; a branch after 11 does not
        var paused = new ModelBuilder(Guid.Empty);
        paused.AddSample(Run(20, TimeSpan.TicksPerSecond));
        ThreadSession atPause = ReadThrough(paused.Train(), 20);
        Assert.True(atPause.Buffering);

        var branching = new ModelBuilder(Guid.Empty);
        branching.AddSample(Run(20, 1000));
        branching.AddSample(Run(30, 1000));
        ThreadSession atBranch = ReadThrough(branching.Train(), 20);
        Assert.False(atBranch.Buffering);
    }
}
