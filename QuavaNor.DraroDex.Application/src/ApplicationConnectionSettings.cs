/*
 * Holds the device address, port and the auto-connect and auto-reconnect flags; Default has an
 * empty address, port 3491 and both flags on.
 */
namespace QuavaNor.DraroDex.Application;

public sealed record ApplicationConnectionSettings(
    string DeviceIp,
    int DevicePort,
    bool ConnectAutomatically,
    bool ReconnectAutomatically)
{
    public static ApplicationConnectionSettings Default { get; } = new("", 3491, true, true);

    /// <summary>
    /// False for the Default instance, whose address is empty.
    /// </summary>
    public bool HasDeviceAddress => !string.IsNullOrWhiteSpace(DeviceIp);
    public EthernetEndpoint Endpoint => new(DeviceIp, DevicePort);
}
