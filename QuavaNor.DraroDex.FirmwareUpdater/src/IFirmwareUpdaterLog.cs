namespace QuavaNor.DraroDex.FirmwareUpdater;

/// <summary>
/// Host-owned explicit file logging port. This is intentionally not Bridge telemetry.
/// </summary>
public interface IFirmwareUpdaterLog : IDisposable
{
    void Information(string message);

    /// <summary>
    /// The exception is passed apart from the message so its inner chain can reach the log.
    /// </summary>
    void Error(string message, Exception exception);
}
