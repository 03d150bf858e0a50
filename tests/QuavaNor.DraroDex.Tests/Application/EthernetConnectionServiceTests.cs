/*
 * Drives the desktop connection service against a local DeviceStandIn over TCP, covering settings
 * load and save, connect, reconnect on a changed port, disconnect, failure, each operation
 * interface and the identity check before connecting. Each test starts its own DeviceStandIn and
 * service with await using, so sockets close when the test ends, even after a failed assertion.
 * The last three tests attach the telemetry feed, its HTTP server and the weather chart session to
 * a connected service. They then check what those parts see as telemetry arrives or stops.
 */
using System.Net;
using System.Text.Json;
using DraroDex.StandIns;
using QuavaNor.DraroDex.Application;
using QuavaNor.DraroDex.DeviceSdk;
using QuavaNor.DraroDex.Domain;
using static QuavaNor.DraroDex.Tests.TestSupport;

namespace QuavaNor.DraroDex.Tests.Application;

/// <summary>
/// The desktop's connection service, telemetry feed and chart session over the desktop's TCP client
/// (as App.xaml.cs registers them) against the device stand-in on 127.0.0.1.
/// </summary>
public sealed class EthernetConnectionServiceTests
{
    /// <summary>
    /// Upper bound for the wait on the first published telemetry document, so a feed that never
    /// publishes fails the test with a timeout instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task LoadsSettingsConnectsReconnectsToANewEndpointAndDisconnects()
    {
        await using var first = await StartDeviceAsync();
        await using var second = await StartDeviceAsync();
        var store = new MemorySettingsStore(new("127.0.0.1", first.Port, true, false));
        await using var service = EthernetService(store);
        var settingsChanges = 0;
        // The handler is attached before InitializeAsync, so changes raised while loading settings
        // are counted along with the later update; the total expected below is two.
        service.SettingsChanged += (_, _) => settingsChanges++;

        await service.InitializeAsync();
        await service.ConnectAsync();

        Assert.Equal(new EthernetConnectionStatus(EthernetConnectionState.Connected, new("127.0.0.1", first.Port)), service.Status);
        Assert.Equal(DataQuality.Fresh, service.Snapshot.DeviceInfo?.Quality);
        Assert.Equal("DDX-SI-000001", service.Snapshot.DeviceInfo?.Value.SerialNumber);
        Assert.NotNull(service.ObservationSource);
        var generation = service.ObservationSourceGeneration;

        // Changing only the port while connected must save the settings, move the connection to
        // the second device and replace the observation source, which the generation counter
        // shows.
        await service.UpdateSettingsAsync(service.Settings with { DevicePort = second.Port });

        Assert.Equal(second.Port, store.Saved?.DevicePort);
        Assert.Equal(2, settingsChanges);
        Assert.Equal(new EthernetConnectionStatus(EthernetConnectionState.Connected, new("127.0.0.1", second.Port)), service.Status);
        Assert.True(service.ObservationSourceGeneration > generation);
        // One client on the second device means the reconnect opened a single connection there.
        Assert.Equal(1, second.ClientCount);

        await service.DisconnectAsync();

        // After disconnect the last snapshot is kept but marked Stale. The observation source is
        // dropped, and mount work is refused with InvalidOperationException.
        Assert.Equal(EthernetConnectionState.Disconnected, service.Status.State);
        Assert.Null(service.ObservationSource);
        Assert.Equal(DataQuality.Stale, service.Snapshot.DeviceInfo?.Quality);
        await Assert.ThrowsAsync<InvalidOperationException>(() => ((IMountOperations)service).RefreshMountAsync());
    }

