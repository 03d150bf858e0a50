/*
 * Supplies an offline fixture for the ASCOM weather page: a connection that stays disconnected and
 * reports no observation source, together with a probe and a setup that only report whether the
 * platform is supported. One instance fills all three roles that CreateModel passes to
 * AscomSetupViewModel. Anything that would change state, connect, discover or register throws
 * NotSupportedException, and reads return empty defaults.
 */
using Microsoft.Extensions.Logging.Abstractions;
using QuavaNor.DraroDex.Application;
using QuavaNor.DraroDex.Desktop.ViewModels;
using QuavaNor.DraroDex.DeviceSdk;
using QuavaNor.DraroDex.Domain;

namespace QuavaNor.DraroDex.Desktop.Infrastructure;

internal static class AscomWeatherPreview
{
    /// <summary>
    /// Offline data for the ASCOM weather page: a connection that stays disconnected and a platform
    /// that reports the given support, so the page renders without a device or the ASCOM Profile.
    /// </summary>
    internal sealed class Fixture(bool platformSupported) : IEthernetConnectionService, IAlpacaWeatherProbe, IAscomWeatherSetup
    {
        /// <summary>
        /// The same instance is passed as the connection service, the probe and the setup service.
        /// </summary>
        public AscomSetupViewModel CreateModel()
            => new(this, this, this, NullLogger<AscomSetupViewModel>.Instance);

        public ApplicationConnectionSettings Settings => ApplicationConnectionSettings.Default;
        public EthernetConnectionStatus Status { get; } =
            new(EthernetConnectionState.Disconnected, ApplicationConnectionSettings.Default.Endpoint);
        public DeviceSnapshot Snapshot => DeviceSnapshot.Empty;
        /// <summary>
        /// Generation 0 with a null source; a follower such as WeatherChartSession accepts it and
        /// starts no reader.
        /// </summary>
        public long ObservationSourceGeneration => 0;
        public IDeviceObservationSource? ObservationSource => null;
        /// <summary>
        /// Handlers are discarded because this connection never changes.
        /// </summary>
        public event EventHandler<ApplicationConnectionSettingsChangedEventArgs>? SettingsChanged { add { } remove { } }
        public event EventHandler<EthernetConnectionStatusChangedEventArgs>? StatusChanged { add { } remove { } }
        public event EventHandler<DeviceSnapshot>? SnapshotChanged { add { } remove { } }
        public event EventHandler<ObservationSourceChangedEventArgs>? ObservationSourceChanged { add { } remove { } }
        public Task InitializeAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        /// <summary>
        /// Throws instead of completing, so a page that tries to connect shows an error rather than
        /// a connection.
        /// </summary>
        public Task ConnectAsync(CancellationToken cancellationToken = default)
            => throw new NotSupportedException("The offline preview never connects.");
        public Task DisconnectAsync() => Task.CompletedTask;
        public Task UpdateSettingsAsync(ApplicationConnectionSettings settings, CancellationToken cancellationToken = default)
            => throw new NotSupportedException("The offline preview keeps its settings.");
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;

        public Task<AlpacaWeatherDevice> DiscoverAsync(string host, CancellationToken cancellationToken = default)
            => throw new NotSupportedException("The offline preview has no weather device.");

        /// <summary>
        /// The message depends only on the constructor flag.
        /// </summary>
        public AscomPlatformStatus GetPlatformStatus()
            => new(platformSupported, platformSupported ? "ASCOM Platform 7.0.1 (preview)" : "ASCOM Platform 7 or later is required.");
        /// <summary>
        /// The inspection reports the platform status and an empty list.
        /// </summary>
        public Task<AscomWeatherInspection> InspectAsync(AlpacaWeatherDevice device, CancellationToken cancellationToken)
            => Task.FromResult(new AscomWeatherInspection(GetPlatformStatus(), []));
        /// <summary>
        /// Preparing always fails, so nothing is registered.
        /// </summary>
        public Task<AscomSetupResult> PrepareAsync(AlpacaWeatherDevice device, CancellationToken cancellationToken)
            => throw new NotSupportedException("The offline preview registers nothing.");
    }
}
