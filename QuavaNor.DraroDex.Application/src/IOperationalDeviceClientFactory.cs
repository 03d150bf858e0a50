using QuavaNor.DraroDex.Domain;

namespace QuavaNor.DraroDex.Application;

/// <summary>
/// Creates the default-version operational client for a verified protocol-2.0 endpoint.
/// </summary>
public interface IOperationalDeviceClientFactory
{
    /// <summary>
    /// Whether the client reconnects automatically is decided once, at creation.
    /// </summary>
    IOperationalDeviceClient Create(
        EthernetEndpoint endpoint,
        bool reconnectAutomatically);
}
