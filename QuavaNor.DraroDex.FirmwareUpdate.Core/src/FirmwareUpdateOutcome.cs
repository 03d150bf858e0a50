/*
 * Lists the four end results an update run can report.
 */
namespace QuavaNor.DraroDex.FirmwareUpdate.Core;

public enum FirmwareUpdateOutcome
{
    Completed = 0,
    Failed = 1,
    Cancelled = 2,
    RecoveryRequired = 3,
}
