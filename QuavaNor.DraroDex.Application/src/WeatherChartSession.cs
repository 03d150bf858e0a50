/*
 * Follows whichever observation source the connection publishes and runs one background reader per
 * source, feeding observations into a WeatherChartAccumulator. Generations are compared under
 * _sourceGate, so a late or repeated notification never replaces a newer source, and switching
 * sources cancels the old reader. A one-shot timer is re-armed by every weather observation and
 * marks a gap when it fires. Changed is raised with a fresh accumulator snapshot from the reader,
 * the timer callback or the caller.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using QuavaNor.DraroDex.DeviceSdk;
using QuavaNor.DraroDex.Domain;

namespace QuavaNor.DraroDex.Application;

/// <summary>
/// Feeds the connection's observations into one retained weather timeline. Source changes,
/// interrupted streams, consumer drops and telemetry silence each leave a gap; the silence timer
/// runs on the injected clock.
/// </summary>
public sealed class WeatherChartSession : IWeatherChartSession, IAsyncDisposable
{
    private readonly IEthernetConnectionService _connection;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<WeatherChartSession> _logger;
    private readonly WeatherChartAccumulator _accumulator;
    private readonly TimeSpan _silenceTimeout;
    private readonly ITimer _silenceTimer;
    private readonly object _sourceGate = new();
    /// <summary>
    /// Starting at -1 lets the first generation, including 0, be accepted.
    /// </summary>
    private long _sourceGeneration = -1;
    /// <summary>
    /// Records whether a real source is being followed, so a gap is marked only when one is left.
    /// </summary>
    private bool _hasSource;
    private CancellationTokenSource? _reader;
    private bool _disposed;

    public WeatherChartSession(
        IEthernetConnectionService connection,
        TimeProvider? timeProvider = null,
        WeatherChartAccumulatorOptions? options = null,
        ILogger<WeatherChartSession>? logger = null)
    {
        _connection = connection;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _logger = logger ?? NullLogger<WeatherChartSession>.Instance;
        options ??= new WeatherChartAccumulatorOptions();
        _accumulator = new WeatherChartAccumulator(options);
        _silenceTimeout = options.SilenceTimeout;
        // Created disarmed; ReadAsync arms it and Follow disarms it.
        _silenceTimer = _timeProvider.CreateTimer(_ => OnSilence(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        // Subscribe first, then read the current source, so no change in between is missed; a
        // duplicate generation is dropped by Follow.
        _connection.ObservationSourceChanged += OnObservationSourceChanged;
        Follow(_connection.ObservationSourceGeneration, _connection.ObservationSource);
    }

    public WeatherChartSnapshot Snapshot => _accumulator.GetSnapshot();

    public event EventHandler<WeatherChartSessionChangedEventArgs>? Changed;

    public void Clear()
    {
        _accumulator.Clear();
        RaiseChanged();
    }

    public async ValueTask DisposeAsync()
    {
        _connection.ObservationSourceChanged -= OnObservationSourceChanged;
        lock (_sourceGate)
        {
            // Set under the lock, so a concurrent Follow cannot start a new reader once disposal
            // has cancelled the current one.
            _disposed = true;
            _reader?.Cancel();
            _reader = null;
        }

        await _silenceTimer.DisposeAsync().ConfigureAwait(false);
        _accumulator.Flush();
    }

    private void OnObservationSourceChanged(object? sender, ObservationSourceChangedEventArgs args)
        => Follow(args.Generation, args.Source);

    private void Follow(long generation, IDeviceObservationSource? source)
    {
        bool changed = false;
        lock (_sourceGate)
        {
            // For example, with 5 current, a notification of 5 or 4 is ignored and one of 6 is
            // followed.
            if (_disposed || generation <= _sourceGeneration) return;
            _sourceGeneration = generation;
            _reader?.Cancel();
            _reader = null;
            // Disarmed so silence from the old source does not mark a gap in the next timeline.
            _silenceTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            // Leaving a source ends its timeline; the first source ever followed adds no gap.
            if (_hasSource)
            {
                changed = _accumulator.MarkGap(_timeProvider.GetUtcNow(), WeatherChartGapReason.ObservationSourceChanged);
            }

            _hasSource = source is not null;
            if (source is not null)
            {
                var reader = _reader = new CancellationTokenSource();
                // Each reader gets its own token source, so a later Follow or DisposeAsync stops
                // only this reader.
                _ = Task.Run(() => ReadAsync(source, reader.Token));
            }
        }

        if (changed) RaiseChanged();
    }

    private async Task ReadAsync(IDeviceObservationSource source, CancellationToken cancellationToken)
    {
        try
        {
            await using var subscription = source.Subscribe();
            // DroppedCount is cumulative, so only its growth is recorded; a rise from 2 to 5
            // records 3 and marks a gap before this observation.
            long dropped = 0;
            await foreach (var observation in subscription.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                var changed = false;
                // Observations the subscription discarded leave a hole before this one.
                if (subscription.DroppedCount > dropped)
                {
                    _accumulator.RecordDroppedInputs(subscription.DroppedCount - dropped);
                    dropped = subscription.DroppedCount;
                    changed = _accumulator.MarkGap(observation.ReceivedAt, WeatherChartGapReason.ConsumerDroppedSamples,
                        observation.SessionId, observation.Sequence);
                }

                changed |= _accumulator.Process(observation);
                if (observation.ChangedComponents.HasFlag(ObservationComponents.Weather))
                {
                    // Only observations that changed weather re-arm the timer; others let it keep
                    // running.
                    _silenceTimer.Change(_silenceTimeout, Timeout.InfiniteTimeSpan);
                }

                if (changed) RaiseChanged();
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancelled by Follow or DisposeAsync, which already handled the change, so no gap is
            // marked here.
            return;
        }
        catch (Exception exception)
        {
            // A failure is logged and then treated like a normal end of the stream.
            _logger.LogWarning(exception, "Weather chart stopped reading observations");
        }

        // The stream ended while this source was still followed.
        if (!cancellationToken.IsCancellationRequested &&
            _accumulator.MarkGap(_timeProvider.GetUtcNow(), WeatherChartGapReason.ObservationStreamInterrupted))
        {
            RaiseChanged();
        }
    }

    private void OnSilence()
    {
        // Runs on the timer's callback; the gap is stamped with the injected clock's time.
        if (_accumulator.MarkGap(_timeProvider.GetUtcNow(), WeatherChartGapReason.TelemetrySilence))
        {
            RaiseChanged();
        }
    }

    private void RaiseChanged()
    {
        // Consumer exceptions are logged, so they cannot stop the reader loop or the timer
        // callback.
        try { Changed?.Invoke(this, new WeatherChartSessionChangedEventArgs(_accumulator.GetSnapshot())); }
        catch (Exception exception) { _logger.LogWarning(exception, "Weather chart consumer failed"); }
    }
}
