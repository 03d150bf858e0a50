/*
 * Declares a connection service that exposes its settings, status, device snapshot and observation
 * source, with an event for each change. Firmware-update tracking and fresh-device verification
 * have default bodies that do nothing or fail.
 */
using QuavaNor.DraroDex.DeviceSdk;
using QuavaNor.DraroDex.Domain;

namespace QuavaNor.DraroDex.Application;

public interface IEthernetConnectionService : IAsyncDisposable
{
    ApplicationConnectionSettings Settings { get; }

    EthernetConnectionStatus Status { get; }

    DeviceSnapshot Snapshot { get; }

    /// <summary>
    /// Matches the generation carried by ObservationSourceChangedEventArgs, so a source can be
    /// paired with its generation.
    /// </summary>
    long ObservationSourceGeneration { get; }

    IDeviceObservationSource? ObservationSource { get; }

    event EventHandler<ApplicationConnectionSettingsChangedEventArgs>? SettingsChanged;
    event EventHandler<EthernetConnectionStatusChangedEventArgs>? StatusChanged;
    event EventHandler<DeviceSnapshot>? SnapshotChanged;

    event EventHandler<ObservationSourceChangedEventArgs>? ObservationSourceChanged;

    Task InitializeAsync(CancellationToken cancellationToken = default);

    Task ConnectAsync(CancellationToken cancellationToken = default);

    Task DisconnectAsync();

    Task UpdateSettingsAsync(
        ApplicationConnectionSettings settings,
        CancellationToken cancellationToken = default);

    bool IsFirmwareUpdateInProgress => false;

    /// <summary>
    /// The default accessors discard handlers, so subscribers are never notified unless an
    /// implementation overrides the event.
    /// </summary>
    event EventHandler<bool>? FirmwareUpdateStateChanged
    {
        add { }
        remove { }
    }

    void SetFirmwareUpdateInProgress(bool inProgress)
    {
    }

    /// <summary>
    /// The default returns an already-faulted task rather than throwing, so callers see
    /// NotSupportedException only when they await it.
    /// </summary>
    Task<DeviceInfo> ConnectAndVerifyFreshDeviceAsync(
        Func<DeviceInfo, bool> verifier,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
        => Task.FromException<DeviceInfo>(
            new NotSupportedException("Exclusive Ethernet identity verification is not supported by this connection."));
}
