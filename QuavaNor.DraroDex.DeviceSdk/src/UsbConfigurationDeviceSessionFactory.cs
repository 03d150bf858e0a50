/*
 * Builds a configuration session for a named USB serial port in three layers: a UsbDeviceSession
 * transport, a DeviceClient over it, and a ConfigurationDeviceSession on top, each drawing its own
 * logger from one shared factory.
 */
using QuavaNor.DraroDex.Transport;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace QuavaNor.DraroDex.DeviceSdk;

public sealed class UsbConfigurationDeviceSessionFactory : IConfigurationDeviceSessionFactory
{
    private readonly IUsbSerialConnectionFactory _serialFactory;
    private readonly ILoggerFactory _loggerFactory;

    public UsbConfigurationDeviceSessionFactory(IUsbSerialConnectionFactory serialFactory, ILoggerFactory? loggerFactory = null)
    {
        _serialFactory = serialFactory;
        // If no logger factory is given, NullLoggerFactory is used so logging calls still work.
        _loggerFactory = loggerFactory ?? NullLoggerFactory.Instance;
    }

    public IConfigurationDeviceSession CreateUsb(string portName)
    {
        var transport = new UsbDeviceSession(
            new UsbSessionOptions { PortName = portName },
            _serialFactory,
            logger: _loggerFactory.CreateLogger<UsbDeviceSession>());
        // No other reference to the transport is kept here and the client is told it owns the
        // session, so the returned object is the only handle to it.
        var client = new DeviceClient(
            transport,
            requestTimeout: null,
            ownsSession: true,
            logger: _loggerFactory.CreateLogger<DeviceClient>());
        return new ConfigurationDeviceSession(client);
    }
}
