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
}
