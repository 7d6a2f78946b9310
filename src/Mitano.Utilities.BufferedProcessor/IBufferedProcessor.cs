/*
 * Controls a background queue consumer: start, stop, clear, depth and error notification.
 */
namespace Mitano.Utilities.BufferedProcessor;

public interface IBufferedProcessor
{
    int BufferDepth { get; }

    void Start();
    void Stop();

    void Clear();

    event Action<Exception>? ExceptionOccurred;
}
