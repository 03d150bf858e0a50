/*
 * Runs TcpDeviceSession against a DeviceStandIn on loopback. It covers identification and request
 * replies, pushed telemetry and events, and what happens when the device drops every connection.
 * It also covers a device that stops answering heartbeats, request deadlines and the in-flight
 * limit, and a device reporting the wrong product id. Every session comes from Session, which
 * points the options at the device's port. Events are awaited through TaskCompletionSources
 * bounded by Wait.
 */
using System.Net.Sockets;
using DraroDex.StandIns;
using QuavaNor.DraroDex.Protocol.Messages;
using QuavaNor.DraroDex.Transport;
using static QuavaNor.DraroDex.Tests.TestSupport;

namespace QuavaNor.DraroDex.Tests.Transport;

public sealed class TcpDeviceSessionTests
{
    /// <summary>
    /// Upper bound on every awaited event, so a broken session fails the test instead of hanging
    /// it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The optional change edits the default options with a with-expression. Every session is given
    /// ReconnectPolicy(() =&gt; 0) and NoDelay.
    /// </summary>
    private static TcpDeviceSession Session(DeviceStandIn device, Func<TcpSessionOptions, TcpSessionOptions>? change = null) =>
        new(change?.Invoke(new TcpSessionOptions { Host = "127.0.0.1", Port = device.Port })
            ?? new TcpSessionOptions { Host = "127.0.0.1", Port = device.Port },
            reconnectPolicy: new ReconnectPolicy(() => 0), delay: new NoDelay());

