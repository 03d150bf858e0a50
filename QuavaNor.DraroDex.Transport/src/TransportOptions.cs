/*
 * Holds per-session settings for TCP and USB transports, with defaults for deadlines, heartbeat
 * timing and in-flight request limits, plus a record that snapshots request backpressure counters.
 */
namespace QuavaNor.DraroDex.Transport;

public sealed record TcpSessionOptions
{
    /// <summary>
    /// Host and Port are required, so every object initializer must set both.
    /// </summary>
    public required string Host { get; init; }
    public required int Port { get; init; }
    public TimeSpan ConnectDeadline { get; init; } = TimeSpan.FromSeconds(5);
    /// <summary>
    /// The handshake default of 4.5 s sits half a second below the 5 s connect and request
    /// defaults.
    /// </summary>
    public TimeSpan HandshakeDeadline { get; init; } = TimeSpan.FromSeconds(4.5);
    public TimeSpan RequestDeadline { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan HeartbeatInterval { get; init; } = TimeSpan.FromSeconds(2);
    public TimeSpan HeartbeatDeadline { get; init; } = TimeSpan.FromSeconds(2);
    public TimeSpan StableSessionReset { get; init; } = TimeSpan.FromSeconds(30);
    public int MaximumInFlightRequests { get; init; } = 4;
    public bool ReconnectAutomatically { get; init; } = true;
}

public sealed record UsbSessionOptions
{
    public required string PortName { get; init; }
    public TimeSpan StartupDeadline { get; init; } = TimeSpan.FromSeconds(12);
    public TimeSpan FrameAssemblyDeadline { get; init; } = TimeSpan.FromSeconds(12);
    public TimeSpan RequestDeadline { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan HeartbeatInterval { get; init; } = TimeSpan.FromSeconds(2);
    public int MaximumInFlightRequests { get; init; } = 4;
}

/// <summary>
/// Current values sit beside their high watermarks and cumulative totals; the totals are long,
/// while the instantaneous gauges are int.
/// </summary>
public sealed record TransportBackpressureSnapshot(
    int Limit,
    int InFlight,
    int InFlightHighWatermark,
    int QueuedWrites,
    int QueuedWritesHighWatermark,
    long RequestsAccepted,
    long RequestsWritten,
    long ResponsesCompleted,
    long RequestsCancelled,
    long RequestDeadlinesExceeded,
    long RequestsRejectedAtCapacity,
    long HeartbeatsSent,
    long HeartbeatsSkipped);
