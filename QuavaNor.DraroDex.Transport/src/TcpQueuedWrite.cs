/*
 * Tracks one queued TCP write whose state moves once, from queued to either committed or
 * suppressed, so a cancelling caller and the writer cannot both claim it; suppression also cancels
 * the Written task.
 */
namespace QuavaNor.DraroDex.Transport;

internal sealed class TcpQueuedWrite(
    byte[] bytes,
    CancellationToken requestCancellation,
    TimeProvider timeProvider,
    long startedTimestamp,
    TimeSpan deadline)
{
    private const int Queued = 0;
    private const int Committed = 1;
    private const int Suppressed = 2;
    private int _state;

    public byte[] Bytes { get; } = bytes;
    public TaskCompletionSource Written { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public bool TrySuppress()
    {
        if (Interlocked.CompareExchange(ref _state, Suppressed, Queued) != Queued) return false;
        Written.TrySetCanceled(requestCancellation);
        return true;
    }

    public bool TryBeginWrite()
    {
        // A cancelled request or an expired deadline suppresses the write, and InfiniteTimeSpan
        // turns the deadline check off.
        if (requestCancellation.IsCancellationRequested ||
            deadline != Timeout.InfiniteTimeSpan && timeProvider.GetElapsedTime(startedTimestamp) >= deadline)
        {
            TrySuppress();
            return false;
        }

        // Returns false if another caller has already suppressed or committed this write.
        return Interlocked.CompareExchange(ref _state, Committed, Queued) == Queued;
    }
}
