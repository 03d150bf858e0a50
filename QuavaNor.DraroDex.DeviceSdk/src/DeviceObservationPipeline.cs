/*
 * Turns transport updates into numbered DeviceObservation records, keeps a bounded window of the
 * latest ones, and fans each one out to subscriber channels. Publish does all of its work under
 * one lock. It detects a new session from a SessionEstablished source or a large drop in device
 * uptime, rejects out-of-order source sequences, adjusts the snapshot, assigns the next global
 * sequence, and appends the result to the retained queue and to every subscriber. Subscribe starts
 * from live data, while SubscribeFrom first replays retained observations after a given sequence.
 * Disposing a subscription or the pipeline completes the affected channels so their readers
 * finish.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using QuavaNor.DraroDex.Domain;

namespace QuavaNor.DraroDex.DeviceSdk;

/// <summary>A slow consumer never blocks the transport reader and receives an explicit count when old items are discarded.</summary>
public sealed class DeviceObservationSubscription : IAsyncDisposable
{
    /// <summary>
    /// Callback into the owning pipeline, invoked at most once, from DisposeAsync.
    /// </summary>
    private readonly Action<DeviceObservationSubscription> _unsubscribe;
    /// <summary>
    /// Holds 0 while live and 1 after disposal; it is an int so Interlocked.Exchange can flip it
    /// atomically.
    /// </summary>
    private int _disposed;

    internal DeviceObservationSubscription(int capacity, Action<DeviceObservationSubscription> unsubscribe, long? requestedAfterSequence = null, long? oldestAvailableSequence = null)
    {
        Capacity = capacity;
        _unsubscribe = unsubscribe;
        RequestedAfterSequence = requestedAfterSequence;
        OldestAvailableSequence = oldestAvailableSequence;
        // DropOldest means a write never waits on a slow reader. SingleWriter holds because the
        // pipeline writes only while holding its lock, and continuations are kept off the writing
        // thread.
        Channel = System.Threading.Channels.Channel.CreateBounded<DeviceObservation>(new BoundedChannelOptions(capacity)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = true,
            AllowSynchronousContinuations = false,
        });
    }

    internal Channel<DeviceObservation> Channel { get; }
    public int Capacity { get; }
    /// <summary>
    /// Incremented by the pipeline's Enqueue for each write that finds the buffer already full,
    /// which is when DropOldest discards the head.
    /// </summary>
    public long DroppedCount { get; internal set; }
    public long? RequestedAfterSequence { get; }
    public long? OldestAvailableSequence { get; }
    /// <summary>
    /// True only when at least one sequence is missing between the request and the oldest retained
    /// item, e.g. requested 5 and oldest 7 leaves 6 unrecoverable; requested 5 and oldest 6 is no
    /// gap.
    /// </summary>
    public bool HasInitialGap => RequestedAfterSequence is { } requested && OldestAvailableSequence is { } oldest && oldest > requested && oldest - requested > 1;

    public IAsyncEnumerable<DeviceObservation> ReadAllAsync(CancellationToken cancellationToken = default) => Channel.Reader.ReadAllAsync(cancellationToken);
    public ValueTask<DeviceObservation> ReadAsync(CancellationToken cancellationToken = default) => Channel.Reader.ReadAsync(cancellationToken);
    public bool TryRead(out DeviceObservation observation) => Channel.Reader.TryRead(out observation!);

    public ValueTask DisposeAsync()
    {
        // Exchange returns the previous value, so only the first call sees 0 and unsubscribes;
        // repeated or concurrent calls do nothing.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            // The pipeline completes the writer here, so ReadAllAsync ends once buffered items are
            // drained.
            _unsubscribe(this);
        }

        return ValueTask.CompletedTask;
    }
}

/// <summary>Normalises transport events into immutable observations and a monotonic retained snapshot.</summary>
public sealed partial class DeviceObservationPipeline : IDeviceObservationSource, IAsyncDisposable
{
    private readonly DeviceObservationPipelineOptions _options;
    /// <summary>
    /// Guards every mutable field below, the subscription set and all channel writes.
    /// </summary>
    private readonly object _gate = new();
    private readonly HashSet<DeviceObservationSubscription> _subscriptions = [];
    /// <summary>
    /// Oldest-first window of at most RetentionCapacity observations, used for replay and for
    /// GetSnapshot.
    /// </summary>
    private readonly Queue<DeviceObservation> _retained;

    private DeviceSnapshot _currentSnapshot = DeviceSnapshot.Empty;
    private long _sessionId;
    /// <summary>
    /// Pre-incremented per observation, so the first one gets sequence 1 and numbering continues
    /// across sessions.
    /// </summary>
    private long _sequence;
    private long _publishedCount;
    private long _duplicateOrOutOfOrderCount;
    private long _sourceSequenceGapCount;
    /// <summary>
    /// Highest uptime seen this session; it is the baseline that IsUptimeReset compares against and
    /// is cleared when a new session begins.
    /// </summary>
    private ulong? _largestUptimeMs;
    private uint? _lastTelemetrySequence;
    private uint? _lastEventSequence;
    private bool _disposed;

    public DeviceObservationPipeline(DeviceObservationPipelineOptions? options = null)
    {
        _options = options ?? new();
        if (_options.RetentionCapacity <= 0) throw new ArgumentOutOfRangeException(nameof(options), "Retention capacity must be positive.");
        if (_options.ConsumerCapacity <= 0) throw new ArgumentOutOfRangeException(nameof(options), "Consumer capacity must be positive.");
        if (_options.UptimeRegressionTolerance < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(options), "Uptime tolerance cannot be negative.");
        _retained = new(_options.RetentionCapacity);
    }

    public DeviceObservationSubscription Subscribe(int? capacity = null)
    {
        var subscriberCapacity = capacity ?? _options.ConsumerCapacity;
        if (subscriberCapacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
        lock (_gate)
        {
            // Checked under the lock so no subscription can be added after DisposeAsync has
            // completed and cleared the set.
            ObjectDisposedException.ThrowIf(_disposed, this);
            var subscription = new DeviceObservationSubscription(subscriberCapacity, Unsubscribe);
            _subscriptions.Add(subscription);
            return subscription;
        }
    }

    public DeviceObservationSubscription SubscribeFrom(long afterSequence, int? capacity = null)
    {
        if (afterSequence < 0) throw new ArgumentOutOfRangeException(nameof(afterSequence));
        var subscriberCapacity = capacity ?? _options.ConsumerCapacity;
        if (subscriberCapacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Null when nothing is retained, which makes HasInitialGap false.
            var oldest = _retained.Count == 0 ? (long?)null : _retained.Peek().Sequence;
            var subscription = new DeviceObservationSubscription(subscriberCapacity, Unsubscribe, afterSequence, oldest);
            _subscriptions.Add(subscription);
            // Replay runs under the lock, so no live observation can interleave. Example: capacity
            // 2, retained 4..8, afterSequence 5 writes 6, 7 and 8; 6 is dropped and DroppedCount
            // becomes 1.
            foreach (var observation in _retained) if (observation.Sequence > afterSequence) Enqueue(subscription, observation);
            return subscription;
        }
    }

    public ObservationPipelineSnapshot GetSnapshot()
    {
        // The counters and the copy of the retained window are taken under the same lock, so they
        // agree with each other.
        lock (_gate) return new(_sessionId, _sequence, _retained.Count, _options.RetentionCapacity, _publishedCount, _duplicateOrOutOfOrderCount, _sourceSequenceGapCount, [.. _retained]);
    }

    internal DeviceObservation? Publish(DeviceSnapshot snapshot, ObservationSource source, ObservationComponents changedComponents, DateTimeOffset receivedAt, ulong? deviceUptimeMs = null, DateTimeOffset? deviceTime = null, uint? sourceSequence = null, DeviceEvent? deviceEvent = null)
    {
        lock (_gate)
        {
            if (_disposed) return null;

            var reconnected = source == ObservationSource.SessionEstablished;
            var uptimeReset = IsUptimeReset(deviceUptimeMs);
            // The session id increments and the uptime baseline and per-source markers are cleared
            // before the sequence check, so this reset persists even if the observation is then
            // rejected.
            if (reconnected || uptimeReset)
            {
                _sessionId++;
                _largestUptimeMs = null;
                _lastTelemetrySequence = null;
                _lastEventSequence = null;
                _currentSnapshot = _currentSnapshot.MarkDisconnected();
            }

            // Only Telemetry or Event with a source sequence are checked. A rejected one is
            // counted and returns null without consuming a sequence number, entering retention or
            // reaching subscribers.
            if (source is ObservationSource.Telemetry or ObservationSource.Event && sourceSequence is { } sequence && !AcceptSourceSequence(source, sequence))
            {
                _duplicateOrOutOfOrderCount++;
                return null;
            }

            if (reconnected || source == ObservationSource.SessionLost) snapshot = snapshot.MarkDisconnected();
            // Components not flagged as changed keep their previous values, downgraded to Stale.
            if (uptimeReset) snapshot = MergeAfterUptimeReset(snapshot, changedComponents);
            _currentSnapshot = snapshot;

            // The baseline only rises. With a 5 s tolerance and a largest value of 100000, an
            // uptime of 97000 is not a reset and the baseline stays at 100000.
            if (deviceUptimeMs is { } uptime && (_largestUptimeMs is null || uptime > _largestUptimeMs.Value)) _largestUptimeMs = uptime;
            // Device events are always Fresh. Other sources with no changed components are Unknown.
            var quality = source switch
            {
                ObservationSource.Event => DataQuality.Fresh,
                ObservationSource.SessionLost => DataQuality.Stale,
                _ when changedComponents == ObservationComponents.None => DataQuality.Unknown,
                _ => DataQuality.Fresh,
            };

            var observation = new DeviceObservation(++_sequence, _sessionId, source, changedComponents, receivedAt, deviceUptimeMs, deviceTime, quality, snapshot)
            {
                SourceSequence = sourceSequence,
                Event = deviceEvent,
                BeginsNewSession = reconnected || uptimeReset,
                DeviceUptimeReset = uptimeReset,
            };

            // With capacity 3 holding 1, 2 and 3, publishing 4 leaves 2, 3 and 4.
            if (_retained.Count == _options.RetentionCapacity) _retained.Dequeue();
            _retained.Enqueue(observation);
            _publishedCount++;
            // Every subscriber gets the same instance while the lock is held, so delivery order is
            // identical for all of them.
            foreach (var subscription in _subscriptions) Enqueue(subscription, observation);
            return observation;
        }
    }

    public ValueTask DisposeAsync()
    {
        lock (_gate)
        {
            if (_disposed) return ValueTask.CompletedTask;
            _disposed = true;
            // The set is cleared, so later subscription disposals find nothing to remove and are
            // no-ops.
            foreach (var subscription in _subscriptions) subscription.Channel.Writer.TryComplete();
            _subscriptions.Clear();
        }

        return ValueTask.CompletedTask;
    }

    internal bool IsUptimeReset(ulong? candidate)
    {
        lock (_gate)
        {
            // The lock is re-entrant, so the call from Publish under the gate does not block.
            // Missing values or non-decreasing uptime are never a reset.
            if (candidate is not { } current || _largestUptimeMs is not { } largest || current >= largest) return false;
            var tolerance = _options.UptimeRegressionTolerance.TotalMilliseconds;
            // Example: tolerance 2 s, largest 500000, current 1000 gives 499000 > 2000, so a
            // reset. The subtraction cannot wrap because current < largest.
            return largest - current > tolerance;
        }
    }

    private DeviceSnapshot MergeAfterUptimeReset(DeviceSnapshot proposed, ObservationComponents changed) => new(
        Select(_currentSnapshot.DeviceInfo, proposed.DeviceInfo, changed.HasFlag(ObservationComponents.DeviceInfo)),
        Select(_currentSnapshot.Network, proposed.Network, changed.HasFlag(ObservationComponents.Network)),
        Select(_currentSnapshot.Configuration, proposed.Configuration, changed.HasFlag(ObservationComponents.Configuration)),
        Select(_currentSnapshot.Mount, proposed.Mount, changed.HasFlag(ObservationComponents.Mount)),
        Select(_currentSnapshot.Weather, proposed.Weather, changed.HasFlag(ObservationComponents.Weather)),
        Select(_currentSnapshot.Gps, proposed.Gps, changed.HasFlag(ObservationComponents.Gps)),
        Select(_currentSnapshot.Events, proposed.Events, changed.HasFlag(ObservationComponents.Events)),
        Select(_currentSnapshot.PowerSchedule, proposed.PowerSchedule, changed.HasFlag(ObservationComponents.PowerSchedule)));

    private static SnapshotValue<T> Select<T>(SnapshotValue<T> previous, SnapshotValue<T> proposed, bool changed) =>
        changed ? proposed : previous?.WithQuality(DataQuality.Stale)!;

    private void Unsubscribe(DeviceObservationSubscription subscription)
    {
        lock (_gate) if (_subscriptions.Remove(subscription)) subscription.Channel.Writer.TryComplete();
    }

    private static void Enqueue(DeviceObservationSubscription subscription, DeviceObservation observation)
    {
        // With capacity 2 and two unread items, this write discards the oldest and counts one
        // drop.
        if (subscription.Channel.Reader.Count >= subscription.Capacity) subscription.DroppedCount++;
        subscription.Channel.Writer.TryWrite(observation);
    }
}
