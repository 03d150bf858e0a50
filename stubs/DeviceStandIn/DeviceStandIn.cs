// STAND-IN: stands in for the DraroDex device, which is not available here. It is no part of the
// product. It listens on 127.0.0.1 only: the operational session (JSON lines, protocol 2.0) on Port
// and the USB SERVICE session on UsbPort (socat can bridge that port to a pseudo-terminal).
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace DraroDex.StandIns;

/// <summary>Settings of the device stand-in. A port of 0 binds an ephemeral port.</summary>
public sealed record DeviceStandInOptions
{
    public int Port { get; init; }
    public int UsbPort { get; init; }
    public TimeSpan TelemetryInterval { get; init; } = TimeSpan.FromSeconds(1);
    /// <summary>Time an accepted operation (TEST_MOUNT, SET_*, SYNC_*, PATCH_CONFIG, ...) takes to finish.</summary>
    public TimeSpan OperationDelay { get; init; } = TimeSpan.FromMilliseconds(500);
    /// <summary>Time the mount power pulse of POWER_TOGGLE takes.</summary>
    public TimeSpan PowerPulseDuration { get; init; } = TimeSpan.FromMilliseconds(800);
    /// <summary>Time after a pulse during which POWER_TOGGLE is rejected with PULSE_COOLDOWN.</summary>
    public TimeSpan PowerCooldown { get; init; } = TimeSpan.FromSeconds(2);
    /// <summary>Time the 50-field mount report takes to fill.</summary>
    public TimeSpan ReportFillTime { get; init; } = TimeSpan.FromSeconds(3);
    /// <summary>Interval of the weather pushes to the mount (GET_MOUNT set_weather, telemetry weather_push_state).</summary>
    public TimeSpan WeatherPushInterval { get; init; } = TimeSpan.FromSeconds(10);
    public string ProductId { get; init; } = "QUAVANOR_DRARODEX";
    public string SerialNumber { get; init; } = "DDX-SI-000001";
    public string FirmwareVersion { get; init; } = "2.4.0";
    /// <summary>build.source_revision of the running firmware (40 lower-case hex digits).</summary>
    public string SourceRevision { get; init; } = "0123456789abcdef0123456789abcdef01234567";
    /// <summary>Commands that get no answer at all (to let a client's deadline run out).</summary>
    public IReadOnlySet<string> IgnoredCommands { get; init; } = new HashSet<string>();
}

/// <summary>The device stand-in: StartAsync binds the ports, DisposeAsync stops it.</summary>
public sealed class DeviceStandIn : IAsyncDisposable
{
    private readonly DeviceStandInOptions _options;
    private readonly CancellationTokenSource _stop = new();
    private readonly List<Client> _clients = [];
    private readonly List<Task> _tasks = [];
    private TcpListener? _tcp, _usb;

    public DeviceStandIn(DeviceStandInOptions? options = null)
    {
        _options = options ?? new DeviceStandInOptions();
        State = new DeviceState(_options);
    }

    /// <summary>The bound operational TCP port (after StartAsync).</summary>
    public int Port { get; private set; }
    /// <summary>The bound USB SERVICE port (after StartAsync).</summary>
    public int UsbPort { get; private set; }
    /// <summary>The kept device state (configuration, operations, events, ...).</summary>
    public DeviceState State { get; }
    /// <summary>Sets the running firmware (as a completed flash would); GET_DEVICE_INFO reports it at once.</summary>
    public void SetFirmware(string version, string sourceRevision) => State.SetFirmware(version, sourceRevision);
    /// <summary>Number of connected operational (TCP) clients.</summary>
    public int ClientCount { get { lock (_clients) return _clients.Count(c => !c.Usb); } }

