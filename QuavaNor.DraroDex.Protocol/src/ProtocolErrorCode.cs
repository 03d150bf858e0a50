namespace QuavaNor.DraroDex.Protocol;

/// <summary>
/// Normalized RS-003 v1.1 protocol error names. Unrecognized firmware/daemon
/// values should be preserved by callers as <see cref="Unknown"/> plus raw detail.
/// </summary>
public enum ProtocolErrorCode
{
    /// <summary>
    /// EmptyFrame through InvalidEncoding are the codes JsonLineFrameDecoder reports. EmptyFrame is
    /// zero, so default(ProtocolErrorCode) is EmptyFrame.
    /// </summary>
    EmptyFrame,
    FrameTooLong,
    FrameTimeout,
    InvalidEncoding,
    InvalidJson,
    InvalidEnvelope,
    InvalidRequestId,
    UnsupportedProtocol,
    InvalidType,
    IdentificationRequired,
    UnknownCommand,
    InvalidParams,
    ClientLimit,
    NetworkNotReady,
    MountNotReady,
    GpsNotReady,
    MountBusy,
    PulseBusy,
    PulseBootInhibit,
    PulseCooldown,
    PowerStateUnknown,
    ServiceActive,
    InvalidOperationId,
    ConfigRevisionConflict,
    EepromError,
    ResponseTooLarge,
    InternalError,
    /// <summary>
    /// Inserting members before Unknown changes its numeric value.
    /// </summary>
    Unknown
}
