using System.Collections.Generic;
using Braretro.Common.Utility;
using Braretro.Common.Utility.Algo;
using Xunit;

namespace Braretro.Tests.Utility;

public class ProgressTests
{
    [Fact]
    public void CancelStopsTheWorkAtItsNextObject()
    {
        var progress = new Progress();
        progress.SetPhaseCount(2);
        progress.StartPhase("Copying", 4);
        progress.StartObject("a.dll");
        progress.StartPhase("Emitting", 4);
        progress.StartObject("b.dll");

        progress.GetProgress(out int phase, out long done, out long total, out string name, out string action);
        Assert.Equal(0.625f, Progress.CalcOverallPercentage(progress.Phases, phase, done, total));
        Assert.Equal("b.dll", action);

        progress.CancelSource.Cancel();
        Assert.Throws<UserCancelledException>(() => progress.StartObject("c.dll"));
    }

    [Fact]
    public void QueueConsumerRunsEachItemBeforeEnqueueAndWaitReturns()
    {
        var done = new List<int>();
        var consumer = QueueConsumer<int>.CreateThreadBacked(new QueueEx<int>(), i => { lock (done) done.Add(i); }, 10);
        consumer.Start();
        consumer.Enqueue(1);
        Assert.Equal(EnqueueResult.Success, consumer.EnqueueAndWait(2));
        consumer.Dispose();

        Assert.Equal(new[] { 1, 2 }, done);
        Assert.Equal(EnqueueResult.ErrorDisposed, consumer.Enqueue(3));
    }

    [Fact]
    public void QueueConsumerGoesOnAfterAnItemThrows()
    {
        var done = new List<int>();
        var consumer = QueueConsumer<int>.CreateThreadBacked(new QueueEx<int>(), i => { if (i == 1) throw new System.InvalidOperationException(); lock (done) done.Add(i); }, 10);
        consumer.Start();
        Assert.Equal(EnqueueResult.Success, consumer.EnqueueAndWait(1));
        Assert.Equal(EnqueueResult.Success, consumer.EnqueueAndWait(2));
        consumer.Dispose();

        Assert.Equal(new[] { 2 }, done);
    }
}
