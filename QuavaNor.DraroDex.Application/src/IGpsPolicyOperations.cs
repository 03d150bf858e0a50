/*
 * Sets a GPS acceptance policy in one asynchronous call that returns a GpsPolicyResult.
 */
using QuavaNor.DraroDex.Domain;

namespace QuavaNor.DraroDex.Application;

public interface IGpsPolicyOperations
{
    /// <summary>
    /// Position age is in whole seconds, while UTC age allows fractional seconds.
    /// </summary>
    Task<GpsPolicyResult> SetGpsPolicyAsync(
        int minimumSatellites,
        double maximumHdop,
        int maximumPositionAgeSeconds,
        double maximumUtcAgeSeconds,
        int requiredStableFixSeconds,
        bool requireValidElevation,
        CancellationToken cancellationToken = default);
}
