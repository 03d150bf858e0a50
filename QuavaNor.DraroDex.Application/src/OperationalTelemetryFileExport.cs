using System.Threading.Channels;

namespace QuavaNor.DraroDex.Application;

/// <summary>
/// Publishes the shared current-state document to an atomic replaced file. The bounded
/// drop-oldest coordination queue retains only the newest pending document; acquisition
/// never blocks the producer and file I/O completes on its writer task.
/// </summary>
public sealed class OperationalTelemetryFileExport : IAsyncDisposable
{
    /// <summary>
    /// Writer task, gate and status are per instance; the feed is borrowed and only subscribed to,
    /// never disposed here.
    /// </summary>
    private readonly IOperationalTelemetryFeed _feed;
    private readonly IAtomicTelemetryFileWriter _writer;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly TimeProvider _timeProvider;
    private readonly Func<OperationalTelemetryFeedSnapshot, string?> _serialize;
    private readonly TimeSpan _minimumInterval;
    /// <summary>
    /// Capacity one with DropOldest means a newer document replaces one not yet written, so
    /// TryWrite does not fail while the channel is open and the file only ever trails by one
    /// document.
    /// </summary>
    private readonly Channel<PendingWrite> _pending = Channel.CreateBounded<PendingWrite>(
        new BoundedChannelOptions(1)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false,
            AllowSynchronousContinuations = false,
        });
    private readonly object _gate = new();
    private readonly Task _writerTask;
    private OperationalTelemetryFileExportStatus _status = new(
        Enabled: true,
        LastSuccessfulSequence: null,
        LastSuccessfulWriteAtUtc: null,
        Error: null,
        DroppedCount: 0);
    private DateTimeOffset? _lastQueuedAtUtc;
    private bool _disposed;

    /// <summary>Create the sink. Export is enabled while the service runs.</summary>
    public OperationalTelemetryFileExport(
        IOperationalTelemetryFeed feed,
        IAtomicTelemetryFileWriter writer,
        TimeProvider? timeProvider = null,
        Func<OperationalTelemetryFeedSnapshot, string?>? serialize = null,
        TimeSpan? minimumInterval = null)
    {
        _feed = feed ?? throw new ArgumentNullException(nameof(feed));
        _writer = writer ?? throw new ArgumentNullException(nameof(writer));
        _timeProvider = timeProvider ?? TimeProvider.System;
        _serialize = serialize ?? (static snapshot => snapshot.Json);
        _minimumInterval = minimumInterval ?? TimeSpan.Zero;
        if (_minimumInterval < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(minimumInterval),
                "File export interval cannot be negative.");
        }
        // Subscribing before reading Latest means a publication between the two is not lost; at
        // worst the same document is written twice.
        _feed.Published += OnPublished;
        _writerTask = Task.Run(WriterLoopAsync);
        var latest = _feed.Latest;
        if (latest is not null) TryQueue(latest);
    }

    /// <summary>Latest export attempt outcome.</summary>
    public OperationalTelemetryFileExportStatus Status
    {
        get
        {
            lock (_gate) return _status;
        }
    }

    /// <summary>Raised after the coordination state changes.</summary>
    public event EventHandler? StatusChanged;

    /// <summary>Stop producing publication work and wait for the writer.</summary>
    public async ValueTask DisposeAsync()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _feed.Published -= OnPublished;
            // Completing the channel and cancelling under the gate, together with setting
            // _disposed, stops SetStatus from overwriting the disabled status afterwards.
            _pending.Writer.TryComplete();
            _lifetime.Cancel();
            _status = _status with { Enabled = false };
        }
        try { await _writerTask.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        // The token source is disposed only after the writer task has finished, because the loop
        // still reads its token.
        _lifetime.Dispose();
    }

    private void OnPublished(object? sender, OperationalTelemetryPublishedEventArgs args)
        => TryQueue(args.Snapshot);

    private void TryQueue(OperationalTelemetryFeedSnapshot snapshot)
    {
        // Serialisation runs outside the gate so a slow serializer does not block status readers;
        // a null result means there is nothing to export.
        var json = _serialize(snapshot);
        if (json is null) return;
        lock (_gate)
        {
            // The throttle uses the document's own timestamp, not the clock. With a 5 s interval
            // and the last document at 10:00:00, a document at 10:00:03 is skipped and one at
            // 10:00:05 is queued. With a zero interval, only documents older than the last queued
            // one are skipped.
            var queuedAt = snapshot.Document.GeneratedAtUtc;
            if (_lastQueuedAtUtc is { } last && queuedAt < last + _minimumInterval)
                return;
            _lastQueuedAtUtc = queuedAt;
            // Queued under the gate, in the order the throttle passed them; after disposal the
            // channel is completed, TryWrite returns false and the document is silently dropped.
            _pending.Writer.TryWrite(new PendingWrite(snapshot, json));
        }
    }

    private async Task WriterLoopAsync()
    {
        try
        {
            await foreach (var pending in _pending.Reader.ReadAllAsync(_lifetime.Token).ConfigureAwait(false))
            {
                try
                {
                    await _writer.WriteAsync(pending.Content, _lifetime.Token).ConfigureAwait(false);
                    SetStatus(new OperationalTelemetryFileExportStatus(
                        Enabled: true,
                        LastSuccessfulSequence: pending.Snapshot.Document.Sequence,
                        LastSuccessfulWriteAtUtc: _timeProvider.GetUtcNow(),
                        Error: null,
                        DroppedCount: 0));
                }
                catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { return; }
                // A file I/O fault is recorded in the status and does not stop the writer loop.
                catch (Exception exception) when (
                    exception is IOException or UnauthorizedAccessException
                        or NotSupportedException)
                {
                    // The last successful sequence and time are kept and only the error is
                    // replaced. Other exception types end the loop and are rethrown from
                    // DisposeAsync.
                    SetStatus(Status with { Error = exception.Message });
                }
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
    }

    private void SetStatus(OperationalTelemetryFileExportStatus status)
    {
        lock (_gate)
        {
            // After disposal, status stays frozen and no StatusChanged is raised.
            if (_disposed) return;
            _status = status;
        }
        // Handlers run outside the gate and one at a time, so a throwing or re-entrant observer
        // neither deadlocks nor skips the rest.
        var changed = StatusChanged;
        if (changed is null) return;
        foreach (EventHandler handler in changed.GetInvocationList().Cast<EventHandler>())
        {
            try { handler(this, EventArgs.Empty); }
            catch (Exception)
            {
                // Status observers are advisory and must not stop file export.
            }
        }
    }

    private sealed record PendingWrite(
        OperationalTelemetryFeedSnapshot Snapshot,
        string Content);
}
