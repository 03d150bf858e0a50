using System.Net;
using System.Net.Sockets;
using DraroDex.StandIns;
using Microsoft.Extensions.Logging.Abstractions;
using QuavaNor.DraroDex.Application;
using QuavaNor.DraroDex.Desktop.Infrastructure;
using QuavaNor.DraroDex.DeviceSdk;
using QuavaNor.DraroDex.Transport;

namespace QuavaNor.DraroDex.Tests;

/// <summary>What the test classes share: the device stand-in with short timings and the program's services joined over it.</summary>
internal static class TestSupport
{
    /// <summary>The device stand-in with telemetry every 100 ms and operations, pulses and reports that finish at once.</summary>
    public static async Task<DeviceStandIn> StartDeviceAsync(Func<DeviceStandInOptions, DeviceStandInOptions>? change = null)
    {
        var options = new DeviceStandInOptions
        {
            TelemetryInterval = TimeSpan.FromMilliseconds(100),
            OperationDelay = TimeSpan.FromMilliseconds(30),
            PowerPulseDuration = TimeSpan.FromMilliseconds(30),
            PowerCooldown = TimeSpan.Zero,
            ReportFillTime = TimeSpan.FromMilliseconds(100),
        };
        var device = new DeviceStandIn(change?.Invoke(options) ?? options);
        await device.StartAsync();
        return device;
    }

    /// <summary>The connection service over the desktop's TCP client factory, as App registers it.</summary>
    public static EthernetConnectionService EthernetService(IApplicationSettingsStore settings, string? powerStorePath = null) =>
        new(new TcpOperationalDeviceClientFactory(
                new JsonFilePowerOperationStore(powerStorePath ?? Path.Combine(Path.GetTempPath(), $"power-{Guid.NewGuid():N}.json")),
                NullLoggerFactory.Instance,
                TimeProvider.System),
            settings,
            TimeProvider.System);

    /// <summary>The USB configuration workflow over the stand-in's USB SERVICE socket.</summary>
    public static UsbConfigurationWorkflow UsbWorkflow(int usbPort, IUsbPortAccessArbiter arbiter) =>
        new(new UsbConfigurationDeviceSessionFactory(new LoopbackSerialPorts(usbPort)),
            new ApplicationDelay(TimeProvider.System),
            TimeProvider.System,
            portAccessArbiter: arbiter);

    /// <summary>A loopback port that nothing listens on (for a moment).</summary>
    public static int FreeLoopbackPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Waits (polling, at most 15 s) until the condition holds.</summary>
    public static async Task WaitUntilAsync(Func<bool> condition, string what = "the condition")
    {
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(15);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Timed out waiting for " + what);
            await Task.Delay(20);
        }
    }
}

/// <summary>The real clock whose timers run factor times faster; timers of keepFrom or longer keep their length.</summary>
internal sealed class FastTimers(int factor, TimeSpan? keepFrom = null) : TimeProvider
{
    public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period) =>
        base.CreateTimer(callback, state, Scale(dueTime), Scale(period));

    private TimeSpan Scale(TimeSpan value) => value <= TimeSpan.Zero || value >= keepFrom ? value : value / factor;
}

/// <summary>Reconnect waits that end at once.</summary>
internal sealed class NoDelay : IAsyncDelay
{
    public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken) => Task.CompletedTask;
}

/// <summary>Connection settings held in memory; the last saved ones are kept.</summary>
internal sealed class MemorySettingsStore(ApplicationConnectionSettings settings) : IApplicationSettingsStore
{
    public ApplicationConnectionSettings? Saved { get; private set; }

    public Task<ApplicationConnectionSettings> LoadAsync(CancellationToken cancellationToken = default) => Task.FromResult(settings);

    public Task SaveAsync(ApplicationConnectionSettings value, CancellationToken cancellationToken = default)
    {
        Saved = value;
        return Task.CompletedTask;
    }
}
