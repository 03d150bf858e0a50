/*
 * Declares the transport contracts: an awaitable delay abstraction, and a device session that
 * starts, sends commands that each await a response, and raises events for telemetry, device
 * events and state changes.
 */
using QuavaNor.DraroDex.Protocol.Messages;

namespace QuavaNor.DraroDex.Transport;

public interface IAsyncDelay { Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken); }
/// <summary>
/// SendAsync resolves to the device's response message; its optional deadline and token bound the
/// wait.
/// </summary>
public interface IDeviceTransport : IAsyncDisposable { SessionState State { get; } event EventHandler<WireMessage>? TelemetryReceived; event EventHandler<WireMessage>? EventReceived; event EventHandler<SessionStateChangedEventArgs>? StateChanged; event EventHandler? SessionEstablished; event EventHandler? SessionLost; Task StartAsync(CancellationToken cancellationToken = default); Task<WireMessage> SendAsync(string command, object? parameters = null, TimeSpan? deadline = null, CancellationToken cancellationToken = default); }
