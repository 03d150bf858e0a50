/*
 * Writes log entries for the firmware updater to a daily UTF-8 file. Each message is flattened to
 * one line, passed through SensitiveDataRedactor, and prefixed with a UTC timestamp and a level
 * tag. All writes and the final dispose share one lock.
 */
using System.Text;
using QuavaNor.DraroDex.Diagnostics;

namespace QuavaNor.DraroDex.FirmwareUpdater;

public sealed class FirmwareUpdaterFileLog : IFirmwareUpdaterLog
{
    private readonly StreamWriter _writer;
    private readonly object _gate = new();

    public FirmwareUpdaterFileLog(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        Directory.CreateDirectory(directory);
        // The date in the file name comes from UTC at construction, so a long run keeps writing to
        // the file it opened first. Append mode adds to an existing file, and the share flags let
        // other processes read, write or delete the file while it is open.
        FileStream stream = new(
            Path.Combine(directory, $"firmware-updater-{DateTime.UtcNow:yyyyMMdd}.log"),
            FileMode.Append,
            FileAccess.Write,
            FileShare.Read | FileShare.Write | FileShare.Delete,
            4096,
            false);
        // The encoder writes no byte order mark, so appended files gain none. AutoFlush pushes
        // each line to disk as soon as it is written.
        _writer = new(stream, new UTF8Encoding(false)) { AutoFlush = true };
    }

    public void Information(string message) => Write("INF", message);

    public void Error(string message, Exception exception) =>
        Write("ERR", $"{message} {exception.GetType().Name}: {exception.Message}");

    public void Dispose()
    {
        lock (_gate)
        {
            _writer.Dispose();
        }
    }

    private void Write(string level, string message)
    {
        // Line breaks become spaces before redaction, so every entry takes one line. The redaction
        // runs outside the lock, so only the write itself is serialized.
        string redacted = SensitiveDataRedactor.Redact(message.ReplaceLineEndings(" "));
        lock (_gate)
        {
            _writer.WriteLine($"{DateTimeOffset.UtcNow:O} [{level}] {redacted}");
        }
    }
}
