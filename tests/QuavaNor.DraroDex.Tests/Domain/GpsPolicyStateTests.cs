/*
 * Checks that a GPS policy counts as complete only when every limit is set, and as less
 * restrictive than another only when it is complete and weaker on at least one setting.
 */
using QuavaNor.DraroDex.Domain;

namespace QuavaNor.DraroDex.Tests.Domain;

public sealed class GpsPolicyStateTests
{
    [Fact]
    public void Policy_is_less_restrictive_only_when_complete_and_weaker_on_one_dimension()
    {
        var baseline = GpsPolicyState.FactoryDefault;
        Assert.True(baseline.IsComplete);
        Assert.False(GpsPolicyState.Unknown.IsComplete);
        Assert.False((baseline with { MaximumHdop = null }).IsComplete);

        Assert.False(baseline.IsLessRestrictiveThan(baseline));
        Assert.False((baseline with { MinimumSatellites = 6 }).IsLessRestrictiveThan(baseline));
        Assert.True((baseline with { MinimumSatellites = 3 }).IsLessRestrictiveThan(baseline));
        Assert.True((baseline with { RequireValidElevation = false }).IsLessRestrictiveThan(baseline));
        // The lower satellite count does not count here, because a null MaximumHdop makes the
        // policy incomplete.
        Assert.False((baseline with { MinimumSatellites = 3, MaximumHdop = null }).IsLessRestrictiveThan(baseline));
    }
}
