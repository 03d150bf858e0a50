namespace QuavaNor.DraroDex.FirmwareUpdate.Core;

public static class FirmwareUpdaterProcessProtocol
{
    public const string WorkerArgument = "--worker";
    public const string ProgressKind = "progress";
    public const string ResultKind = "result";
    /// <summary>
    /// The request limit is counted in characters, not bytes.
    /// </summary>
    public const int MaximumRequestCharacters = 32768;

    /// <summary>
    /// The worker's exit codes, one table for the worker and the process client. A worker that
    /// cannot start its job (bad arguments or request, crash) reports Failed with exit code 5.
    /// </summary>
    public const int CompletedExitCode = 0;
    public const int FailedExitCode = 2;
    public const int RecoveryRequiredExitCode = 3;
    public const int CancelledExitCode = 4;
    public const int StartupFailureExitCode = 5;

    public static int ExitCode(FirmwareUpdateOutcome outcome) =>
        outcome switch
        {
            FirmwareUpdateOutcome.Completed => CompletedExitCode,
            FirmwareUpdateOutcome.Failed => FailedExitCode,
            FirmwareUpdateOutcome.RecoveryRequired => RecoveryRequiredExitCode,
            FirmwareUpdateOutcome.Cancelled => CancelledExitCode,
            _ => StartupFailureExitCode,
        };
}
