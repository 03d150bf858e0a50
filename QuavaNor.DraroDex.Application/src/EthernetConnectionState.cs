namespace QuavaNor.DraroDex.Application;

/// <summary>
/// Application-facing state of the operational Ethernet connection. Disconnected is the default
/// value and means no session exists and none is wanted.
/// </summary>
public enum EthernetConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Reconnecting,
    Failed,
}
