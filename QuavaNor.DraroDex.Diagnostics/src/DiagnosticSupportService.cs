/*
 * Finds log files in one directory by fixed name patterns, reports the latest warning or error
 * line, and builds a zip support package. PreviewPackageAsync redacts the system information and
 * selects files, optionally by a date period. CreatePackageAsync takes that preview, checks that
 * each file still sits in the log directory under an allowed name, and writes redacted copies into
 * a temporary archive. That archive is moved onto the destination only once it is complete. Log
 * files are opened for shared reading so loggers can keep writing to them.
 */
using System.IO.Compression;

namespace QuavaNor.DraroDex.Diagnostics;

public sealed class DiagnosticSupportService : IDiagnosticSupportService
{
    /// <summary>
    /// Each pattern with a star has exactly one star, which MatchesPattern relies on when it splits
    /// a pattern into prefix and suffix. The emergency file matches both "errors-*.log" and its own
    /// entry; EnumerateLogFiles drops the duplicate.
    /// </summary>
    private static readonly string[] LogPatterns = ["app-*.log", "errors-*.log", "errors-emergency.log", "firmware-updater-*.log"];
    private readonly string _logDirectory;

    public DiagnosticSupportService(string logDirectory)
    {
        // Normalized to a full path so ValidateSource can compare it with the full source paths
        // stored in a preview; null, empty or whitespace input throws.
        _logDirectory = Path.GetFullPath(string.IsNullOrWhiteSpace(logDirectory) ? throw new ArgumentException("A log directory is required.", nameof(logDirectory)) : logDirectory);
    }

    public async Task<string?> ReadLastSignificantErrorAsync(CancellationToken cancellationToken = default)
    {
        // Files are read newest first by write time, and the first file with a non-blank line ends
        // the search, so older files are read only when newer ones are blank or unreadable.
        foreach (var file in EnumerateLogFiles().Where(file => file.Name.StartsWith("errors-", StringComparison.OrdinalIgnoreCase)).OrderByDescending(file => file.LastWriteTimeUtc))
        {
            string? lastEvent = null;
            string? lastLine = null;
            try
            {
                await using var stream = OpenSharedRead(file.FullName);
                using var reader = new StreamReader(stream, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                while (await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } line)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    lastLine = line;
                    // The last warning, error or fatal line wins, and lastLine is the fallback for
                    // a file with none.
                    if (IsStructuredErrorLine(line)) lastEvent = line;
                }
            }
            catch (FileNotFoundException)
            {
                continue;
            }
            catch (IOException)
            {
                continue;
            }

            // Redaction runs on the whole line before it is cut to 500 characters, so a secret
            // that straddles the cut is still matched.
            if (!string.IsNullOrWhiteSpace(lastEvent ?? lastLine))
                return Truncate(SensitiveDataRedactor.Redact((lastEvent ?? lastLine)!.Trim()), 500);
        }

        return null;
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. A null period selects every matching log
    /// file, and From after Through throws.
    /// </summary>
    public Task<DiagnosticPackagePreview> PreviewPackageAsync(string systemInformation, CancellationToken cancellationToken = default, DiagnosticLogPeriod? period = null)
    {
        ArgumentNullException.ThrowIfNull(systemInformation);
        cancellationToken.ThrowIfCancellationRequested();
        if (period is not null && period.From > period.Through)
            throw new ArgumentException("Invalid log date range.", nameof(period));

        var redactedSystemInformation = SensitiveDataRedactor.Redact(systemInformation);

        var files = EnumerateLogFiles()
            .Where(file => period is null || IsInPeriod(file, period))
            .OrderBy(file => file.Name, StringComparer.OrdinalIgnoreCase)
            .Select(file => new DiagnosticPackageFile(file.Name, file.FullName, file.Length, new DateTimeOffset(file.LastWriteTimeUtc)))
            .ToArray();

        // An estimate: UTF-8 bytes of the redacted system information plus raw file sizes. Log
        // lines are redacted and compressed when written, so the real package size differs.
        var total = System.Text.Encoding.UTF8.GetByteCount(redactedSystemInformation) + files.Sum(file => file.Length);

        return Task.FromResult(new DiagnosticPackagePreview(files, redactedSystemInformation, total));
    }

