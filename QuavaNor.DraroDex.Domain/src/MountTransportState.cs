/*
 * Immutable snapshot of the mount transport: a state enum, TCP and reachability flags, target IP
 * and port, and connected age.
 */
namespace QuavaNor.DraroDex.Domain;

public sealed record MountTransportState(
    DomainEnum State,
    bool? TcpConnected,
    bool? Reachable,
    string? TargetIp,
    int? TargetPort,
    ulong? ConnectedAgeMs)
{
    /// <summary>
    /// The state names run from DISABLED through BACKOFF, and all other fields start null.
    /// </summary>
    public static MountTransportState Unknown { get; } = new(
        DomainEnum.Parse(
            null,
            "DISABLED",
            "DISCONNECTED",
            "OPENING",
            "CONNECTING",
            "CONNECTED",
            "CLOSING",
            "BACKOFF"),
        null,
        null,
        null,
        null,
        null);
}