    public Task StartAsync()
    {
        _tcp = new TcpListener(IPAddress.Loopback, _options.Port);
        _usb = new TcpListener(IPAddress.Loopback, _options.UsbPort);
        _tcp.Start();
        _usb.Start();
        Port = ((IPEndPoint)_tcp.LocalEndpoint).Port;
        UsbPort = ((IPEndPoint)_usb.LocalEndpoint).Port;
        _tasks.Add(AcceptLoopAsync(_tcp, usb: false));
        _tasks.Add(AcceptLoopAsync(_usb, usb: true));
        _tasks.Add(TickLoopAsync());
        return Task.CompletedTask;
    }

    /// <summary>Closes every connected client (operational and USB), as a lost link would.</summary>
    public void DropConnections()
    {
        Client[] clients;
        lock (_clients) clients = [.. _clients];
        foreach (var client in clients) client.Close();
    }

    private async Task AcceptLoopAsync(TcpListener listener, bool usb)
    {
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                var socket = await listener.AcceptTcpClientAsync(_stop.Token).ConfigureAwait(false);
                var client = new Client(socket, usb);
                lock (_clients) { _clients.Add(client); _tasks.Add(ServeAsync(client)); }
            }
        }
        catch (Exception) when (_stop.IsCancellationRequested) { }
        catch (SocketException) { }
    }

    private async Task ServeAsync(Client client)
    {
        if (client.Usb) Broadcast(State.UsbPresence(true));
        try
        {
            var reader = new StreamReader(client.Stream, new UTF8Encoding(false));
            while (!_stop.IsCancellationRequested)
            {
                var line = await reader.ReadLineAsync(_stop.Token).ConfigureAwait(false);
                if (line is null) break;
                if (line.Length == 0) continue;
                var (reply, command) = State.Handle(line, client.Usb);
                if (command is not null && _options.IgnoredCommands.Contains(command)) continue;
                if (reply is not null) await client.SendAsync(Lines([reply])).ConfigureAwait(false);
                Broadcast(State.TakeOutgoing());
            }
        }
        catch (Exception) { }
        finally
        {
            client.Close();
            lock (_clients) _clients.Remove(client);
            if (client.Usb && !_stop.IsCancellationRequested) Broadcast(State.UsbPresence(false));
        }
    }

    private async Task TickLoopAsync()
    {
        var nextTelemetry = _options.TelemetryInterval;
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(20), _stop.Token).ConfigureAwait(false);
                State.Advance();
                var outgoing = State.TakeOutgoing();
                if (State.Uptime >= nextTelemetry)
                {
                    nextTelemetry = State.Uptime + _options.TelemetryInterval;
                    outgoing.Add(State.Telemetry());
                }
                Broadcast(outgoing);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Pushes telemetry and events to the operational (TCP) clients only.</summary>
    private void Broadcast(List<JsonObject> messages)
    {
        if (messages.Count == 0) return;
        Client[] clients;
        lock (_clients) clients = _clients.Where(c => !c.Usb).ToArray();
        var text = Lines(messages);
        foreach (var client in clients)
            _ = client.SendAsync(text);
    }

    private static string Lines(List<JsonObject> messages) => string.Concat(messages.Select(m => m.ToJsonString() + "\n"));

    public async ValueTask DisposeAsync()
    {
        if (_stop.IsCancellationRequested) return;
        _stop.Cancel();
        _tcp?.Stop();
        _usb?.Stop();
        DropConnections();
        Task[] tasks;
        lock (_clients) tasks = [.. _tasks];
        try { await Task.WhenAll(tasks).ConfigureAwait(false); } catch (Exception) { }
        _stop.Dispose();
    }

    private sealed class Client(TcpClient socket, bool usb)
    {
        private readonly SemaphoreSlim _write = new(1, 1);
        public bool Usb { get; } = usb;
        public NetworkStream Stream { get; } = socket.GetStream();

        public async Task SendAsync(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            await _write.WaitAsync().ConfigureAwait(false);
            try { await Stream.WriteAsync(bytes).ConfigureAwait(false); }
            catch (Exception) { Close(); }
            finally { _write.Release(); }
        }

        public void Close()
        {
            try { socket.Client.Shutdown(SocketShutdown.Both); } catch (Exception) { }
            socket.Dispose();
        }
    }
}
