/*
 * Holds an Ethernet connection's state, endpoint and optional error text, and wraps that status
 * for change events.
 */
namespace QuavaNor.DraroDex.Application;

public sealed record EthernetConnectionStatus(
    EthernetConnectionState State,
    EthernetEndpoint Endpoint,
    string? Error = null);

public sealed class EthernetConnectionStatusChangedEventArgs : EventArgs
{
    public EthernetConnectionStatusChangedEventArgs(EthernetConnectionStatus status) => Status = status;

    public EthernetConnectionStatus Status { get; }
}
