/*
 * Exercises the ASCOM weather integration from three sides. AscomWeatherSetup and
 * WindowsAscomPlatformGateway create, update and list ObservingConditions registrations for an
 * Alpaca device. AscomComRegistrationInspector gets its COM metadata and its file-existence check
 * from delegates, and decides from them whether a registration is usable by 64-bit clients.
 * AlpacaWeatherProbe is pointed at a one-shot loopback HTTP server. The registration tests share a
 * process-wide profile, so each makes a fresh GUID unique ID and finds its own entry by that ID
 * rather than assuming an empty list.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using QuavaNor.DraroDex.Application;
using QuavaNor.DraroDex.Desktop.Infrastructure;

namespace QuavaNor.DraroDex.Tests.Desktop;

public sealed class AscomWeatherTests
{
    /// <summary>
    /// Three PrepareAsync calls trace the change states. The first has nothing to match, so it
    /// creates. The second carries port 11112 and device number 1, so it updates the same
    /// registration. The third repeats those values, so it finds nothing to change.
    /// </summary>
    [Fact]
    public async Task Setup_creates_then_updates_then_finds_the_registration_configured()
    {
        // The ASCOM stand-in's Profile lives for the process, so this test's device is unique.
        var uniqueId = Guid.NewGuid().ToString();
        var device = new AlpacaWeatherDevice("127.0.0.1", 11111, 0, uniqueId, "Weather " + uniqueId);
        var setup = new AscomWeatherSetup(new WindowsAscomPlatformGateway(NullLogger<WindowsAscomPlatformGateway>.Instance));
        Assert.True(setup.GetPlatformStatus().Supported);

        var created = await setup.PrepareAsync(device, CancellationToken.None);
        // The with-copy keeps UniqueId and the name, so the second call targets the registration
        // the first call made.
        var moved = device with { Port = 11112, DeviceNumber = 1 };
        var updated = await setup.PrepareAsync(moved, CancellationToken.None);
        var again = await setup.PrepareAsync(moved, CancellationToken.None);

        Assert.Equal(AscomSetupChange.Created, created.Change);
        // The ProgId is checked against a pattern because the number inside it is chosen during
        // creation and is not fixed by the test.
        Assert.Matches(@"^ASCOM\.AlpacaDynamic[0-9]+\.ObservingConditions$", created.Registration.ProgId);
        Assert.Equal(AscomSetupChange.Updated, updated.Change);
        Assert.Equal(AscomSetupChange.AlreadyConfigured, again.Change);
        // Assert.Single also proves that the update did not add a second registration for the same
        // device.
        var entry = Assert.Single((await setup.InspectAsync(moved, CancellationToken.None)).Registrations);
        // The tuple compares all five fields at once. The ProgId must still be the one created
        // first, which shows the update moved the endpoint of the existing registration.
        Assert.Equal((created.Registration.ProgId, "127.0.0.1", 11112, 1, true), (entry.ProgId, entry.Host, entry.Port, entry.DeviceNumber, entry.ComRegistered));
    }

    [Fact]
    public void Endpoint_update_refuses_a_profile_that_changed_since_it_was_listed()
    {
        var uniqueId = Guid.NewGuid().ToString();
        var device = new AlpacaWeatherDevice("127.0.0.1", 11111, 0, uniqueId, "Weather " + uniqueId);
        var gateway = new WindowsAscomPlatformGateway(NullLogger<WindowsAscomPlatformGateway>.Instance);
        gateway.CreateWeatherRegistration(device);
        var listed = gateway.GetWeatherRegistrations().Single(r => r.UniqueId == uniqueId);

        // The expected state passed in has port 1, while the stored port is 11111, so the gateway
        // must throw. The re-read on the next line proves nothing was written.
        Assert.Throws<InvalidOperationException>(() => gateway.UpdateWeatherEndpoint(listed with { Port = 1 }, device with { Port = 2 }));
        Assert.Equal(11111, gateway.GetWeatherRegistrations().Single(r => r.UniqueId == uniqueId).Port);
    }

    /// <summary>
    /// Each row changes one input from the passing baseline of P.X, registered and served for x64.
    /// "p.x" still passes, so the ProgId comparison ignores case. An in-process server passes only
    /// when its DLL exists. The Unknown kind fails, a different returned ProgId fails, and an
    /// unregistered or non-x64 server fails.
    /// </summary>
    [Theory]
    [InlineData("P.X", AscomComServerKind.InProcess, "present.dll", true, true, true)]
    [InlineData("p.x", AscomComServerKind.OutOfProcess, null, true, true, true)]
    [InlineData("P.X", AscomComServerKind.InProcess, "missing.dll", true, true, false)]
    [InlineData("P.X", AscomComServerKind.Unknown, "present.dll", true, true, false)]
    [InlineData("P.Y", AscomComServerKind.OutOfProcess, null, true, true, false)]
    [InlineData("P.X", AscomComServerKind.OutOfProcess, null, false, true, false)]
    [InlineData("P.X", AscomComServerKind.OutOfProcess, null, true, false, false)]
    public void Com_registration_is_usable_for_64_bit_clients_only_when_registered_and_served(
        string returnedProgId, AscomComServerKind kind, string? dll, bool registered, bool x64, bool usable)
    {
        // The first delegate ignores the ProgId it is asked about and returns the row's metadata.
        // The second delegate treats only "present.dll" as an existing file.
        var inspector = new AscomComRegistrationInspector(
            _ => new AscomComMetadata(returnedProgId, registered, kind, dll, "X64", true, x64),
            path => path == "present.dll");

        Assert.Equal(usable, inspector.Inspect("P.X").UsableFor64BitClients);
    }

    /// <summary>
    /// The first row has exactly one ObservingConditions device, so it is found. The second has
    /// none, so the probe throws. The third has two devices whose types differ only in case, and it
    /// also throws, so the type match ignores case.
    /// </summary>
    [Theory]
    [InlineData("""[{"DeviceName":"Mount","DeviceType":"Telescope","DeviceNumber":0,"UniqueID":"t-1"},{"DeviceName":"QuavaNor Weather","DeviceType":"ObservingConditions","DeviceNumber":2,"UniqueID":"w-1"}]""", true)]
    [InlineData("""[{"DeviceName":"Mount","DeviceType":"Telescope","DeviceNumber":0,"UniqueID":"t-1"}]""", false)]
    [InlineData("""[{"DeviceName":"A","DeviceType":"ObservingConditions","DeviceNumber":0,"UniqueID":"a"},{"DeviceName":"B","DeviceType":"observingconditions","DeviceNumber":1,"UniqueID":"b"}]""", false)]
    public async Task Alpaca_probe_reads_the_single_weather_device_from_the_management_api(string devices, bool found)
    {
        // Port 0 lets the operating system pick a free port, which is read back from LocalEndpoint
        // after Start.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The server is started before the probe so an accept is already pending. The devices are
        // wrapped as the Value of an envelope with ErrorNumber 0. With $$, only doubled braces
        // interpolate, so the JSON's single braces stay literal.
        var served = ServeOnceAsync(listener, $$"""{"Value":{{devices}},"ClientTransactionID":0,"ServerTransactionID":1,"ErrorNumber":0,"ErrorMessage":""}""");
        // The 5-second timeout bounds the test if the probe or the server stalls.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        var probe = new AlpacaWeatherProbe(http, port);

        if (found)
        {
            var device = await probe.DiscoverAsync("127.0.0.1");
            Assert.Equal(new AlpacaWeatherDevice("127.0.0.1", port, 2, "w-1", "QuavaNor Weather"), device);
        }
        else
        {
            await Assert.ThrowsAsync<InvalidOperationException>(() => probe.DiscoverAsync("127.0.0.1"));
        }

        // This is awaited after both branches, so even the throwing rows prove that the request
        // went to the configured-devices management path.
        Assert.StartsWith("GET /management/v1/configureddevices ", await served);
    }

    /// <summary>Answers one HTTP request with the JSON body and returns the request line.</summary>
    private static async Task<string> ServeOnceAsync(TcpListener listener, string json)
    {
        using var client = await listener.AcceptTcpClientAsync();
        using var stream = client.GetStream();
        var request = new StringBuilder();
        var buffer = new byte[1024];
        // Reads until the blank line that ends the headers, which is the whole of a GET request. A
        // read of 0 means the client closed early.
        while (!request.ToString().Contains("\r\n\r\n", StringComparison.Ordinal))
        {
            var read = await stream.ReadAsync(buffer);
            if (read == 0) break;
            request.Append(Encoding.ASCII.GetString(buffer, 0, read));
        }

        var body = Encoding.UTF8.GetBytes(json);
        // Connection: close together with an exact Content-Length lets the client finish reading
        // without waiting for more bytes.
        var head = $"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
        await stream.WriteAsync(body);
        // Returns only the first line, for example "GET /management/v1/configureddevices
        // HTTP/1.1".
        return request.ToString().Split("\r\n")[0];
    }
}
