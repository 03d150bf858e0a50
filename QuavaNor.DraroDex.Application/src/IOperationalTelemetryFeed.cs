using QuavaNor.DraroDex.Domain;

namespace QuavaNor.DraroDex.Application;

/// <summary>
/// Distributes one immutable telemetry snapshot after each accepted sample. Implementations remain
/// non-blocking and deliver every consumed state, in order, to every live subscriber.
/// </summary>
public interface IOperationalTelemetryFeed
{
    /// <summary>
    /// Latest gives the current snapshot without subscribing; Published delivers each later one in
    /// order.
    /// </summary>
    OperationalTelemetryFeedSnapshot? Latest { get; }

    event EventHandler<OperationalTelemetryPublishedEventArgs> Published;
}
