/*
 * Hands items pushed from any thread, in arrival order, to the subclass's Process on one
 * long-running background task that Start launches. Push enqueues under a lock and sets a
 * manual-reset event; the worker waits on that event, resets it, then drains the queue. Stop
 * cancels, clears the queue and sets the event so a waiting worker wakes and exits.
 */
namespace Mitano.Utilities.BufferedProcessor;

public abstract class BufferedProcessor<T>: IBufferedProcessor
{
    private readonly Queue<T> buffer;
    private readonly object bufferLocker;
    private readonly ManualResetEvent resetEvent;

    private CancellationTokenSource? cts;

    protected abstract void Process(T subject);
    
    protected BufferedProcessor()
    {
        this.buffer = new Queue<T>();
        this.bufferLocker = new object();
        this.resetEvent = new ManualResetEvent(false);
    }

    public event Action<Exception>? ExceptionOccurred;

    public int BufferDepth => this.buffer.Count;

    public virtual void Start()
    {
        // Items pushed before Start stay queued and the event stays set, so the worker drains them
        // as soon as it begins.
        this.cts = new CancellationTokenSource();
        var token = this.cts.Token;

        Task.Factory.StartNew(() => this.Process(token),
            this.cts.Token,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default);
    }

    public virtual void Stop()
    {
        this.cts?.Cancel();
        this.Clear();
        this.resetEvent.Set();
    }

    public virtual void Clear()
    {
        lock (this.bufferLocker)
        {
            this.buffer.Clear();
        }
    }

    public void Push(T subject)
    {
        lock (this.bufferLocker)
        {
            this.buffer.Enqueue(subject);
        }
        this.resetEvent.Set();
    }

    private void Process(CancellationToken token)
    {
        while (true)
        {
            try
            {
                this.resetEvent.WaitOne();
                // Resetting before draining means a Push during the drain sets the event again, so
                // that item is not left waiting until a later Push.
                this.resetEvent.Reset();
                if (token.IsCancellationRequested)
                    break;

                while (this.buffer.Count > 0)
                {
                    if (token.IsCancellationRequested)
                        return;

                    try
                    {
                        T subject;
                        lock (this.bufferLocker)
                        {
                            subject = this.buffer.Dequeue();
                        }

                        this.Process(subject);
                    }
                    catch (Exception ex)
                    {
                        // A failing item is reported, using its inner exception when present, and
                        // draining continues with the next item.
                        this.OnException(ex.InnerException ?? ex);
                    }
                }
            }
            catch (Exception ex)
            {
                this.OnException(ex.InnerException ?? ex);
            }
        }
    }

    private void OnException(Exception ex)
    {
        this.ExceptionOccurred?.Invoke(ex);
    }
}