    [Fact]
    public async Task Identifies_device_answers_requests_and_raises_pushed_messages()
    {
        await using var device = await StartDeviceAsync();
        await using var session = Session(device);
        var states = new List<SessionState>();
        // Continuations run asynchronously, so completing the source inside an event handler does
        // not run the test's code on the session's thread.
        var telemetry = new TaskCompletionSource<WireMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        var usbPresence = new TaskCompletionSource<WireMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        var established = 0;
        session.StateChanged += (_, e) => states.Add(e.State);
        session.SessionEstablished += (_, _) => established++;
        session.TelemetryReceived += (_, m) => telemetry.TrySetResult(m);
        // Only the USB_PRESENCE event completes this source; any other event is ignored.
        session.EventReceived += (_, m) => { if (m.Root.GetProperty("code").GetString() == "USB_PRESENCE") usbPresence.TrySetResult(m); };

        await session.StartAsync();

        Assert.Equal(SessionState.Active, session.State);
        // Starting passes through Connecting and Identifying before Active, and raises
        // SessionEstablished once.
        Assert.Equal([SessionState.Connecting, SessionState.Identifying, SessionState.Active], states);
        Assert.Equal(1, established);
        var config = await session.SendAsync("GET_CONFIG");
        Assert.Equal("OK", config.Result);
        Assert.Equal(device.State.ConfigurationRevision, config.Root.GetProperty("data").GetProperty("revision").GetUInt32());
        // The device answers the unknown command with an error, which surfaces as
        // DeviceRejectedException carrying the device's code.
        var rejected = await Assert.ThrowsAsync<DeviceRejectedException>(() => session.SendAsync("NO_SUCH_COMMAND"));
        Assert.Equal("UNKNOWN_COMMAND", rejected.Code);

        Assert.Equal(WireMessageKind.Telemetry, (await telemetry.Task.WaitAsync(Wait)).Kind);
        // Connecting a plain TCP client to the device's USB port makes the device push
        // USB_PRESENCE with present true over this session.
        using var usbLink = new TcpClient();
        await usbLink.ConnectAsync("127.0.0.1", device.UsbPort);
        Assert.True((await usbPresence.Task.WaitAsync(Wait)).Root.GetProperty("data").GetProperty("present").GetBoolean());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Lost_peer_reconnects_when_set_and_faults_when_not(bool reconnect)
    {
        await using var device = await StartDeviceAsync();
        await using var session = Session(device, o => o with { ReconnectAutomatically = reconnect });
        await session.StartAsync();
        var lost = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var established = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var faulted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        session.SessionLost += (_, _) => lost.TrySetResult();
        session.SessionEstablished += (_, _) => established.TrySetResult();
        session.StateChanged += (_, e) => { if (e.State == SessionState.Faulted) faulted.TrySetResult(); };

        // The device closes every connection; in both cases SessionLost is raised first.
        device.DropConnections();
        await lost.Task.WaitAsync(Wait);

        if (reconnect)
        {
            await established.Task.WaitAsync(Wait);
            Assert.Equal(SessionState.Active, session.State);
            Assert.Equal("OK", (await session.SendAsync("GET_NETWORK")).Result);
        }
        else
        {
            await faulted.Task.WaitAsync(Wait);
            // Without reconnection the session faults, and later sends throw SessionLostException.
            await Assert.ThrowsAsync<SessionLostException>(() => session.SendAsync("GET_NETWORK"));
        }
    }

    [Fact]
    public async Task Silent_device_fails_the_heartbeat_and_ends_the_session()
    {
        // The device never answers GET_CONFIG. With a 50 ms heartbeat and a 200 ms deadline, the
        // unanswered request faults the session and counts as one exceeded deadline.
        await using var device = await StartDeviceAsync(o => o with { IgnoredCommands = new HashSet<string> { "GET_CONFIG" } });
        await using var session = Session(device, o => o with
        {
            ReconnectAutomatically = false,
            HeartbeatInterval = TimeSpan.FromMilliseconds(50),
            HeartbeatDeadline = TimeSpan.FromMilliseconds(200),
        });
        var faulted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        session.StateChanged += (_, e) => { if (e.State == SessionState.Faulted) faulted.TrySetResult(); };

        await session.StartAsync();

        await faulted.Task.WaitAsync(Wait);
        Assert.Equal(1, session.Backpressure.RequestDeadlinesExceeded);
    }

    [Fact]
    public async Task Request_past_its_deadline_or_the_in_flight_limit_fails()
    {
        await using var device = await StartDeviceAsync(o => o with { IgnoredCommands = new HashSet<string> { "GET_WEATHER" } });
        await using var session = Session(device, o => o with { MaximumInFlightRequests = 1 });
        await session.StartAsync();

        await Assert.ThrowsAsync<RequestDeadlineExceededException>(
            () => session.SendAsync("GET_WEATHER", deadline: TimeSpan.FromMilliseconds(150)));

        // This second GET_WEATHER holds the only in-flight slot, so GET_NETWORK is rejected at
        // once with Limit 1.
        var waiting = session.SendAsync("GET_WEATHER", deadline: TimeSpan.FromMilliseconds(500));
        var capacity = await Assert.ThrowsAsync<RequestCapacityExceededException>(() => session.SendAsync("GET_NETWORK"));
        Assert.Equal(1, capacity.Limit);
        await Assert.ThrowsAsync<RequestDeadlineExceededException>(() => waiting);
        // Once the waiting request times out its slot is free, and a normal request succeeds.
        Assert.Equal("OK", (await session.SendAsync("GET_NETWORK")).Result);
        var counters = session.Backpressure;
        // Two deadlines were exceeded, one request was rejected at capacity, and nothing is still
        // in flight.
        Assert.Equal((2, 1, 0), (counters.RequestDeadlinesExceeded, counters.RequestsRejectedAtCapacity, counters.InFlight));
    }

    [Fact]
    public async Task Device_with_another_product_id_is_refused()
    {
        await using var device = await StartDeviceAsync(o => o with { ProductId = "OTHER_PRODUCT" });
        await using var session = Session(device);

        var refused = await Assert.ThrowsAsync<TransportException>(() => session.StartAsync());

        Assert.Contains("OTHER_PRODUCT", refused.Message);
        // A failed identification leaves the session Stopped, not Faulted, and later sends fail
        // with SessionLostException.
        Assert.Equal(SessionState.Stopped, session.State);
        await Assert.ThrowsAsync<SessionLostException>(() => session.SendAsync("GET_CONFIG"));
    }
}
