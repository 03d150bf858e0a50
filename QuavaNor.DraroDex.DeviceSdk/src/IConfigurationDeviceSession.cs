/*
 * Declares a factory that creates a configuration session from a port name, and the session
 * contract it returns: connect, read device info and configuration, patch network settings given
 * an operation ID and expected revision, report loss through SessionLost, and dispose
 * asynchronously.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using QuavaNor.DraroDex.Domain;
using QuavaNor.DraroDex.Protocol;
using QuavaNor.DraroDex.Protocol.Messages;
using QuavaNor.DraroDex.Transport;

namespace QuavaNor.DraroDex.DeviceSdk;

public interface IConfigurationDeviceSessionFactory
{
    IConfigurationDeviceSession CreateUsb(string portName);
}

public interface IConfigurationDeviceSession : IAsyncDisposable
{
    bool IsConnected { get; }
    event EventHandler? SessionLost;
    Task ConnectAsync(CancellationToken cancellationToken = default);
    Task<DeviceInfo> GetDeviceInfoAsync(CancellationToken cancellationToken = default);
    Task<ConfigurationState> GetConfigAsync(CancellationToken cancellationToken = default);
    Task<ConfigurationWriteResult> PatchNetworkAsync(
        uint operationId,
        uint expectedRevision,
        NetworkConfiguration network,
        CancellationToken cancellationToken = default);
}
