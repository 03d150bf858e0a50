/*
 * Records that describe an update's progress in bytes and its final outcome, state and message.
 */
namespace QuavaNor.DraroDex.FirmwareUpdate.Core;

public sealed record FirmwareUpdateProgress(
    FirmwareUpdateState State,
    long CompletedBytes = 0,
    long TotalBytes = 0,
    string? Detail = null);

public sealed record FirmwareUpdateResult(
    FirmwareUpdateOutcome Outcome,
    FirmwareUpdateState FinalState,
    string Message,
    Exception? Error = null,
    FirmwarePackageApproval? VerifiedPackage = null,
    bool PortReleaseSafe = true)
{
    /// <summary>
    /// Success and recovery each map to exactly one outcome value, so any other outcome leaves both
    /// flags false.
    /// </summary>
    public bool IsSuccess => Outcome == FirmwareUpdateOutcome.Completed;
    public bool RequiresRecovery => Outcome == FirmwareUpdateOutcome.RecoveryRequired;
}
