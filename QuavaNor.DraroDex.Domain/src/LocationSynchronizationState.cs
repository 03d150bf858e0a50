/*
 * Immutable snapshot of a location synchronization: a state enum, optional operation and age
 * numbers, and flags derived only from State and the nullable fields.
 */
namespace QuavaNor.DraroDex.Domain;

public sealed record LocationSynchronizationState(
    DomainEnum State,
    uint? OperationId,
    ulong? CompletedAgeMs,
    uint? HistoryGeneration,
    bool? SynchronizationCompleted)
{
    public ulong? LastSynchronizedAtUnixSeconds { get; init; }

    public bool IsAttemptPending
    {
        get
        {
            return State.KnownValue is "ACTIVE" or "SAVING";
        }
    }

    public bool HasUnsuccessfulAttempt
    {
        get
        {
            return State.KnownValue is "FAILED" or "RESULT_UNKNOWN";
        }
    }

    /// <summary>
    /// Needs SynchronizationCompleted to be exactly true, so null and false both give false; SAVING
    /// with completion true still gives false.
    /// </summary>
    public bool IsCurrentSynchronizationConfirmed
    {
        get
        {
            if (SynchronizationCompleted != true)
                return false;

            return State.KnownValue is "IDLE" or "SUCCEEDED";
        }
    }

    /// <summary>
    /// Any one signal is enough: HistoryGeneration 3 with the rest null gives true, while zeros and
    /// nulls everywhere give false.
    /// </summary>
    public bool HasSuccessfulHistory =>
        (LastSynchronizedAtUnixSeconds is > 0UL) ||
        (SynchronizationCompleted == true) ||
        (HistoryGeneration is > 0U);

    public static LocationSynchronizationState Unknown { get; } = new(
        DomainEnum.Parse(null, "INITIALIZING", "IDLE", "ACTIVE", "SAVING", "SUCCEEDED", "FAILED", "RESULT_UNKNOWN"),
        null,
        null,
        null,
        null);
}
