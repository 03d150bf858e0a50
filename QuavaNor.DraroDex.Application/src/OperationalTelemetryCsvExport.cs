/*
 * Appends telemetry snapshots from a feed as CSV rows through a writer, keeping at most one
 * snapshot per interval of document generation time. Published events, and the feed's latest
 * snapshot at construction, go through TryQueue. TryQueue skips documents with no CSV row,
 * throttles by GeneratedAtUtc, and puts accepted snapshots on a bounded channel, counting those
 * the full channel rejects. A background loop started in the constructor drains the channel,
 * appends each row and publishes Status. _gate guards the status, the throttle timestamp and the
 * disposed flag. DisposeAsync unsubscribes, completes and cancels, waits for the loop, then
 * disposes the writer.
 */
using System.Threading.Channels;

namespace QuavaNor.DraroDex.Application;

public sealed class OperationalTelemetryCsvExport : IAsyncDisposable
{
    private readonly IOperationalTelemetryFeed _feed;
    private readonly IWeatherCsvWriter _writer;
    private readonly TimeProvider _timeProvider;
    private readonly TimeSpan _interval;
    /// <summary>
    /// With Wait mode, TryWrite returns false when all 64 slots are full rather than discarding an
    /// item, so TryQueue counts the drop itself; WriterLoopAsync is the single reader.
    /// </summary>
    private readonly Channel<OperationalTelemetryFeedSnapshot> _pending =
        Channel.CreateBounded<OperationalTelemetryFeedSnapshot>(new BoundedChannelOptions(64)
        {
            SingleReader = true,
            FullMode = BoundedChannelFullMode.Wait,
            AllowSynchronousContinuations = false
        });

    private readonly CancellationTokenSource _lifetime = new();
    private readonly Task _writerTask;
    private readonly object _gate = new();
    /// <summary>
    /// Changed with Interlocked so the writer loop can read it without taking the gate.
    /// </summary>
    private long _droppedCount;
    /// <summary>
    /// Null until a snapshot is accepted, so the first serializable snapshot always passes the
    /// throttle.
    /// </summary>
    private DateTimeOffset? _lastQueuedAtUtc;
    /// <summary>
    /// Starts enabled, with nothing written, no error and zero drops.
    /// </summary>
    private OperationalTelemetryFileExportStatus _status = new(true, null, null, null, 0);
    private bool _disposed;

    public OperationalTelemetryCsvExport(
        IOperationalTelemetryFeed feed,
        IWeatherCsvWriter writer,
        TimeProvider? timeProvider = null,
        TimeSpan? interval = null)
    {
        _feed = feed ?? throw new ArgumentNullException(nameof(feed));
        _writer = writer ?? throw new ArgumentNullException(nameof(writer));
        _timeProvider = timeProvider ?? TimeProvider.System;
        _interval = interval ?? TimeSpan.FromSeconds(15);
        if (_interval <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(interval), "CSV interval must be positive.");
        }

        // Subscribing before reading Latest means a snapshot published in between is still queued;
        // if it equals Latest, the throttle rejects the second copy because its time is under
        // previous + interval.
        _feed.Published += OnPublished;
        // Passing CancellationToken.None lets the loop be stopped only through _lifetime or
        // channel completion.
        _writerTask = Task.Run(WriterLoopAsync, CancellationToken.None);
        var latest = _feed.Latest;
        if (latest is not null)
        {
            TryQueue(latest);
        }
    }

    public OperationalTelemetryFileExportStatus Status
    {
        get
        {
            lock (_gate)
            {
                return _status;
            }
        }
    }

    public event EventHandler? StatusChanged;

    public async ValueTask DisposeAsync()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // Once set, SetStatus ignores further updates, so the disabled status written below
            // stays final.
            _disposed = true;
            _feed.Published -= OnPublished;
            _pending.Writer.TryComplete();
            _lifetime.Cancel();
            _status = _status with { Enabled = false };
        }

        try
        {
            await _writerTask.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }

        // The writer is disposed only after the loop task has finished, so no append is still
        // using it.
        await _writer.DisposeAsync().ConfigureAwait(false);
        _lifetime.Dispose();
    }

    private void OnPublished(object? sender, OperationalTelemetryPublishedEventArgs args)
    {
        TryQueue(args.Snapshot);
    }

    private void TryQueue(OperationalTelemetryFeedSnapshot snapshot)
    {
        // Unserializable documents return here, before they can move the throttle timestamp.
        if (OperationalTelemetryCsv.SerializeRow(snapshot.Document) is null)
        {
            return;
        }

        long dropped;
        lock (_gate)
        {
            var generatedAt = snapshot.Document.GeneratedAtUtc;
            // Example with the 15 s default: previous 12:00:00, a document at 12:00:10 is rejected
            // and one at 12:00:15 is accepted. A document older than the previous one is also
            // rejected.
            if (_lastQueuedAtUtc is { } previous && generatedAt < previous + _interval)
            {
                return;
            }

            // Set before TryWrite, so a snapshot the full channel rejects still starts a new
            // interval.
            _lastQueuedAtUtc = generatedAt;
        }

        if (_pending.Writer.TryWrite(snapshot))
        {
            return;
        }

        dropped = Interlocked.Increment(ref _droppedCount);
        // Read and written under the gate, so a status the writer loop sets meanwhile is kept.
        lock (_gate) SetStatus(Status with { DroppedCount = dropped });
    }

    private async Task WriterLoopAsync()
    {
        try
        {
            // Ends once DisposeAsync has completed the channel and it is drained, or when the
            // token is cancelled.
            await foreach (var snapshot in _pending.Reader.ReadAllAsync(_lifetime.Token))
            {
                try
                {
                    // Serialized again here because TryQueue's check keeps no row.
                    var row = OperationalTelemetryCsv.SerializeRow(snapshot.Document);
                    if (row is null)
                    {
                        continue;
                    }

                    await _writer.AppendAsync(
                            snapshot.Document.GeneratedAtUtc,
                            snapshot.Document.SessionId,
                            row,
                            _lifetime.Token)
                        .ConfigureAwait(false);
                    // A successful append replaces the whole status, clearing any earlier error
                    // message.
                    SetStatus(new OperationalTelemetryFileExportStatus(
                        true,
                        snapshot.Document.Sequence,
                        _timeProvider.GetUtcNow(),
                        null,
                        Interlocked.Read(ref _droppedCount)));
                }
                catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception error) when (
                    error is IOException or UnauthorizedAccessException or NotSupportedException)
                {
                    lock (_gate) SetStatus(Status with { Error = error.Message });
                }
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// After disposal this does nothing. Each subscriber is called in turn and its exceptions are
    /// swallowed, so one failing handler cannot stop the others or the writer loop.
    /// </summary>
    private void SetStatus(OperationalTelemetryFileExportStatus status)
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _status = status;
        }

        var handler = StatusChanged;
        if (handler is null)
        {
            return;
        }

        foreach (EventHandler subscriber in handler.GetInvocationList().Cast<EventHandler>())
        {
            try
            {
                subscriber(this, EventArgs.Empty);
            }
            catch (Exception)
            {
            }
        }
    }
}
