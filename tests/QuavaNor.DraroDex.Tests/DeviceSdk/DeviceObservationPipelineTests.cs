using System.Text;
using QuavaNor.DraroDex.DeviceSdk;
using QuavaNor.DraroDex.Domain;
using QuavaNor.DraroDex.Protocol.Messages;
using QuavaNor.DraroDex.Transport;

namespace QuavaNor.DraroDex.Tests.DeviceSdk;

/// <summary>Sequence rules of the observation pipeline, fed through DeviceClient's transport handlers.</summary>
public sealed class DeviceObservationPipelineTests
{
    /// <summary>A transport whose pushes the test raises itself; it is never asked to send.</summary>
    private sealed class PushedTransport : IDeviceTransport
    {
        public SessionState State { get; set; } = SessionState.Active;
        public event EventHandler<WireMessage>? TelemetryReceived;
        public event EventHandler<WireMessage>? EventReceived;
        public event EventHandler<SessionStateChangedEventArgs>? StateChanged { add { } remove { } }
        public event EventHandler? SessionEstablished;
        public event EventHandler? SessionLost;
        public Task StartAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task<WireMessage> SendAsync(string command, object? parameters = null, TimeSpan? deadline = null, CancellationToken cancellationToken = default) =>
            throw new SessionLostException("not connected");
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;

        public void Establish() => SessionEstablished?.Invoke(this, EventArgs.Empty);
        public void Lose() => SessionLost?.Invoke(this, EventArgs.Empty);
        public void Telemetry(uint seq) => TelemetryReceived?.Invoke(this, Parse(
            "{\"protocol\":\"2.0\",\"type\":\"telemetry\",\"seq\":" + seq +
            ",\"data\":{\"weather\":{\"state\":\"FRESH\",\"valid\":true,\"temperature_celsius\":" + seq + ".5}}}"));
        public void Event(uint seq) => EventReceived?.Invoke(this, Parse(
            "{\"protocol\":\"2.0\",\"type\":\"event\",\"seq\":" + seq + ",\"code\":\"USB_PRESENCE\",\"data\":{\"present\":true}}"));
        private static WireMessage Parse(string json) => WireMessageParser.Parse(Encoding.UTF8.GetBytes(json)).Message!;
    }

    [Fact]
    public async Task Telemetry_and_events_are_deduplicated_per_kind_and_a_new_session_restarts_the_sequences()
    {
        var transport = new PushedTransport();
        await using var client = new DeviceClient(transport, refreshAllOnSessionEstablished: false);
        await using var subscription = client.Observations.Subscribe();
        transport.Establish();

        transport.Telemetry(5);
        transport.Telemetry(5);
        transport.Telemetry(4);
        transport.Event(5);
        transport.Event(5);
        transport.Telemetry(8);
        transport.Lose();
        transport.Establish();
        transport.Telemetry(1);

        var published = new List<DeviceObservation>();
        while (subscription.TryRead(out var observation)) published.Add(observation);
        Assert.Equal(
            [ObservationSource.SessionEstablished, ObservationSource.Telemetry, ObservationSource.Event, ObservationSource.Telemetry,
             ObservationSource.SessionLost, ObservationSource.SessionEstablished, ObservationSource.Telemetry],
            published.Select(o => o.Source));
        Assert.Equal([5u, 5u, 8u, 1u], published.Where(o => o.SourceSequence is not null).Select(o => o.SourceSequence!.Value));
        Assert.Equal(8.5, published[3].Snapshot.Weather!.Value.TemperatureCelsius);
        Assert.Equal(DataQuality.Stale, published[4].Snapshot.Weather!.Quality);
        Assert.True(published[5].SessionId > published[0].SessionId);
        var counters = client.Observations.GetSnapshot();
        Assert.Equal((3, 1), (counters.DuplicateOrOutOfOrderCount, counters.SourceSequenceGapCount));
    }
}
