/*
 * Runs UsbDeviceSession through LoopbackSerialPorts to a DeviceStandIn's USB port. It checks which
 * commands the service session allows, that it stops when the stream ends and can be started
 * again, and that a port that cannot be opened fails start with its name.
 */
using QuavaNor.DraroDex.Transport;

namespace QuavaNor.DraroDex.Tests.Transport;

public sealed class UsbDeviceSessionTests
{
    [Fact]
    public async Task Service_session_answers_whitelisted_commands_refuses_others_ends_on_eof_and_starts_again()
    {
        await using var device = await TestSupport.StartDeviceAsync();
        await using var session = new UsbDeviceSession(new UsbSessionOptions { PortName = "COM7" }, new LoopbackSerialPorts(device.UsbPort));
        var lost = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        session.SessionLost += (_, _) => lost.TrySetResult();

        await session.StartAsync();

        Assert.Equal(SessionState.Active, session.State);
        var info = await session.SendAsync("GET_DEVICE_INFO");
        Assert.Equal("QUAVANOR_DRARODEX", info.Root.GetProperty("data").GetProperty("product_id").GetString());
        var network = await session.SendAsync("GET_NETWORK");
        Assert.Equal("OK", network.Result);
        Assert.True(network.Root.GetProperty("data").TryGetProperty("mac", out _));
        // GET_MOUNT is not among the commands this session allows, so it throws
        // NotSupportedException.
        await Assert.ThrowsAsync<NotSupportedException>(() => session.SendAsync("GET_MOUNT"));

        // Ending the stream stops the session rather than faulting it, and StartAsync later brings
        // it back.
        device.DropConnections();

        await lost.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(SessionState.Stopped, session.State);
        await Assert.ThrowsAsync<SessionLostException>(() => session.SendAsync("GET_CONFIG"));

        await session.StartAsync();
        Assert.Equal("OK", (await session.SendAsync("GET_CONFIG")).Result);
    }

    [Fact]
    public async Task Port_that_cannot_be_opened_fails_start_with_the_port_name()
    {
        // FreeLoopbackPort supplies a port with nothing listening, so opening COM9 fails and the
        // session stays Stopped.
        await using var session = new UsbDeviceSession(new UsbSessionOptions { PortName = "COM9" }, new LoopbackSerialPorts(TestSupport.FreeLoopbackPort()));

        var failure = await Assert.ThrowsAsync<UsbPortOpenException>(() => session.StartAsync());

        Assert.Contains("COM9", failure.Message);
        Assert.Equal(SessionState.Stopped, session.State);
    }
}
