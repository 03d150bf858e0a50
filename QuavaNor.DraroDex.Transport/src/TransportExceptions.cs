/*
 * Defines a TransportException hierarchy for port-open failures, lost sessions, exceeded
 * deadlines, full request capacity and device rejections, each building its message from the
 * values passed in.
 */
namespace QuavaNor.DraroDex.Transport;

public class TransportException(string message, Exception? inner = null) : Exception(message, inner);

public sealed class UsbPortOpenException(string portName, Exception inner)
    : TransportException($"USB SERVICE port {portName} could not be opened.", inner);

public sealed class SessionLostException(string message, Exception? inner = null) : TransportException(message, inner);

public sealed class RequestDeadlineExceededException(string command)
    : TransportException($"Deadline exceeded while waiting for {command}.");

public sealed class RequestCapacityExceededException(int limit)
    : TransportException(
        $"The SwitchService TCP session already has the negotiated maximum of {limit} requests in flight.")
{
    /// <summary>
    /// Limit repeats the in-flight cap that also appears in the message text.
    /// </summary>
    public int Limit { get; } = limit;
}

/// <summary>
/// A null code or detail leaves that spot in the message empty.
/// </summary>
public sealed class DeviceRejectedException(string command, string? code, string? detail = null)
    : TransportException($"Device rejected {command} with {code}: {detail}")
{
    public string Command { get; } = command;
    public string? Code { get; } = code;
}
