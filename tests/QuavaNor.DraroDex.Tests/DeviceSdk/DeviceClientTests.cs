using System.Net.Sockets;
using DraroDex.StandIns;
using QuavaNor.DraroDex.DeviceSdk;
using QuavaNor.DraroDex.Domain;
using QuavaNor.DraroDex.Transport;

namespace QuavaNor.DraroDex.Tests.DeviceSdk;

/// <summary>DeviceClient over the real TcpDeviceSession against the device stand-in on 127.0.0.1.</summary>
public sealed class DeviceClientTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    internal sealed class Rig : IAsyncDisposable
    {
        public required DeviceStandIn Device { get; init; }
        public required TcpDeviceSession Session { get; init; }
        public required DeviceClient Client { get; init; }

        public async ValueTask DisposeAsync()
        {
            await Client.DisposeAsync();
            await Device.DisposeAsync();
        }
    }

    internal static async Task<Rig> ConnectAsync(bool connect = true, IReadOnlySet<string>? ignoredCommands = null, double requestDeadlineSeconds = 5)
    {
        var device = await TestSupport.StartDeviceAsync(o => o with { IgnoredCommands = ignoredCommands ?? new HashSet<string>() });
        var session = new TcpDeviceSession(
            new TcpSessionOptions { Host = "127.0.0.1", Port = device.Port, RequestDeadline = TimeSpan.FromSeconds(requestDeadlineSeconds) },
            reconnectPolicy: new ReconnectPolicy(() => 0), delay: new NoDelay());
        var client = new DeviceClient(session, new FastTimers(20));
        if (connect) await client.ConnectAsync().WaitAsync(Wait);
        return new Rig { Device = device, Session = session, Client = client };
    }

    private static async Task<DeviceObservation> NextAsync(DeviceObservationSubscription subscription, Func<DeviceObservation, bool> match)
    {
        using var timeout = new CancellationTokenSource(Wait);
        await foreach (var observation in subscription.ReadAllAsync(timeout.Token))
            if (match(observation)) return observation;
        throw new TimeoutException();
    }

    [Fact]
    public async Task Connect_reads_full_snapshot_follows_pushes_and_opens_new_session_after_reconnect()
    {
        await using var rig = await ConnectAsync(connect: false);
        await using var subscription = rig.Client.Observations.Subscribe();
        await rig.Client.ConnectAsync().WaitAsync(Wait);

        var snapshot = rig.Client.Snapshot;
        Assert.True(rig.Client.IsConnected);
        Assert.Equal("QUAVANOR_DRARODEX", snapshot.DeviceInfo!.Value.ProductId);
        Assert.NotNull(snapshot.Network!.Value.Mac);
        Assert.Equal(rig.Device.State.ConfigurationRevision, snapshot.Configuration!.Value.Revision);
        Assert.Equal(rig.Device.State.MountPowerOn ? "ON" : "OFF", snapshot.Mount!.Value.PowerState.KnownValue);
        Assert.NotNull(snapshot.Mount.Value.Pulse.State.KnownValue);
        Assert.NotNull(snapshot.Weather!.Value.TemperatureCelsius);
        Assert.NotNull(snapshot.Gps!.Value.State.KnownValue);
        Assert.True(snapshot.Events!.Value.LatestSequence >= snapshot.Events.Value.OldestSequence);
        Assert.All(new DataQuality?[] { snapshot.DeviceInfo.Quality, snapshot.Network.Quality, snapshot.Configuration.Quality,
            snapshot.Mount.Quality, snapshot.Weather.Quality, snapshot.Gps.Quality, snapshot.Events.Quality },
            quality => Assert.Equal(DataQuality.Fresh, quality));
        var schedule = await rig.Client.GetPowerScheduleAsync();
        Assert.Equal(rig.Device.State.PowerScheduleRevision, schedule.Revision);
        Assert.Equal(schedule, rig.Client.Snapshot.PowerSchedule!.Value);

        var first = await NextAsync(subscription, o => o.Source == ObservationSource.SessionEstablished);
        var telemetry = await NextAsync(subscription, o => o.Source == ObservationSource.Telemetry
            && o.ChangedComponents.HasFlag(ObservationComponents.Weather) && o.Snapshot.Weather!.ReceivedAt > snapshot.Weather.ReceivedAt);
        Assert.Equal(DataQuality.Fresh, telemetry.Snapshot.Weather!.Quality);
        using (var usbLink = new TcpClient())
        {
            await usbLink.ConnectAsync("127.0.0.1", rig.Device.UsbPort);
            var usbEvent = await NextAsync(subscription, o => o.Source == ObservationSource.Event);
            Assert.Equal("USB_PRESENCE", usbEvent.Event!.Code.RawValue);
        }

        rig.Device.DropConnections();
        var lost = await NextAsync(subscription, o => o.Source == ObservationSource.SessionLost);
        Assert.Equal(DataQuality.Stale, lost.Snapshot.Mount!.Quality);
        var again = await NextAsync(subscription, o => o.Source == ObservationSource.SessionEstablished);
        Assert.True(again.SessionId > first.SessionId);
        Assert.True(again.BeginsNewSession);
        await NextAsync(subscription, o => o.Source == ObservationSource.SnapshotReadback);
        Assert.Equal(DataQuality.Fresh, rig.Client.Snapshot.Configuration!.Quality);
    }

    public static TheoryData<string> Operations => new()
    {
        "TEST_MOUNT", "MEASURE_JD", "SET_REFRACTION", "SET_WEATHER_OFFSETS", "SET_DARK_MODE",
        "SET_AUTO_SYNC", "SET_GPS_POLICY", "SYNC_TIME", "SYNC_LOCATION",
    };

    [Theory]
    [MemberData(nameof(Operations))]
    public async Task Operation_reaches_succeeded_and_is_read_back(string command)
    {
        await using var rig = await ConnectAsync();
        var client = rig.Client;
        var (state, error) = command switch
        {
            "TEST_MOUNT" => await client.TestMountAsync() is var r ? (r.State, r.Error) : default,
            "MEASURE_JD" => await client.MeasureMountJulianDateAsync() is var r ? (r.State, r.Error) : default,
            "SET_REFRACTION" => await client.SetRefractionAsync("CONTINUOUS_15S_FILTER") is var r ? (r.State, r.Error) : default,
            "SET_WEATHER_OFFSETS" => await client.SetWeatherOffsetsAsync(1.5, -2.3, 4) is var r ? (r.State, r.Error) : default,
            "SET_DARK_MODE" => await client.SetDarkModeAsync(!(client.Snapshot.Configuration!.Value.DarkMode ?? false)) is var r ? (r.State, r.Error) : default,
            "SET_AUTO_SYNC" => await client.SetAutoSyncConfigurationAsync(new AutoSyncSettings(true, true, 600, "TRACKING_FINE_ALLOWED")) is var r ? (r.State, r.Error) : default,
            "SET_GPS_POLICY" => await client.SetGpsPolicyAsync(6, 2.5, 5, 1.5, 10, true) is var r ? (r.State, r.Error) : default,
            "SYNC_TIME" => await client.SynchronizeTimeAsync() is var r ? (r.State, r.Error) : default,
            _ => await client.SynchronizeLocationAsync(48.1372, 11.5756, 520.4) is var r ? (r.State, r.Error) : default,
        };

        Assert.Equal((OperationState.Succeeded, (string?)null), (state, error));
        var configuration = client.Snapshot.Configuration!.Value;
        switch (command)
        {
            case "SET_REFRACTION": Assert.Equal("CONTINUOUS_15S_FILTER", client.Snapshot.Mount!.Value.Refraction.Mode.KnownValue); break;
            case "SET_WEATHER_OFFSETS": Assert.Equal(-2.3, configuration.Weather.PressureOffsetHpa); break;
            case "SET_AUTO_SYNC": Assert.Equal("TRACKING_FINE_ALLOWED", configuration.AutoSync.TimeSyncMode.KnownValue); break;
            case "SET_GPS_POLICY": Assert.Equal(6, configuration.GpsPolicy.MinimumSatellites); break;
            case "SYNC_LOCATION": Assert.True(client.Snapshot.Mount!.Value.LocationSynchronization.IsCurrentSynchronizationConfirmed); break;
        }
    }

    [Fact]
    public async Task Refused_operation_is_rejected_with_the_device_code()
    {
        await using var rig = await ConnectAsync();
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        if (rig.Device.State.MountPowerOn) await ToggleAsync(rig, path, false);
        File.Delete(path);

        var result = await rig.Client.TestMountAsync();

        Assert.Equal(OperationState.Rejected, result.State);
        Assert.Equal("MOUNT_NOT_READY", result.Error);
    }

    private static async Task<OperationStatus> ToggleAsync(Rig rig, string storePath, bool retryConfirmed)
    {
        var workflow = new PowerToggleWorkflow(
            new OperationCoordinator(rig.Session, new JsonFilePowerOperationStore(storePath)),
            rig.Client.RefreshMountAsync,
            new FastTimers(20));
        return await workflow.ExecuteAsync("DDX-SI-000001|MAC", retryConfirmed);
    }

    [Fact]
    public async Task Power_toggle_succeeds_and_an_unresolved_operation_is_resent_only_after_confirmation()
    {
        await using var rig = await ConnectAsync();
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "power.json");
        var store = new JsonFilePowerOperationStore(path);
        var wasOn = rig.Device.State.MountPowerOn;

        var toggled = await ToggleAsync(rig, path, retryConfirmed: false);

        Assert.Equal(OperationState.Succeeded, toggled.State);
        Assert.Equal(!wasOn, rig.Device.State.MountPowerOn);
        Assert.Equal(OperationState.Succeeded, (await store.LoadAsync("DDX-SI-000001|MAC"))!.State);

        var unresolvedId = toggled.OperationId!.Value + 5;
        await store.SaveAsync(new PowerOperationRecord("DDX-SI-000001|MAC", unresolvedId, OperationState.ResultUnknown));
        var held = await ToggleAsync(rig, path, retryConfirmed: false);
        Assert.Equal(OperationState.ResultUnknown, held.State);
        Assert.Equal(OperationCoordinator.RetryConfirmationRequired, held.Detail);
        Assert.Equal(!wasOn, rig.Device.State.MountPowerOn);

        var resent = await ToggleAsync(rig, path, retryConfirmed: true);
        Assert.Equal(OperationState.Succeeded, resent.State);
        Assert.Equal(unresolvedId, resent.OperationId);
        Assert.Equal(wasOn, rig.Device.State.MountPowerOn);
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }

    [Fact]
    public async Task Power_schedule_write_advances_the_revision_and_a_stale_revision_is_refused()
    {
        await using var rig = await ConnectAsync();
        var current = await rig.Client.GetPowerScheduleAsync();
        var revision = current.Revision!.Value;
        var wanted = new PowerScheduleConfiguration(true, 1200, 360, DomainEnum.Parse("PARKED_ONLY", "PARKED_ONLY"));

        var written = await rig.Client.SetPowerScheduleAsync(41, revision, wanted);

        Assert.Equal(OperationState.Succeeded, written.State);
        Assert.Equal(revision + 1, written.AppliedRevision);
        Assert.Equal(rig.Device.State.PowerScheduleRevision, written.AppliedRevision);
        var stale = await rig.Client.SetPowerScheduleAsync(42, revision, wanted with { OnUtcMinute = 1000 });
        Assert.Equal(OperationState.Rejected, stale.State);
        Assert.Equal("CONFIG_REVISION_CONFLICT", stale.Error);
        Assert.Equal(1200, (await rig.Client.GetPowerScheduleAsync()).Configuration.OnUtcMinute);
    }

    [Fact]
    public async Task Mount_report_is_read_page_by_page()
    {
        await using var rig = await ConnectAsync();
        const uint id = 9;
        var started = await rig.Client.MountReportAsync("START_MOUNT_REPORT", id, null, default);
        var status = started;
        for (var attempt = 0; status.State == "Running" && attempt < 100; attempt++)
        {
            await Task.Delay(20);
            status = await rig.Client.MountReportAsync("GET_MOUNT_REPORT", id, null, default);
        }

        Assert.Equal("Complete", status.State);
        var pages = new List<MountDiagnosticField>();
        for (var index = 0; index < 50; index++)
            pages.Add((await rig.Client.MountReportAsync("GET_MOUNT_REPORT", id, index, default)).Field!);
        Assert.Equal(Enumerable.Range(0, 50), pages.Select(field => field.Index));
        Assert.All(pages, field => Assert.False(string.IsNullOrEmpty(field.Quality)));
        await Assert.ThrowsAsync<ArgumentException>(() => rig.Client.MountReportAsync("GET_MOUNT_REPORT", id, 50, default));
    }

    [Fact]
    public async Task Connect_after_a_failed_first_read_back_reads_back_again()
    {
        var ignored = new HashSet<string> { "GET_GPS" };
        await using var rig = await ConnectAsync(connect: false, ignoredCommands: ignored, requestDeadlineSeconds: 1.5);

        await Assert.ThrowsAsync<RequestDeadlineExceededException>(() => rig.Client.ConnectAsync().WaitAsync(Wait));
        ignored.Clear();
        await rig.Client.ConnectAsync().WaitAsync(Wait);

        Assert.Equal(DataQuality.Fresh, rig.Client.Snapshot.Gps!.Quality);
    }

    [Fact]
    public async Task Usb_configuration_session_connects_reads_and_patches_the_network()
    {
        await using var device = await TestSupport.StartDeviceAsync();
        await using var session = new UsbConfigurationDeviceSessionFactory(new LoopbackSerialPorts(device.UsbPort)).CreateUsb("COM7");

        await session.ConnectAsync().WaitAsync(Wait);
        var info = await session.GetDeviceInfoAsync();
        var before = await session.GetConfigAsync();
        var network = new NetworkConfiguration("192.168.7.20", "255.255.255.0", "192.168.7.1", "192.168.7.1", 4040, "192.168.7.30", 9999);
        var accepted = await session.PatchNetworkAsync(77, before.Revision!.Value, network);
        var after = before;
        for (var attempt = 0; after.LastWrite?.Status.KnownValue != "SUCCEEDED" && attempt < 100; attempt++)
        {
            await Task.Delay(20);
            after = await session.GetConfigAsync();
        }

        Assert.True(session.IsConnected);
        Assert.Equal("DDX-SI-000001", info.SerialNumber);
        Assert.Contains(accepted.State, new[] { OperationState.Accepted, OperationState.Active, OperationState.Succeeded });
        Assert.Equal(77u, after.LastWrite!.OperationId);
        Assert.Equal(before.Revision + 1, after.Revision);
        Assert.Equal(("192.168.7.20", 4040, 9999), (after.StaticIp, after.AppServerPort, after.MountPort));
        var stale = await Assert.ThrowsAsync<DeviceRejectedException>(() => session.PatchNetworkAsync(78, before.Revision.Value, network));
        Assert.Equal("CONFIG_REVISION_CONFLICT", stale.Code);
    }
}
