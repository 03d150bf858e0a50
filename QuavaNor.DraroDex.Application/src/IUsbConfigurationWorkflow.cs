/*
 * Runs a USB configuration session on a named port. Connecting and each refresh return a
 * UsbConfigurationSnapshot, and saving network settings returns a ConfigurationWriteResult.
 * IsConnected and ConnectedPortName expose the session, and SessionLost signals that it has ended.
 * The workflow is asynchronously disposable.
 */
using QuavaNor.DraroDex.Domain;

namespace QuavaNor.DraroDex.Application;

public interface IUsbConfigurationWorkflow : IAsyncDisposable
{
    bool IsConnected { get; }

    string? ConnectedPortName { get; }

    event EventHandler? SessionLost;

    Task<UsbConfigurationSnapshot> ConnectAsync(string portName, CancellationToken cancellationToken = default);

    Task<UsbConfigurationSnapshot> RefreshAsync(CancellationToken cancellationToken = default);

    Task<UsbConfigurationSnapshot> RefreshIdentityAsync(CancellationToken cancellationToken = default);

    Task<UsbConfigurationSnapshot> RefreshConfigurationAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a last snapshot before disconnecting, and the caller supplies the port name it
    /// expects to be connected.
    /// </summary>
    Task<UsbConfigurationSnapshot> CaptureAndDisconnectForFirmwareUpdateAsync(
        string expectedPortName,
        CancellationToken cancellationToken = default);

    Task<ConfigurationWriteResult> SaveNetworkAsync(NetworkConfiguration network, CancellationToken cancellationToken = default);

    Task DisconnectAsync();

    /// <summary>
    /// Disconnects only if the supplied snapshot still corresponds to the connected session.
    /// Existing disconnect requests remain backward compatible.
    /// </summary>
    Task DisconnectIfCurrentAsync(UsbConfigurationSnapshot connectionSnapshot);
}