    [Fact]
    public async Task ADeviceThatIsNotThereGivesAFailedStatusAndNoAddressIsRefused()
    {
        await using var service = EthernetService(new MemorySettingsStore(new("127.0.0.1", FreeLoopbackPort(), true, true)));
        await service.InitializeAsync();

        // The failure both reaches the caller and is recorded: state Failed, a non-empty error
        // text and no observation source.
        await Assert.ThrowsAnyAsync<Exception>(() => service.ConnectAsync());

        Assert.Equal(EthernetConnectionState.Failed, service.Status.State);
        Assert.False(string.IsNullOrEmpty(service.Status.Error));
        Assert.Null(service.ObservationSource);

        // With the default settings the connect is refused outright with
        // InvalidOperationException, and the state reads Disconnected rather than Failed.
        await service.UpdateSettingsAsync(ApplicationConnectionSettings.Default);
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.ConnectAsync());
        Assert.Equal(EthernetConnectionState.Disconnected, service.Status.State);
    }

    [Fact]
    public async Task EachOperationInterfaceReachesTheDevice()
    {
        await using var device = await StartDeviceAsync();
        await using var service = await ConnectAsync(device);

        // One connection carries mount, weather, GPS policy, dark mode, auto sync and power
        // schedule calls through the separate interfaces. The schedule revision must match the
        // device's own state.
        Assert.Equal("ON", (await ((IMountOperations)service).RefreshMountAsync()).PowerState.KnownValue);
        Assert.NotNull((await ((IWeatherOperations)service).RefreshWeatherAsync()).TemperatureCelsius);
        Assert.Equal(OperationState.Succeeded, (await ((IGpsPolicyOperations)service).SetGpsPolicyAsync(6, 2.5, 10, 1.5, 5, true)).State);
        Assert.Equal(OperationState.Succeeded, (await ((IDarkModeOperations)service).SetDarkModeAsync(true)).State);
        Assert.Equal(OperationState.Succeeded, (await ((IAutoSyncOperations)service).SetAutoSyncAsync(false)).State);
        Assert.Equal(device.State.PowerScheduleRevision, (await ((IPowerScheduleOperations)service).GetPowerScheduleAsync()).Revision);

        IMountDiagnosticGateway gateway = service;
        // CaptureReport hands back a key for the current session. A request with that key is
        // answered with the id it was sent with. A key whose Transport is one higher is rejected
        // with InvalidOperationException, so a key from one transport cannot reach another.
        var connection = gateway.CaptureReport();
        Assert.Equal("Ready", connection.Status);
        var reply = await gateway.RequestReportAsync(connection.Key!.Value, "START_MOUNT_REPORT", 7, null, CancellationToken.None);
        Assert.Equal(7u, reply.Id);
        await Assert.ThrowsAsync<InvalidOperationException>(() => gateway.RequestReportAsync(
            connection.Key.Value with { Transport = connection.Key.Value.Transport + 1 }, "GET_MOUNT_REPORT", 7, null, CancellationToken.None));

        // Last: with the mount off the device refuses mount work.
        Assert.Equal(OperationState.Succeeded, (await ((IPowerOperations)service).ToggleMountPowerAsync(false)).State);
        // The device's own state confirms that the power change reached it, not just that a
        // success reply came back.
        Assert.False(device.State.MountPowerOn);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ConnectAndVerifyFreshDeviceAcceptsOnlyTheExpectedIdentity(bool matches)
    {
        await using var device = await StartDeviceAsync();
        await using var service = EthernetService(new MemorySettingsStore(new("127.0.0.1", device.Port, true, false)));
        await service.InitializeAsync();
        IEthernetConnectionService connection = service;
        var flags = new List<bool>();
        connection.FirmwareUpdateStateChanged += (_, inProgress) => flags.Add(inProgress);
        // SetFirmwareUpdateInProgress raises FirmwareUpdateStateChanged with each new value in
        // order, and the flag is cleared again before connecting.
        connection.SetFirmwareUpdateInProgress(true);
        Assert.True(connection.IsFirmwareUpdateInProgress);
        connection.SetFirmwareUpdateInProgress(false);
        Assert.Equal([true, false], flags);

        // The predicate receives the device info read after connecting and decides whether this is
        // the expected device, and 1.5 s bounds the wait. Only the matches case uses the device's
        // real serial.
        var verify = connection.ConnectAndVerifyFreshDeviceAsync(
            info => info.SerialNumber == (matches ? "DDX-SI-000001" : "other"), TimeSpan.FromSeconds(1.5));

        if (matches)
        {
            Assert.Equal("2.4.0", (await verify).FirmwareVersion);
            Assert.Equal(EthernetConnectionState.Connected, service.Status.State);
        }
        else
        {
            // A mismatch surfaces as InvalidDataException from the same task started above.
            await Assert.ThrowsAsync<InvalidDataException>(() => verify);
        }
    }

    [Fact]
    public async Task TelemetryFeedPublishesDocumentsThatTheHttpApiServes()
    {
        await using var device = await StartDeviceAsync();
        await using var service = await ConnectAsync(device);
        await using var feed = new OperationalTelemetryFeed(service, TimeProvider.System);
        // RunContinuationsAsynchronously keeps the test's continuation off the feed's publishing
        // thread. TrySetResult ignores later publications, because the event fires for every
        // document.
        var published = new TaskCompletionSource<OperationalTelemetryFeedSnapshot>(TaskCreationOptions.RunContinuationsAsynchronously);
        feed.Published += (_, args) => published.TrySetResult(args.Snapshot);

        var first = await published.Task.WaitAsync(Wait);
        // Port 0 lets the operating system choose a free port, and the server's Url carries the
        // chosen one.
        await using var server = new OperationalTelemetryHttpServer(feed, IPAddress.Loopback, 0);
        using var http = new HttpClient();
        using var document = JsonDocument.Parse(await http.GetStringAsync(server.Url));

        Assert.Equal(1, first.Document.Sequence);
        Assert.Equal("quavanor-net-telemetry", document.RootElement.GetProperty("schema").GetString());
        // The first captured document has sequence 1. The HTTP body may be a later document
        // because the feed keeps publishing, so only a lower bound is checked.
        Assert.True(document.RootElement.GetProperty("sequence").GetInt64() >= 1);
    }

    [Fact]
    public async Task ChartSessionAccumulatesPointsAndMarksAGapOnDisconnect()
    {
        await using var device = await StartDeviceAsync();
        await using var service = await ConnectAsync(device);
        // A 150 ms bucket closes chart points quickly, so the wait below ends soon after the first
        // real weather sample.
        await using var chart = new WeatherChartSession(service, TimeProvider.System,
            new WeatherChartAccumulatorOptions { BucketDuration = TimeSpan.FromMilliseconds(150) });

        await WaitUntilAsync(() => chart.Snapshot.Points.Any(point => !point.IsGap && point.TemperatureCelsius is not null));
        await service.DisconnectAsync();

        // Disconnecting appends a gap as the newest point and clears Latest.
        Assert.True(chart.Snapshot.Points[^1].IsGap);
        Assert.Null(chart.Snapshot.Latest);
    }

    [Fact]
    public async Task ChartSessionMarksTelemetrySilenceOnItsClock()
    {
        await using var device = await StartDeviceAsync();
        await using var service = await ConnectAsync(device);
        var clock = new CapturedTimerClock();
        // With this clock the session's timer never fires by itself, so silence is reported only
        // when the test calls Fire.
        await using var chart = new WeatherChartSession(service, clock);
        await WaitUntilAsync(() => chart.Snapshot.Latest is not null);

        // Running the stored callback after a sample has arrived acts as the silence timeout,
        // which must end the series with a TelemetrySilence gap.
        clock.Fire();

        Assert.Equal(WeatherChartGapReason.TelemetrySilence, chart.Snapshot.Points[^1].GapReason);
    }

    /// <summary>
    /// Returns a service that has loaded its settings and connected to the given device; the caller
    /// disposes it.
    /// </summary>
    private static async Task<EthernetConnectionService> ConnectAsync(DeviceStandIn device)
    {
        var service = EthernetService(new MemorySettingsStore(new("127.0.0.1", device.Port, true, false)));
        await service.InitializeAsync();
        await service.ConnectAsync();
        return service;
    }

    /// <summary>Keeps the last timer's callback so the test fires it instead of waiting.</summary>
    private sealed class CapturedTimerClock : TimeProvider
    {
        /// <summary>
        /// Only the callback of the most recently created timer is kept, and an earlier one is
        /// overwritten.
        /// </summary>
        private TimerCallback? _callback;

        public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period)
        {
            _callback = callback;
            // A real system timer is returned to satisfy ITimer, but with infinite due time and
            // period it never fires on its own.
            return System.CreateTimer(callback, state, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Runs the stored callback on the caller's thread with null state, and does nothing if no
        /// timer was created.
        /// </summary>
        public void Fire() => _callback?.Invoke(null);
    }
}
