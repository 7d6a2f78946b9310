/*
 * Tests for ActionBufferedProcessor: pushed actions run in push order on one background thread,
 * null pushes are skipped, and thrown exceptions go to ExceptionOccurred without stopping the
 * work. Clear and Stop drop pending items. Block parks the worker inside an action so pending
 * items can be counted or dropped. Drain then pushes a sentinel and checks the recorded order and
 * thread.
 */
using System.Collections.Concurrent;
using Xunit;

namespace Mitano.Utilities.BufferedProcessor.Tests;

public class ActionBufferedProcessorTests
{
    private readonly ActionBufferedProcessor processor = new();
    private readonly ConcurrentQueue<Exception> exceptions = new();
    private readonly ConcurrentQueue<int> order = new();
    private readonly ConcurrentQueue<int> threads = new();
    private int blockedThread;

    public ActionBufferedProcessorTests() => this.processor.ExceptionOccurred += this.exceptions.Enqueue;

    private Action Note(int item) => () =>
    {
        this.threads.Enqueue(Environment.CurrentManagedThreadId);
        this.order.Enqueue(item);
    };

    /// <summary>
    /// The worker is held inside this action until the returned delegate opens the gate and waits
    /// for it to leave. Each wait is capped at 5000 ms, so a stuck worker fails the test instead of
    /// hanging it.
    /// </summary>
    private Action Block()
    {
        var entered = new ManualResetEventSlim();
        var gate = new ManualResetEventSlim();
        var left = new ManualResetEventSlim();
        this.processor.Push(() =>
        {
            this.blockedThread = Environment.CurrentManagedThreadId;
            entered.Set();
            gate.Wait(5000);
            left.Set();
        });
        Assert.True(entered.Wait(5000));
        return () => { gate.Set(); Assert.True(left.Wait(5000)); };
    }

    /// <summary>
    /// Actions run in push order, so once the sentinel has run, every earlier action has run too.
    /// </summary>
    private void Drain(params int[] expected)
    {
        var done = new ManualResetEventSlim();
        this.processor.Push(done.Set);
        Assert.True(done.Wait(5000));
        Assert.Equal(expected, this.order);
        Assert.Single(this.threads.Distinct());
        Assert.NotEqual(Environment.CurrentManagedThreadId, this.threads.First());
    }

    [Fact]
    public void RunsActionsInOrderOnOneWorker_FromBeforeStart_SkippingNull()
    {
        this.processor.Push(this.Note(1));
        this.processor.Push(null!);
        this.processor.Push(this.Note(2));
        this.processor.Start();
        this.processor.Push(this.Note(3));
        this.Drain(1, 2, 3);
        Assert.Empty(this.exceptions);
    }

    [Fact]
    public void HandsExceptionsOn_InnerWhereThereIsOne_AndGoesOn()
    {
        var inner = new InvalidOperationException();
        var plain = new ArgumentException();
        this.processor.Start();
        this.processor.Push(() => throw new Exception("outer", inner));
        this.processor.Push(() => throw plain);
        this.processor.Push(this.Note(1));
        this.Drain(1);
        // The wrapper's inner exception is reported, not "outer". An exception without an inner
        // one is reported as is.
        Assert.Equal<Exception>([inner, plain], this.exceptions);
    }

    [Fact]
    public void BufferDepthCountsItemsNotTaken_ClearDropsThemAndWorkGoesOn()
    {
        this.processor.Start();
        var release = this.Block();
        this.processor.Push(this.Note(1));
        this.processor.Push(this.Note(2));
        // The blocked action was already taken, so only the two notes count.
        Assert.Equal(2, this.processor.BufferDepth);
        this.processor.Clear();
        Assert.Equal(0, this.processor.BufferDepth);
        release();
        this.processor.Push(this.Note(3));
        this.Drain(3);
    }

    [Fact]
    public void StopDropsPendingAndEndsTheWorker_StartRunsOneNewWorker()
    {
        this.processor.Start();
        var releaseOld = this.Block();
        this.processor.Push(this.Note(0));
        this.processor.Stop();
        this.processor.Start();
        var releaseNew = this.Block();
        this.processor.Push(this.Note(1));
        this.processor.Push(this.Note(2));
        // Releasing the old worker must not run Note(0), Note(1) or Note(2) on it.
        releaseOld();
        releaseNew();
        this.Drain(1, 2);
        Assert.Empty(this.exceptions);
        // blockedThread was last set by the new worker, so the notes ran there.
        Assert.Equal(this.blockedThread, this.threads.First());
    }
}
