using System.Text.Json;
using QuavaNor.DraroDex.Application;
using QuavaNor.DraroDex.Domain;

namespace QuavaNor.DraroDex.Tests.Application;

public sealed class ConnectionPresentationRuleTests
{
    private static readonly string[] WorkflowStates = ["INITIALIZING", "IDLE", "ACTIVE", "SAVING", "SUCCEEDED", "FAILED", "RESULT_UNKNOWN"];

    [Theory]
    [InlineData("IDLE", true, DataQuality.Fresh, WeatherDeliveryStatus.Ready)]
    [InlineData("SUCCEEDED", true, DataQuality.Fresh, WeatherDeliveryStatus.Ready)]
    [InlineData("INITIALIZING", true, DataQuality.Fresh, WeatherDeliveryStatus.Updating)]
    [InlineData("ACTIVE", true, DataQuality.Fresh, WeatherDeliveryStatus.Active)]
    [InlineData("SAVING", true, DataQuality.Fresh, WeatherDeliveryStatus.Active)]
    [InlineData("FAILED", true, DataQuality.Fresh, WeatherDeliveryStatus.Failed)]
    [InlineData("RESULT_UNKNOWN", true, DataQuality.Fresh, WeatherDeliveryStatus.ResultUnknown)]
    [InlineData("DELIVERING", true, DataQuality.Fresh, WeatherDeliveryStatus.Unknown)]
    [InlineData("ACTIVE", false, DataQuality.Fresh, WeatherDeliveryStatus.Unavailable)]
    [InlineData("ACTIVE", true, DataQuality.Stale, WeatherDeliveryStatus.Unavailable)]
    public void WeatherDeliveryStatusFollowsThePushWorkflowOfFreshConnectedMountData(
        string pushState, bool connected, DataQuality quality, WeatherDeliveryStatus expected)
    {
        var mount = new MountState(true, Unknown(), Unknown(), Unknown(), Unknown(), null, Unknown(), default)
        {
            WeatherDelivery = WeatherDeliveryState.Idle with { State = DomainEnum.Parse(pushState, WorkflowStates) }
        };
        var snapshot = new DeviceSnapshot(Mount: new SnapshotValue<MountState>(mount, quality, DateTimeOffset.UnixEpoch));

        Assert.Equal(expected, WeatherDeliveryStatusCalculator.FromSnapshot(snapshot, connected));
        Assert.Equal(WeatherDeliveryStatus.Unavailable, WeatherDeliveryStatusCalculator.FromSnapshot(DeviceSnapshot.Empty, true));
    }

    [Theory]
    [InlineData("ACTIVE", null, 0UL, "Synchronizing…", "Sending location to mount", false, true)]
    [InlineData("SUCCEEDED", true, 3600UL, "Synchronized", "01:00:00 UTC", true, false)]
    [InlineData("IDLE", true, 0UL, "Synchronized", "Location sent to mount", true, false)]
    [InlineData("FAILED", false, 3600UL, "Failed", "Last synchronized 01:00:00 UTC", false, false)]
    [InlineData("RESULT_UNKNOWN", null, 0UL, "Result unknown", "", false, false)]
    [InlineData("IDLE", false, 60UL, "Not synchronized", "Last synchronized 00:01:00 UTC", false, false)]
    [InlineData("INITIALIZING", null, 0UL, "Not synchronized", "", false, false)]
    public void LocationSynchronizationPresentationRanksPendingConfirmedFailedAndIdle(
        string state, bool? completed, ulong lastSynchronized, string text, string detail, bool synchronized, bool pending)
    {
        var location = new LocationSynchronizationState(DomainEnum.Parse(state, WorkflowStates), 7, null, null, completed)
        {
            LastSynchronizedAtUnixSeconds = lastSynchronized
        };

        Assert.Equal(
            new LocationSynchronizationPresentation(text, detail, synchronized, pending),
            LocationSynchronizationPresentation.FromState(location));
        Assert.Equal("Unknown", LocationSynchronizationPresentation.FromState(null).Text);
    }

    private static DomainEnum Unknown() => DomainEnum.Parse(null);
}
