using QuavaNor.DraroDex.Domain;

namespace QuavaNor.DraroDex.DeviceSdk;

/// <summary>
/// Capacities must be positive and the uptime tolerance non-negative; the pipeline checks them once.
/// </summary>
public sealed class DeviceObservationPipelineOptions
{
    public int RetentionCapacity { get; init; } = 1024;
    public int ConsumerCapacity { get; init; } = 256;
    public TimeSpan UptimeRegressionTolerance { get; init; } = TimeSpan.FromSeconds(2);
}

public sealed partial class DeviceObservationPipeline
{
    /// <summary>
    /// The caller holds _gate. Telemetry and events keep separate last sequences. A sequence that is
    /// not ahead of the last one (wrapping, less than 2^31 ahead) is refused; a jump of more than
    /// one counts one gap.
    /// </summary>
    private bool AcceptSourceSequence(ObservationSource source, uint sequence)
    {
        var last = source == ObservationSource.Telemetry ? _lastTelemetrySequence : _lastEventSequence;
        if (last is { } previous)
        {
            var distance = sequence - previous;
            if (distance == 0 || distance >= 2147483648U) return false;
            if (distance > 1) _sourceSequenceGapCount++;
        }

        if (source == ObservationSource.Telemetry) _lastTelemetrySequence = sequence;
        else _lastEventSequence = sequence;
        return true;
    }
}
