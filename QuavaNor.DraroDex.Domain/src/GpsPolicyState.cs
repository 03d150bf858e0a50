namespace QuavaNor.DraroDex.Domain;

public sealed partial record GpsPolicyState
{
    /// <summary>True when every policy field has been read back from the device.</summary>
    public bool IsComplete =>
        MinimumSatellites.HasValue &&
        MaximumHdop.HasValue &&
        MaximumPositionAgeSeconds.HasValue &&
        MaximumUtcAgeSeconds.HasValue &&
        RequiredStableFixSeconds.HasValue &&
        RequireValidElevation.HasValue;
}
