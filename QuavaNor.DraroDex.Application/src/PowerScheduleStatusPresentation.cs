/*
 * Maps a device snapshot to the indicator state and texts shown for the power schedule.
 * FromSnapshot runs checks in a fixed order: fresh identity, capability, fresh schedule read-back,
 * storage, policy, runtime storage, enablement, clock and runtime state. The first check that
 * fails decides the result. The private factories fix the indicator and quick-settings text for
 * Unavailable, Waiting and Fault. A schedule passing every check is On, with a tooltip built by
 * FormatNextAction and TryFormatUtcDay from the runtime's next minute and day.
 */
using System.Globalization;
using QuavaNor.DraroDex.Domain;

namespace QuavaNor.DraroDex.Application;

public sealed record PowerScheduleStatusPresentation(
    PowerScheduleIndicatorState State,
    string IndicatorText,
    string QuickSettingsText,
    string ToolTipText)
{
    private const string Capability = "POWER_SCHEDULE_V1";
    private const string ParkedOnly = "PARKED_ONLY";
    /// <summary>
    /// Day zero for NextUtcDay, so day 1 formats as 2000-01-02.
    /// </summary>
    private static readonly DateTimeOffset UtcEpoch = new(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);

    public static PowerScheduleStatusPresentation FromSnapshot(DeviceSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        var deviceInfo = snapshot.DeviceInfo;
        // A missing DeviceInfo yields a null quality, which is not Fresh, so Value is read only on
        // a non-null deviceInfo.
        if (deviceInfo?.Quality != DataQuality.Fresh || deviceInfo.Value is null)
        {
            return Unavailable(
                "Schedule: Unavailable",
                "Power schedule status requires a fresh device identity.");
        }

        // Exact, case-sensitive match against the capability list.
        if (!deviceInfo.Value.Capabilities.Contains(Capability, StringComparer.Ordinal))
        {
            return Unavailable(
                "Schedule: Not supported",
                "The connected firmware does not support autonomous power scheduling.");
        }

        var scheduleSnapshot = snapshot.PowerSchedule;
        if (scheduleSnapshot?.Quality != DataQuality.Fresh || scheduleSnapshot.Value is null)
        {
            return Unavailable(
                "Schedule: Unavailable",
                "Power schedule status has not been confirmed by a fresh device read-back.");
        }

        var schedule = scheduleSnapshot.Value;
        // Any storage value not listed below, including null, falls through to the unknown-state
        // fault.
        var storage = schedule.State.KnownValue;
        if (storage is "LOADING" or "SAVING")
        {
            return Waiting("The device is loading or saving the power schedule.");
        }

        if (storage == "FAULT")
        {
            return Fault("The device reported a power schedule storage fault.");
        }

        if (storage == "INCOMPATIBLE")
        {
            return Fault("The stored power schedule is incompatible with this application.");
        }

        if (storage != "READY")
        {
            return Fault("The device reported an unknown power schedule storage state.");
        }

        // Checked before Enabled, so even a disabled schedule with another policy shows Fault
        // rather than Off.
        if (schedule.Configuration.Policy.KnownValue != ParkedOnly)
        {
            return Fault("The device reported an unsupported power schedule safety policy.");
        }

        var runtimeState = schedule.Runtime.State.KnownValue;
        if (runtimeState == "STORAGE_UNAVAILABLE")
        {
            return Fault("Power schedule storage is unavailable.");
        }

        // Off is reported only after the storage, policy and runtime-storage checks have passed.
        if (!schedule.Configuration.Enabled)
        {
            return new PowerScheduleStatusPresentation(
                PowerScheduleIndicatorState.Off,
                "OFF",
                "Schedule: Off",
                "Power schedule is off in QuavaNor.");
        }

        // Uses is false, so a null ExecutionEnabled does not fault here.
        if (schedule.Runtime.ExecutionEnabled is false)
        {
            return Fault("Power schedule execution is disabled by this firmware build.");
        }

        // Faults only when both are null; one configured action is enough to continue.
        if (schedule.Configuration.OnUtcMinute is null && schedule.Configuration.OffUtcMinute is null)
        {
            return Fault("Power schedule is enabled, but no automatic action is configured.");
        }

        var clockState = schedule.Clock.State.KnownValue;
        // Clock problems show Waiting and take precedence over the runtime failure states checked
        // later.
        if (clockState is "INVALID" or "TIME_UNAVAILABLE" || runtimeState == "WAITING_TIME")
        {
            return Waiting("Power schedule is enabled but waiting for trustworthy UTC.");
        }

        // Only these three clock states count as trustworthy; any other value shows Waiting.
        if (clockState is not ("LOCKED" or "GPS_LOCKED" or "HOLDOVER"))
        {
            return Waiting("Power schedule is enabled, but the device clock state is unavailable.");
        }

        if (runtimeState == "FAILED")
        {
            return Fault("The last automatic power action failed. Open Schedule for details.");
        }

        if (runtimeState == "RESULT_UNKNOWN")
        {
            return Fault(
                "The last automatic power action has an unknown result. Verify the physical mount state.");
        }

        if (runtimeState == "DISABLED")
        {
            return Fault("Power schedule is enabled in configuration but disabled at runtime.");
        }

        // Only these runtime states produce On; for example, SKIPPED is shown as active.
        if (runtimeState is not ("ARMED" or "CLAIMING" or "VALIDATING_POWER" or "VALIDATING_PARKED" or
            "ALREADY_SATISFIED" or "PULSE_REQUESTED" or "SUCCEEDED" or "SKIPPED"))
        {
            return Fault("The device reported an unknown power schedule runtime state.");
        }

        // LOCKED and GPS_LOCKED share the "GPS locked" wording; only HOLDOVER is named separately.
        var clockText = clockState == "HOLDOVER" ? "holdover" : "GPS locked";
        var nextAction = FormatNextAction(schedule.Runtime);
        var tooltip = nextAction.Length == 0
            ? $"Power schedule is active ({clockText}). The next occurrence was not reported."
            : $"Power schedule is active ({clockText}). Next: {nextAction}.";

        return new PowerScheduleStatusPresentation(
            PowerScheduleIndicatorState.On,
            "ON",
            "Schedule: Active",
            tooltip);
    }

    private static PowerScheduleStatusPresentation Unavailable(string quickSettingsText, string tooltip)
    {
        return new PowerScheduleStatusPresentation(
            PowerScheduleIndicatorState.Unavailable,
            "—",
            quickSettingsText,
            tooltip);
    }

    private static PowerScheduleStatusPresentation Waiting(string tooltip)
    {
        return new PowerScheduleStatusPresentation(
            PowerScheduleIndicatorState.Waiting,
            "WAITING",
            "Schedule: Waiting",
            tooltip);
    }

    private static PowerScheduleStatusPresentation Fault(string tooltip)
    {
        return new PowerScheduleStatusPresentation(
            PowerScheduleIndicatorState.Fault,
            "FAULT",
            "Schedule: Fault",
            tooltip);
    }

    private static string FormatNextAction(PowerScheduleRuntimeState runtime)
    {
        // Short and long action names map to the same label. Any other value yields no next-action
        // text, even when a time is known.
        var actionName = runtime.NextAction.KnownValue switch
        {
            "ON" or "TURN_ON" => "Turn ON",
            "OFF" or "TURN_OFF" => "Turn OFF",
            _ => null
        };
        if (actionName is null)
        {
            return string.Empty;
        }

        // Minutes must lie in 0–1439. For example, 615 gives "10:15"; 1440 or null gives no time.
        var time = runtime.NextUtcMinute is >= 0 and < 1_440
            ? $"{runtime.NextUtcMinute.Value / 60:00}:{runtime.NextUtcMinute.Value % 60:00}"
            : null;
        var date = TryFormatUtcDay(runtime.NextUtcDay);
        // With both parts the result is "Turn ON 2000-01-02 10:15 UTC" and with time only "Turn ON
        // at 10:15 UTC". A date without a time is dropped, leaving just the action name.
        return date is not null && time is not null
            ? $"{actionName} {date} {time} UTC"
            : time is not null
                ? $"{actionName} at {time} UTC"
                : actionName;
    }

    private static string? TryFormatUtcDay(uint? utcDay)
    {
        if (utcDay is not { } day)
        {
            return null;
        }

        // Large uint days push past DateTimeOffset.MaxValue and throw in AddDays, which yields
        // null.
        try
        {
            return UtcEpoch.AddDays(day).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }
}
