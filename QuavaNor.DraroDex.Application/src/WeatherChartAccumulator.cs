/*
 * Folds device observations into a capacity-bounded queue of averaged weather points and gap
 * markers, with one lock around every public method so they can be called from different threads.
 * Process checks each weather sample, drops any whose device-side uptime does not advance, and
 * adds it to the open bucket; a sample arriving BucketDuration or more after the bucket start
 * closes it. Disconnects, device-session changes, invalid samples and MarkGap each emit the open
 * bucket first and then add a gap point, never two gaps in a row. GetSnapshot copies the queue
 * together with the latest raw sample and the dropped-input count.
 */
namespace QuavaNor.DraroDex.Application;

using System.Collections.Immutable;
using System.Runtime.InteropServices;
using QuavaNor.DraroDex.Domain;

/// <summary>
/// Converts the device's weather samples into a bounded time series of averaged buckets.
/// A bucket is emitted once a sample arrives after its duration, or when flushed or interrupted by a gap.
/// </summary>
public sealed class WeatherChartAccumulator
{
    private readonly WeatherChartAccumulatorOptions _options;
    private readonly Queue<WeatherChartPoint> _points;
    private readonly object _gate = new();
    /// <summary>
    /// Null means no bucket is open; StartBucket sets it from the first sample, so buckets start at
    /// sample times rather than at clock-aligned boundaries.
    /// </summary>
    private DateTimeOffset? _bucketStart;
    private DateTimeOffset _bucketFirstSample;
    private DateTimeOffset _bucketLastSample;
    private double _temperatureSum;
    private double _humiditySum;
    private double _dewPointSum;
    private int _sampleCount;
    private int _dewPointCount;
    private long _bucketSessionId;
    private long _bucketObservationSequence;
    private long? _lastDeviceSessionId;
    /// <summary>
    /// Device-clock time of the last accepted sample; every AddGap nulls it, so the first sample
    /// after a gap is never rejected as a repeat.
    /// </summary>
    private ulong? _lastWeatherSampleUptimeMs;
    /// <summary>
    /// Newest raw, unaveraged sample; AddGap clears it whenever it appends a gap point.
    /// </summary>
    private WeatherChartPoint? _latest;
    private long _droppedInputCount;

    public WeatherChartAccumulator(WeatherChartAccumulatorOptions? options = null)
    {
        _options = options ?? new WeatherChartAccumulatorOptions();
        if (_options.BucketDuration <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "Bucket duration must be positive.");
        }