    /// <summary>
    /// The date is the eight characters after the first hyphen, or after "firmware-updater-", whose
    /// own hyphens would otherwise misplace it. For "errors-emergency.log" the text "emergency"
    /// does not parse, so the last-write check at the end decides.
    /// </summary>
    private static bool IsInPeriod(FileInfo file, DiagnosticLogPeriod period)
    {
        var afterPrefix = file.Name.StartsWith("firmware-updater-", StringComparison.OrdinalIgnoreCase)
            ? file.Name["firmware-updater-".Length..]
            : file.Name[(file.Name.IndexOf('-') + 1)..];

        if (afterPrefix.Length >= 8 && DateOnly.TryParseExact(afterPrefix[..8], "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var fileDate))
        {
            if (file.Name.StartsWith("firmware-updater-", StringComparison.OrdinalIgnoreCase))
            {
                // Firmware updater dates are taken as UTC days, converted to local time, and
                // matched when that span overlaps local midnight of From up to midnight after
                // Through. At UTC+2 a file's day runs from 02:00 to 02:00 the next day, so it also
                // matches a period covering only that next day.
                var localStart = DateTime.SpecifyKind(fileDate.ToDateTime(TimeOnly.MinValue), DateTimeKind.Utc).ToLocalTime();
                var nextFileDate = fileDate.AddDays(1);
                var localEnd = DateTime.SpecifyKind(nextFileDate.ToDateTime(TimeOnly.MinValue), DateTimeKind.Utc).ToLocalTime();
                var filterEnd = period.Through.AddDays(1).ToDateTime(TimeOnly.MinValue);
                return localStart < filterEnd && localEnd > period.From.ToDateTime(TimeOnly.MinValue);
            }

            // Other dated files match on their calendar date alone, both bounds inclusive.
            return fileDate >= period.From && fileDate <= period.Through;
        }

        // An undated name matches only if it is the emergency file and its local last-write date
        // lies in the period.
        return file.Name.Equals("errors-emergency.log", StringComparison.OrdinalIgnoreCase) &&
               DateOnly.FromDateTime(file.LastWriteTime) >= period.From &&
               DateOnly.FromDateTime(file.LastWriteTime) <= period.Through;
    }

    /// <summary>
    /// Writes to a uniquely named temporary file beside the destination and moves it there only
    /// after the archive is disposed. A failed or cancelled run deletes the partial file and leaves
    /// any existing destination as it was.
    /// </summary>
    public async Task CreatePackageAsync(DiagnosticPackagePreview preview, string destinationPath, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(preview);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);

        var destination = Path.GetFullPath(destinationPath);
        var directory = Path.GetDirectoryName(destination);
        // A root path has no directory name and is refused.
        if (string.IsNullOrWhiteSpace(directory))
            throw new ArgumentException("The destination must include a directory.", nameof(destinationPath));
        Directory.CreateDirectory(directory);

        var temporary = Path.Combine(directory, $".{Path.GetFileName(destination)}.{Guid.NewGuid():N}.tmp");
        try
        {
            // CreateNew fails rather than overwrite. The block must close before the move so the
            // zip central directory is written and the handle released.
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 65536, FileOptions.Asynchronous))
            using (var archive = new ZipArchive(output, ZipArchiveMode.Create, false))
            {
                // Not redacted again here; PreviewPackageAsync stores it already redacted.
                await WriteTextEntryAsync(archive, "system-information.txt", preview.SystemInformation, cancellationToken).ConfigureAwait(false);
                foreach (var file in preview.LogFiles)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // A preview is caller-supplied data, so each entry is checked for an allowed
                    // name and location before it is read; one bad entry aborts the whole package.
                    ValidateSource(file);
                    // Files deleted since the preview are left out without error.
                    if (!File.Exists(file.SourcePath)) continue;
                    await WriteRedactedLogEntryAsync(archive, file, cancellationToken).ConfigureAwait(false);
                }
            }

