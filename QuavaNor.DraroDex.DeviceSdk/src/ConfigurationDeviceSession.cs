/*
 * Wraps a DeviceClient behind the configuration session interface. Connect, device-info, config
 * read and network patch calls go straight to the client, and the client's SessionLost event is
 * re-raised with this session as sender. The constructor subscribes to that event, and
 * DisposeAsync removes the subscription before disposing the client.
 */
using QuavaNor.DraroDex.Domain;
using QuavaNor.DraroDex.Transport;

namespace QuavaNor.DraroDex.DeviceSdk;

public sealed class ConfigurationDeviceSession : IConfigurationDeviceSession
{
    private readonly DeviceClient client;

    public ConfigurationDeviceSession(DeviceClient client)
    {
        this.client = client;
        client.SessionLost += OnSessionLost;
    }

    public bool IsConnected => client.IsConnected;

    public event EventHandler? SessionLost;

    private void OnSessionLost(object? sender, EventArgs args)
    {
        SessionLost?.Invoke(this, args);
    }

    public Task ConnectAsync(CancellationToken cancellationToken = default)
        => client.ConnectAsync(cancellationToken);

    public Task<DeviceInfo> GetDeviceInfoAsync(CancellationToken cancellationToken = default)
        => client.GetDeviceInfoAsync(cancellationToken);

    public Task<ConfigurationState> GetConfigAsync(CancellationToken cancellationToken = default)
        => client.GetConfigAsync(cancellationToken);

    public Task<ConfigurationWriteResult> PatchNetworkAsync(uint operationId, uint expectedRevision, NetworkConfiguration network, CancellationToken cancellationToken = default)
        => client.PatchNetworkAsync(operationId, expectedRevision, network, cancellationToken);

    public ValueTask DisposeAsync()
    {
        // Unsubscribing first means a SessionLost raised while the client is being disposed no
        // longer reaches this session's handlers.
        client.SessionLost -= OnSessionLost;
        return client.DisposeAsync();
    }
}