        if (_options.Capacity <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "Capacity must be positive.");
        }

        if (_options.SilenceTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "Silence timeout must be positive.");
        }

        // Enqueue keeps the count at or below Capacity by dropping the oldest point.
        _points = new Queue<WeatherChartPoint>(_options.Capacity);
    }

    public bool Process(DeviceObservation observation)
    {
        ArgumentNullException.ThrowIfNull(observation);
        lock (_gate)
        {
            // Returns the gap result directly, without updating the remembered session id.
            if (observation.Source == ObservationSource.SessionLost)
            {
                return AddGap(observation.ReceivedAt, observation.SessionId, observation.Sequence,
                    WeatherChartGapReason.Disconnected);
            }

            // Only a change from an already seen session adds a gap; the first observation after
            // construction or Clear never does, and this gap's result is not returned.
            if (observation.BeginsNewSession &&
                _lastDeviceSessionId is not null &&
                observation.SessionId != _lastDeviceSessionId.Value)
            {
                AddGap(observation.ReceivedAt, observation.SessionId, observation.Sequence,
                    WeatherChartGapReason.NewDeviceSession);
            }

            _lastDeviceSessionId = observation.SessionId;

            // Without a weather change, the result is true only for observations that begin a new
            // session.
            if (!observation.ChangedComponents.HasFlag(ObservationComponents.Weather))
            {
                return observation.BeginsNewSession;
            }

            var weatherValue = observation.Snapshot.Weather;
            var weather = weatherValue?.Value;

            // Any failed check becomes a gap; humidity of exactly 0 passes here but gets no dew
            // point, because DewPointCalculator rejects it.
            var invalidQuality = weatherValue is null || weatherValue.Quality != DataQuality.Fresh;
            if (invalidQuality ||
                weather?.State.KnownValue != "FRESH" ||
                weather.SampleValid != true ||
                weather.Freshness.KnownValue != "FRESH" ||
                weather.TemperatureCelsius is not { } temperature ||
                weather.HumidityPercent is not { } humidity ||
                !double.IsFinite(temperature) ||
                !double.IsFinite(humidity) ||
                humidity < 0.0 || humidity > 100.0)
            {
                return AddGap(observation.ReceivedAt, observation.SessionId, observation.Sequence,
                    WeatherChartGapReason.InvalidOrStaleSample);
            }

            // Example: uptime 10000 ms with age 1500 ms gives 8500 ms; null when either value is
            // missing or the age exceeds the uptime.
            var weatherSampleUptime = WeatherSampleUptime(observation.DeviceUptimeMs, weather!.AgeMs);
            // An equal or earlier uptime means the same or an older sample; it returns false
            // without touching the bucket, and a null uptime skips this check.
            if (weatherSampleUptime is { } sampleUptime &&
                _lastWeatherSampleUptimeMs is { } lastSampleUptime &&
                sampleUptime <= lastSampleUptime)
            {
                return false;
            }

            _lastWeatherSampleUptimeMs = weatherSampleUptime;
            var receivedAt = observation.ReceivedAt;

            if (_bucketStart is null)
            {
                StartBucket(receivedAt, observation.SessionId, observation.Sequence);
            }
            else if (receivedAt - _bucketStart.Value >= _options.BucketDuration)
            {
                EmitBucket();
                StartBucket(receivedAt, observation.SessionId, observation.Sequence);
            }

            // The emitted point carries this last sample's sequence but the session id stored when
            // the bucket started.
            _bucketLastSample = receivedAt;
            _bucketObservationSequence = observation.Sequence;
            _temperatureSum += temperature;
            _humiditySum += humidity;
            _sampleCount++;
            // A null dew point is left out, so the dew average can cover fewer samples than
            // temperature and humidity.
            var dewPoint = DewPointCalculator.Calculate(temperature, humidity);
            if (dewPoint is { } validDewPoint)
            {
                _dewPointSum += validDewPoint;
                _dewPointCount++;
            }

            _latest = new WeatherChartPoint(
                receivedAt,
                temperature,
                humidity,
                DewPointCalculator.Calculate(temperature, humidity),
                observation.SessionId,
                observation.Sequence,
                null);
            return true;
        }
    }

    /// <summary>
    /// Marks a data discontinuity without empty buckets.
    /// </summary>
    public bool MarkGap(DateTimeOffset timestamp, WeatherChartGapReason reason,
        long deviceSessionId = 0, long observationSequence = 0)
    {
        // Returns false when nothing has been recorded yet or the last point is already a gap.
        lock (_gate)
        {
            return AddGap(timestamp, deviceSessionId, observationSequence, reason);
        }
    }

    /// <summary>
    /// Diagnostic for observations that could not enter the UI queue ready to process.
    /// </summary>
    public void RecordDroppedInputs(long count)
    {
        // Zero and negative counts are ignored.
        if (count <= 0)
        {
            return;
        }

        lock (_gate)
        {
            _droppedInputCount += count;
        }
    }

    public bool Flush()
    {
        lock (_gate)
        {
            // Emits a partial bucket; false when no samples are pending.
            return EmitBucket();
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _points.Clear();
            ResetBucket();
            // With the session id cleared, the next session start adds no gap.
            _lastDeviceSessionId = null;
            _lastWeatherSampleUptimeMs = null;
            _latest = null;
            _droppedInputCount = 0;
        }
    }

    public WeatherChartSnapshot GetSnapshot()
    {
        lock (_gate)
        {
            // The copy is made under the lock; the array is fresh and referenced nowhere else, so
            // wrapping it without another copy gives the snapshot its own data.
            var array = new WeatherChartPoint[_points.Count];
            var index = 0;
            foreach (var point in _points)
            {
                array[index++] = point;
            }

            return new WeatherChartSnapshot(ImmutableCollectionsMarshal.AsImmutableArray(array), _latest,
                _options.Capacity, _droppedInputCount);
        }
    }

    private void StartBucket(DateTimeOffset timestamp, long sessionId, long observationSequence)
    {
        _bucketStart = timestamp;
        _bucketFirstSample = timestamp;
        _bucketLastSample = timestamp;
        _bucketSessionId = sessionId;
        _bucketObservationSequence = observationSequence;
    }

    private bool EmitBucket()
    {
        if (_bucketStart is null || _sampleCount == 0)
        {
            return false;
        }

        // Center by actual first/last sample midpoint, so an early lifecycle boundary does not
        // systematically move every point to the wrong time axis position.
        var center = TimeSpan.FromTicks((_bucketLastSample - _bucketFirstSample).Ticks / 2);
        // Example: first sample 12:00:00, last 12:00:50 gives a timestamp of 12:00:25, with plain
        // means of the sums.
        var point = new WeatherChartPoint(
            _bucketFirstSample + center,
            _temperatureSum / _sampleCount,
            _humiditySum / _sampleCount,
            _dewPointCount == 0 ? null : _dewPointSum / _dewPointCount,
            _bucketSessionId,
            _bucketObservationSequence,
            null);
        Enqueue(point);
        // First/last sample times and session id are left stale; StartBucket overwrites them
        // before any later sample is added.
        ResetBucket();
        return true;
    }

    private bool AddGap(DateTimeOffset timestamp, long sessionId, long observationSequence,
        WeatherChartGapReason reason)
    {
        // Emitting first puts the pending data ahead of the gap point.
        EmitBucket();
        _lastWeatherSampleUptimeMs = null;
        // No gap is recorded before any data exists.
        if (_points.Count == 0 && _latest is null)
        {
            return false;
        }

        // Consecutive gaps collapse into the first one, keeping its timestamp and reason.
        if (_points.LastOrDefault()?.IsGap == true)
        {
            return false;
        }

        Enqueue(new WeatherChartPoint(timestamp, null, null, null, sessionId, observationSequence, reason));
        _latest = null;
        return true;
    }

    private void Enqueue(WeatherChartPoint point)
    {
        // When full, the oldest point is dropped to make room.
        if (_points.Count == _options.Capacity)
        {
            _points.Dequeue();
        }

        _points.Enqueue(point);
    }

    private void ResetBucket()
    {
        _bucketStart = null;
        _temperatureSum = 0;
        _humiditySum = 0;
        _dewPointSum = 0;
        _sampleCount = 0;
        _dewPointCount = 0;
    }

    /// <summary>
    /// Subtraction happens only when the uptime is at least the age, so the unsigned result cannot
    /// wrap.
    /// </summary>
    private static ulong? WeatherSampleUptime(ulong? deviceUptimeMs, ulong? ageMs)
        => deviceUptimeMs is { } deviceUptime && ageMs is { } age && deviceUptime >= age
            ? deviceUptime - age
            : null;
}

/// <summary>
/// Allows the UI to replace the series when the device session changes.
/// </summary>
public sealed class WeatherChartSessionChangedEventArgs(WeatherChartSnapshot snapshot)
    : EventArgs
{
    public WeatherChartSnapshot Snapshot { get; } = snapshot;
}
