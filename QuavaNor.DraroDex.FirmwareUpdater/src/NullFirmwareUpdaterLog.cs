/*
 * Implements the updater log as a no-op, used when the log file cannot be opened.
 */
namespace QuavaNor.DraroDex.FirmwareUpdater;

internal sealed class NullFirmwareUpdaterLog : IFirmwareUpdaterLog
{
    public void Information(string message)
    {
    }

    public void Error(string message, Exception exception)
    {
    }

    public void Dispose()
    {
    }
}
