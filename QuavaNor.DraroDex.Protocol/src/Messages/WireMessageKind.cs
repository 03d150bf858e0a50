namespace QuavaNor.DraroDex.Protocol.Messages;

/// <summary>Message type carried by the DraroDex-1 envelope.</summary>
public enum WireMessageKind
{
    /// <summary>
    /// Request is zero, so an uninitialized value reads as Request, not Unknown.
    /// </summary>
    Request,
    Response,
    Telemetry,
    Event,
    Unknown
}
