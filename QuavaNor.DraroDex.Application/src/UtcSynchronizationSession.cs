/*
 * Maps the device's enable flags, runtime state text, last verification time and GPS readiness to
 * one UI status. The checks run in a fixed order: in-progress first, then failure, then deferred
 * or disarmed states, and last whether a verification time exists.
 */
using QuavaNor.DraroDex.Domain;

namespace QuavaNor.DraroDex.Application;

/// <summary>
/// UI-facing summary of the device's reported UTC synchronization session.
/// </summary>
public sealed record UtcSynchronizationSessionState(
    UtcSynchronizationSessionStatus Status,
    ulong? SynchronizedAtUnixSeconds = null,
    string? FailureReason = null);

public sealed class UtcSynchronizationSession
{
    public UtcSynchronizationSessionState Observe(
        bool enabled,
        bool utcEnabled,
        string? runtimeState,
        string? runtimeReason,
        ulong? sessionVerifiedAtUnixSeconds,
        bool gpsReady,
        bool isDeferredByTrackingPolicy = false)
    {
        // A missing or zero verification time counts as never verified, so 0 becomes null.
        var verifiedAt = sessionVerifiedAtUnixSeconds is > 0
            ? sessionVerifiedAtUnixSeconds
            : null;
        if (UtcSynchronizationStates.IsInProgress(runtimeState))
        {
            return new(UtcSynchronizationSessionStatus.Synchronizing, verifiedAt);
        }
        // Both failure states report Failed. They carry the runtime reason and keep any earlier
        // verification time.
        if (runtimeState == "FAILED" || runtimeState == "RESULT_UNKNOWN")
        {
            return new(UtcSynchronizationSessionStatus.Failed, verifiedAt, runtimeReason);
        }
        var active = enabled && utcEnabled;
        if (runtimeState == "DEFERRED" || runtimeState == "EFFECTS_DISARMED")
        {
            // A deferred session still counts as Synchronized when sync is active, a verification
            // exists and the tracking policy caused the deferral. Otherwise an active session
            // waits, and gpsReady chooses Waiting over WaitingForGps.
            if (active && verifiedAt.HasValue && isDeferredByTrackingPolicy)
            {
                return new(UtcSynchronizationSessionStatus.Synchronized, verifiedAt);
            }
            if (!active) return new(UtcSynchronizationSessionStatus.NotSynchronized, verifiedAt, runtimeReason);
            return new(gpsReady
                ? UtcSynchronizationSessionStatus.Waiting
                : UtcSynchronizationSessionStatus.WaitingForGps, verifiedAt);
        }

        // For any other state, a positive verification time means Synchronized, even when sync is
        // now disabled.
        if (verifiedAt.HasValue)
        {
            return new(UtcSynchronizationSessionStatus.Synchronized, verifiedAt);
        }
        if (!active) return new(UtcSynchronizationSessionStatus.NotSynchronized, null);
        return new(gpsReady
            ? UtcSynchronizationSessionStatus.Waiting
            : UtcSynchronizationSessionStatus.WaitingForGps, null);
    }
}
