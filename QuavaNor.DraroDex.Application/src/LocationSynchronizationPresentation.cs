using System.Globalization;
using QuavaNor.DraroDex.Domain;

namespace QuavaNor.DraroDex.Application;

/// <summary>
/// Presentation-neutral text and flags for the mount's location synchronization state.
/// </summary>
public readonly record struct LocationSynchronizationPresentation(
    string Text,
    string Detail,
    bool IsSynchronized,
    bool IsPending)
{
    /// <summary>
    /// A pending attempt wins over a confirmed one, and a confirmed one over a failed one. The
    /// detail names the last recorded synchronization time when there is one.
    /// </summary>
    public static LocationSynchronizationPresentation FromState(LocationSynchronizationState? state)
    {
        if (state is null)
        {
            return new("Unknown", string.Empty, false, false);
        }

        var last = FormatLastSynchronized(state.LastSynchronizedAtUnixSeconds);
        if (state.IsAttemptPending)
        {
            return new("Synchronizing…", "Sending location to mount", false, true);
        }

        if (state.IsCurrentSynchronizationConfirmed)
        {
            return new("Synchronized", last ?? "Location sent to mount", true, false);
        }

        if (state.HasUnsuccessfulAttempt)
        {
            return new(
                state.State.KnownValue == "FAILED" ? "Failed" : "Result unknown",
                last is null ? string.Empty : "Last synchronized " + last,
                false,
                false);
        }

        return new(
            "Not synchronized",
            state.HasSuccessfulHistory && last is not null ? "Last synchronized " + last : string.Empty,
            false,
            false);
    }

    /// <summary>
    /// Zero gives null.
    /// </summary>
    private static string? FormatLastSynchronized(ulong? unixSeconds)
    {
        if (unixSeconds is not { } seconds || seconds == 0)
        {
            return null;
        }

        return DateTimeOffset.FromUnixTimeSeconds((long)seconds)
            .ToString("HH:mm:ss 'UTC'", CultureInfo.InvariantCulture);
    }
}