            File.Move(temporary, destination, overwrite: true);
        }
        catch
        {
            // Any failure, cancellation included, removes the temporary file and rethrows the
            // original exception.
            TryDelete(temporary);
            throw;
        }
    }

    /// <summary>
    /// Lazily yields top-level files for each pattern in order, each full path once, ignoring case;
    /// a missing directory yields nothing.
    /// </summary>
    private IEnumerable<FileInfo> EnumerateLogFiles()
    {
        if (!Directory.Exists(_logDirectory)) yield break;
        var yielded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var directory = new DirectoryInfo(_logDirectory);
        foreach (var pattern in LogPatterns)
        {
            foreach (var file in directory.EnumerateFiles(pattern, SearchOption.TopDirectoryOnly))
            {
                if (yielded.Add(file.FullName)) yield return file;
            }
        }
    }

    private void ValidateSource(DiagnosticPackageFile file)
    {
        // The name must be a bare file name that fits a pattern, and the log directory joined with
        // it must resolve to the same full path as SourcePath, compared ignoring case.
        if (!string.Equals(file.Name, Path.GetFileName(file.Name), StringComparison.Ordinal) ||
            !LogPatterns.Any(pattern => MatchesPattern(file.Name, pattern)))
            throw new InvalidDataException("Unsupported diagnostic file: " + file.Name);

        if (!Path.GetFullPath(Path.Combine(_logDirectory, file.Name)).Equals(Path.GetFullPath(file.SourcePath), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Diagnostic file is outside the log directory: " + file.Name);
    }

    /// <summary>
    /// "app-*.log" splits into "app-" and ".log", so "app-x.log" matches by prefix and suffix,
    /// ignoring case.
    /// </summary>
    private static bool MatchesPattern(string fileName, string pattern)
    {
        if (!pattern.Contains('*', StringComparison.Ordinal)) return fileName.Equals(pattern, StringComparison.OrdinalIgnoreCase);
        var parts = pattern.Split('*');
        return fileName.StartsWith(parts[0], StringComparison.OrdinalIgnoreCase) &&
               fileName.EndsWith(parts[1], StringComparison.OrdinalIgnoreCase);
    }

    private static async Task WriteTextEntryAsync(ZipArchive archive, string name, string value, CancellationToken cancellationToken)
    {
        var entry = archive.CreateEntry(name, CompressionLevel.Optimal);
        await using var stream = entry.Open();
        // UTF-8 without a byte order mark; the writer is disposed before the entry stream, which
        // flushes the text into the entry.
        await using var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false));
        await writer.WriteAsync(value.AsMemory(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Only one entry can be open while creating an archive, so this entry's stream is closed
    /// before returning. Each line is redacted on its own; line endings become the writer's newline
    /// and a source byte order mark is dropped.
    /// </summary>
    private static async Task WriteRedactedLogEntryAsync(ZipArchive archive, DiagnosticPackageFile file, CancellationToken cancellationToken)
    {
        var entry = archive.CreateEntry(file.Name, CompressionLevel.Optimal);
        await using var output = entry.Open();
        await using var writer = new StreamWriter(output, new System.Text.UTF8Encoding(false));
        await using var input = OpenSharedRead(file.SourcePath);
        using var reader = new StreamReader(input, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        while (await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } line)
            await writer.WriteLineAsync(SensitiveDataRedactor.Redact(line).AsMemory(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sharing read, write and delete lets files that a logger holds open be read, and rolled or
    /// deleted meanwhile.
    /// </summary>
    private static FileStream OpenSharedRead(string path)
        => new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536, FileOptions.Asynchronous);

    /// <summary>
    /// Case-sensitive level tags that must have a space on both sides.
    /// </summary>
    private static bool IsStructuredErrorLine(string line)
        => line.Contains(" [WRN] ", StringComparison.Ordinal) ||
           line.Contains(" [ERR] ", StringComparison.Ordinal) ||
           line.Contains(" [FTL] ", StringComparison.Ordinal);

    /// <summary>
    /// One ellipsis character is appended, so 600 characters with a limit of 500 give 501.
    /// </summary>
    private static string Truncate(string value, int limit)
        => value.Length <= limit ? value : value[..limit] + "…";

    /// <summary>
    /// Errors are swallowed so a failed cleanup does not replace the exception being rethrown.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
