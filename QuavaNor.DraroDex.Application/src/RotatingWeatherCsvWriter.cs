using System.Text;

namespace QuavaNor.DraroDex.Application;

/// <summary>
/// One write-before-flush CSV file per service session, rotated under a bounded maximum
/// file duration so long observations do not require reading from one unbounded file.
/// Segments have a standalone header and the writer never deletes rows.
/// </summary>
public sealed class RotatingWeatherCsvWriter : IWeatherCsvWriter, IAsyncDisposable
{
    private static readonly TimeSpan MaximumSegmentDuration = TimeSpan.FromHours(12);

    private StreamWriter? _writer;
    private string? _currentPath;
    private DateTimeOffset? _segmentStartedAtUtc;
    private long? _sessionId;
    private int _partNumber;

    /// <summary>Create a writer that will create its output directory on first use.</summary>
    public RotatingWeatherCsvWriter(string directoryPath)
    {
        if (string.IsNullOrWhiteSpace(directoryPath))
        {
            throw new ArgumentException("Output directory is required.", nameof(directoryPath));
        }
        DirectoryPath = Path.GetFullPath(directoryPath);
    }

    /// <summary>Directory that contains the segment files.</summary>
    public string DirectoryPath { get; }

    /// <summary>Current open segment path, if any.</summary>
    public string? CurrentPath => _currentPath;

    /// <summary>Append and flush one service-owned row after opening its session segment atomically.</summary>
    public async Task AppendAsync(
        DateTimeOffset timestampUtc,
        long sessionId,
        string row,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Rollover checks and file names both use UTC regardless of the caller's offset.
        var normalizedTimestamp = timestampUtc.ToUniversalTime();
        // 1 means a new session, including the first call while _sessionId is null; 2 means the
        // segment has reached 12 hours; 0 means the current segment is kept. With a segment
        // started at 00:00:00, a row at 12:00:00 rolls over and one at 11:59:59 does not.
        var openReason = _sessionId != sessionId
            ? 1
            : _segmentStartedAtUtc is { } started &&
              normalizedTimestamp >= started + MaximumSegmentDuration
                ? 2
                : 0;
        // After a write failure _writer is null, so the next row reopens with the same part number
        // under a new timestamp.
        if (_writer is null || openReason != 0)
        {
            // A new session restarts part numbering; within one session, duration rollover
            // advances it. This keeps the documented sN_pNN names neat without O(n) scans.
            var nextPart = openReason == 1 || _partNumber == 0
                ? 1
                : openReason == 2
                    ? _partNumber + 1
                    : _partNumber;
            await OpenAsync(normalizedTimestamp, sessionId, nextPart, cancellationToken).ConfigureAwait(false);
            // The part number only advances once the open has succeeded.
            _partNumber = nextPart;
        }

        try
        {
            // Flushing after every row hands it to the operating system before this method
            // returns.
            await _writer!.WriteLineAsync(row.AsMemory(), cancellationToken).ConfigureAwait(false);
            await _writer.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Release the file handle on I/O failure; the broken writer is not reused.
            await CloseAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Close and release the open segment without deleting it.</summary>
    public async ValueTask DisposeAsync() => await CloseAsync().ConfigureAwait(false);

    /// <summary>Compute the segment path from the UTC timestamp. Exposed for deterministic tests and diagnostics.</summary>
    public string PathFor(DateTimeOffset timestampUtc, long sessionId, int partNumber, int collisionNumber = 1)
    {
        var utc = timestampUtc.ToUniversalTime();
        // The first attempt has no suffix; session 3, part 2, attempt 2 ends in "_s3_p02_02.csv".
        var collisionSuffix = collisionNumber > 1 ? $"_{collisionNumber:00}" : "";
        return Path.Combine(
            DirectoryPath,
            $"quavanor_weather_{utc:yyyyMMdd_HHmmss}Z_s{sessionId}_p{partNumber:00}{collisionSuffix}.csv");
    }

    private async Task OpenAsync(
        DateTimeOffset timestampUtc,
        long sessionId,
        int partNumber,
        CancellationToken cancellationToken)
    {
        if (_writer is not null) await CloseAsync().ConfigureAwait(false);
        Directory.CreateDirectory(DirectoryPath);
        var (stream, path) = OpenUniqueFile(timestampUtc, sessionId, partNumber);
        // Without a byte-order mark, the header starts at the first byte of the file.
        var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        try
        {
            await writer.WriteLineAsync(OperationalTelemetryCsv.Header.AsMemory(), cancellationToken).ConfigureAwait(false);
            await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
            // State is switched only after the header is flushed; on failure the previous segment
            // is already closed and the next append tries again.
            _writer = writer;
            _currentPath = path;
            // The segment start is the first row's timestamp, not the clock, so rollover follows
            // data time.
            _segmentStartedAtUtc = timestampUtc;
            _sessionId = sessionId;
        }
        catch
        {
            await writer.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Create the next segment without creating a half-open branch that can lose the
    /// race against a second service instance or a concurrent rotation.
    /// </summary>
    private (FileStream Stream, string Path) OpenUniqueFile(
        DateTimeOffset timestampUtc, long sessionId, int partNumber)
    {
        // Concurrent opens inside the same second share file-system
        // timestamp resolution. The session and part-number fields should already
        // prevent this in the supervised service; the collision suffix is a second
        // defense and deliberately preserves the session naming and immutability.
        var attempt = 1;
        while (true)
        {
            var nextPath = PathFor(timestampUtc, sessionId, partNumber, attempt);
            try
            {
                // Atomically claim an unused name first. Exists-then-open in
                // separate statements can lose the race to another service
                // instance and truncate its segment.
                return (
                    new FileStream(
                        nextPath,
                        FileMode.CreateNew,
                        FileAccess.Write,
                        FileShare.Read,
                        bufferSize: 4096,
                        FileOptions.Asynchronous),
                    nextPath);
            }
            catch (IOException) when (File.Exists(nextPath))
            {
                // Concurrent process/rotation won the claim; try the next suffix.
            }
            attempt++;
        }
    }

    private async ValueTask CloseAsync()
    {
        if (_writer is null) return;
        // Fields are cleared before disposing, so even a failing dispose leaves no writer
        // attached.
        var writer = _writer;
        _writer = null;
        _currentPath = null;
        await writer.DisposeAsync().ConfigureAwait(false);
    }
}
