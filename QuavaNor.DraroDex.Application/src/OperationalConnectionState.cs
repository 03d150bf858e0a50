namespace QuavaNor.DraroDex.Application;

/// <summary>
/// Application-facing operational Ethernet session phases for real-time polling and command transactions.
/// </summary>
public enum OperationalConnectionState
{
    /// <summary>
    /// Stopped is the default value, so an unset field reads as Stopped.
    /// </summary>
    Stopped,
    Connecting,
    Identifying,
    Connected,
    Reconnecting,
    /// <summary>
    /// The session ended on an error and the client will not reconnect.
    /// </summary>
    Faulted
}
