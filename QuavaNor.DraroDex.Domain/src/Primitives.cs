namespace QuavaNor.DraroDex.Domain;

/// <summary>State-box values in the firmware <c>SyncResult</c> vocabulary.</summary>
public static class UtcSynchronizationStates
{
    /// <summary>Device-authored initial state.</summary>
    public const string Initializing = "INITIALIZING";
    /// <summary>No attempt in progress.</summary>
    public const string Idle = "IDLE";
    /// <summary>Measurement attempt in progress.</summary>
    public const string Measuring = "MEASURING";
    /// <summary>Controller is rechecking Mount ownership before local clock or Mount time changes.</summary>
    public const string RecheckingMount = "RECHECKING_MOUNT";
    /// <summary>Controller is waiting for authenticated LX200 Auto-Slew and a fresh on-second PPS edge.</summary>
    public const string WaitingPpsPhase = "WAITING_PPS_PHASE";
    /// <summary>Controller is setting <c>:SwSetCoarseUtc#</c> from the bounded UTC prefix without issuing Mount writes.</summary>
    public const string SettingCoarseUtc = "SETTING_COARSE_UTC";
    /// <summary>Device-authored applying state.</summary>
    public const string AdjustingTime = "ADJUSTING_TIME";
    /// <summary>Verification attempt in progress.</summary>
    public const string Verifying = "VERIFYING";
    /// <summary>Device-authored history save state.</summary>
    public const string SavingHistory = "SAVING_HISTORY";
    /// <summary>Final accepted or verified state.</summary>
    public const string Succeeded = "SUCCEEDED";
    /// <summary>Final state.</summary>
    public const string Deferred = "DEFERRED";
    /// <summary>Final state.</summary>
    public const string Failed = "FAILED";
    /// <summary>Typed definitive result is unavailable after a bounded recovery cycle.</summary>
    public const string ResultUnknown = "RESULT_UNKNOWN";
    /// <summary>Controller automation is disarmed.</summary>
    public const string EffectsDisarmed = "EFFECTS_DISARMED";

    /// <summary>Returns whether the value belongs to the state-box vocabulary.</summary>
    public static bool IsKnown(string value) => value is Initializing or Idle or Measuring or
        Verifying or Succeeded or RecheckingMount or EffectsDisarmed or WaitingPpsPhase or
        SettingCoarseUtc or AdjustingTime or SavingHistory or ResultUnknown or Deferred or Failed;

    /// <summary>Returns whether a value is device-authored in-progress state.</summary>
    public static bool IsInProgress(string value) => value is Measuring or Verifying or
        RecheckingMount or WaitingPpsPhase or SettingCoarseUtc or AdjustingTime or SavingHistory;
}

/// <summary>Latest-value snapshot with receive-time and optional device-uptime provenance.</summary>
/// <typeparam name="T">Value type.</typeparam>
public sealed record SnapshotValue<T>(
    T Value,
    DataQuality Quality,
    DateTimeOffset ReceivedAt,
    ulong? DeviceUptimeMs = null)
{
    /// <summary>Returns age using an injected time provider.</summary>
    public TimeSpan Age(TimeProvider timeProvider) => timeProvider.GetUtcNow() - ReceivedAt;

    /// <summary>Returns a copy with a different quality value.</summary>
    public SnapshotValue<T> WithQuality(DataQuality quality) => this with { Quality = quality };
}
