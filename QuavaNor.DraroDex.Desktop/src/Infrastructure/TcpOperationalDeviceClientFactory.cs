using QuavaNor.DraroDex.Application;
using QuavaNor.DraroDex.DeviceSdk;
using QuavaNor.DraroDex.Domain;
using Microsoft.Extensions.Logging;

namespace QuavaNor.DraroDex.Desktop.Infrastructure;

/// <summary>
/// Builds the TCP operational client for an endpoint. Every client shares the application's power
/// operation store, logger factory and clock.
/// </summary>
public sealed class TcpOperationalDeviceClientFactory : IOperationalDeviceClientFactory
{
    private readonly IPowerOperationStore _powerStore;
    private readonly ILoggerFactory _loggerFactory;
    private readonly TimeProvider _timeProvider;

    public TcpOperationalDeviceClientFactory(
        IPowerOperationStore powerStore,
        ILoggerFactory loggerFactory,
        TimeProvider timeProvider)
    {
        _powerStore = powerStore;
        _loggerFactory = loggerFactory;
        _timeProvider = timeProvider;
    }

    public IOperationalDeviceClient Create(
        EthernetEndpoint endpoint,
        bool reconnectAutomatically)
        => new TcpOperationalDeviceClient(
            endpoint,
            reconnectAutomatically,
            _powerStore,
            _loggerFactory,
            _timeProvider);
}
