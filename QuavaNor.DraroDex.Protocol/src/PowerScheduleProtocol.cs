/*
 * Holds the capability, command and policy names and the day-length limit for the mount-power
 * schedule exchange.
 */
namespace QuavaNor.DraroDex.Protocol;

/// <summary>Mount-power schedule RS-003/RS-007 names and fixed limits.</summary>
public static class PowerScheduleProtocol
{
    public const string Capability = "POWER_SCHEDULE_V1";
    public const string GetCommand = "GET_POWER_SCHEDULE";
    public const string SetCommand = "SET_POWER_SCHEDULE";
    /// <summary>
    /// Each capability name has the same text as its matching command.
    /// </summary>
    public const string GetCapability = "GET_POWER_SCHEDULE";
    public const string SetCapability = "SET_POWER_SCHEDULE";
    public const string ParkedOnlyPolicy = "PARKED_ONLY";
    /// <summary>
    /// 24 × 60 = 1440 minutes in one day.
    /// </summary>
    public const int MinutesPerDay = 24 * 60;
}
