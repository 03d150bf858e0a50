/*
 * Tracks requests in flight and queued writes against one shared limit, using lock-free
 * compare-and-swap loops so many threads can enter and leave at once. Each successful TryEnter is
 * undone only by Leave, and each enqueue only by WriteDequeued. Alongside these two gauges it
 * keeps high watermarks and counters that only ever increase, and Snapshot copies all of them into
 * a TransportBackpressureSnapshot.
 */
using System.Threading;

namespace QuavaNor.DraroDex.Transport;

internal sealed class RequestBackpressure
{
    /// <summary>
    /// Shared cap for both _inFlight and _queuedWrites; a limit of zero or less makes TryEnter and
    /// TryEnqueueWrite always return false.
    /// </summary>
    private int _limit;
    private int _inFlight;
    private int _inFlightHighWatermark;
    private int _queuedWrites;
    private int _queuedWritesHighWatermark;
    private long _requestsAccepted;
    private long _requestsWritten;
    private long _responsesCompleted;
    private long _requestsCancelled;
    private long _requestDeadlinesExceeded;
    private long _requestsRejectedAtCapacity;
    private long _heartbeatsSent;
    private long _heartbeatsSkipped;

    public RequestBackpressure(int limit)
    {
        _limit = limit;
    }

    public bool TryEnter(bool requireIdle = false)
    {
        // Retries when another thread changed _inFlight between the read and the swap, so the cap
        // is never passed. Example: limit 4, two threads both read 3; one swaps to 4, the other
        // fails, rereads 4 and returns false.
        while (true)
        {
            var observed = Volatile.Read(ref _inFlight);
            // With requireIdle set, a caller is admitted only when nothing else is in flight.
            if ((requireIdle && observed != 0) || observed >= _limit)
            {
                return false;
            }

            var next = observed + 1;
            if (Interlocked.CompareExchange(ref _inFlight, next, observed) == observed)
            {
                Interlocked.Increment(ref _requestsAccepted);
                // The watermark is raised after the swap, so for a moment it can trail _inFlight.
                RaiseHighWatermark(ref _inFlightHighWatermark, next);
                return true;
            }
        }
    }

    public void Leave()
    {
        // Decrements with no floor, so it must follow a successful TryEnter to keep the count from
        // going below zero.
        Interlocked.Decrement(ref _inFlight);
    }

    /// <summary>
    /// Unlike TryEnqueueWrite, this counts the write even when _queuedWrites is already at _limit.
    /// </summary>
    public void WriteEnqueued()
    {
        var next = Interlocked.Increment(ref _queuedWrites);
        RaiseHighWatermark(ref _queuedWritesHighWatermark, next);
    }

    public bool TryEnqueueWrite()
    {
        while (true)
        {
            var observed = Volatile.Read(ref _queuedWrites);
            if (observed >= _limit)
            {
                return false;
            }

            var next = observed + 1;
            if (Interlocked.CompareExchange(ref _queuedWrites, next, observed) == observed)
            {
                RaiseHighWatermark(ref _queuedWritesHighWatermark, next);
                return true;
            }
        }
    }

    public void WriteDequeued()
    {
        Interlocked.Decrement(ref _queuedWrites);
    }

    public void Written() => Interlocked.Increment(ref _requestsWritten);

    public void ResponseCompleted() => Interlocked.Increment(ref _responsesCompleted);

    public void Cancelled() => Interlocked.Increment(ref _requestsCancelled);

    public void DeadlineExceeded() => Interlocked.Increment(ref _requestDeadlinesExceeded);

    public void CapacityRejected() => Interlocked.Increment(ref _requestsRejectedAtCapacity);

    public void HeartbeatSent() => Interlocked.Increment(ref _heartbeatsSent);

    public void HeartbeatSkipped() => Interlocked.Increment(ref _heartbeatsSkipped);

    /// <summary>
    /// Each field is read separately, so under concurrent updates the values can come from slightly
    /// different moments rather than one atomic view.
    /// </summary>
    public TransportBackpressureSnapshot Snapshot() => new(
        _limit,
        Volatile.Read(ref _inFlight),
        Volatile.Read(ref _inFlightHighWatermark),
        Volatile.Read(ref _queuedWrites),
        Volatile.Read(ref _queuedWritesHighWatermark),
        Interlocked.Read(ref _requestsAccepted),
        Interlocked.Read(ref _requestsWritten),
        Interlocked.Read(ref _responsesCompleted),
        Interlocked.Read(ref _requestsCancelled),
        Interlocked.Read(ref _requestDeadlinesExceeded),
        Interlocked.Read(ref _requestsRejectedAtCapacity),
        Interlocked.Read(ref _heartbeatsSent),
        Interlocked.Read(ref _heartbeatsSkipped));

    /// <summary>
    /// Lock-free maximum that keeps the larger of target and candidate, retrying only if another
    /// thread changed target in between. Example: target 5 and candidate 7 swaps to 7, while
    /// candidate 3 returns at once.
    /// </summary>
    private static void RaiseHighWatermark(ref int target, int candidate)
    {
        while (true)
        {
            var observed = Volatile.Read(ref target);
            if (candidate <= observed)
            {
                return;
            }

            if (Interlocked.CompareExchange(ref target, candidate, observed) == observed)
            {
                return;
            }
        }
    }
}
