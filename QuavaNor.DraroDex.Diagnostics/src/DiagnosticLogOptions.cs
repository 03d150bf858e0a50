/*
 * Holds the settings for diagnostic log files. FromEnvironment builds them from a log directory,
 * choosing Debug level when that directory contains a debug.flag file or the level variable says
 * DEBUG or TRACE. Validate throws when a value is out of range.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging;

namespace QuavaNor.DraroDex.Diagnostics;


public sealed record DiagnosticLogOptions
{
    public required string DirectoryPath { get; init; }

    /// <summary>
    /// This is not required and stays null unless set, and Validate does not check it.
    /// </summary>
    public string FallbackDirectoryPath { get; init; }

    public LogLevel MinimumLevel { get; init; } = LogLevel.Information;

    public long FileSizeLimitBytes { get; init; } = 20_000_000;

    public int FullLogRetentionCount { get; init; } = 14;

    public int ErrorLogRetentionCount { get; init; } = 60;

    public int BufferCapacity { get; init; } = 4096;

    public static DiagnosticLogOptions FromEnvironment(string directoryPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directoryPath);
        var environmentLevel = Environment.GetEnvironmentVariable("QUAVANOR_DRARODEX_LOG_LEVEL");
        // Only the file's existence matters; its contents are never read.
        var debugFlag = File.Exists(Path.Combine(directoryPath, "debug.flag"));
        // The match ignores case, so "trace" also selects Debug rather than Trace, and an unset or
        // other value gives Information.
        var debugEnvironment = string.Equals(environmentLevel, "DEBUG", StringComparison.OrdinalIgnoreCase)
            || string.Equals(environmentLevel, "TRACE", StringComparison.OrdinalIgnoreCase);
        return new DiagnosticLogOptions
        {
            DirectoryPath = directoryPath,
            FallbackDirectoryPath = Path.Combine(Path.GetTempPath(), "QuavaNor", "DraroDex", "Logs"),
            MinimumLevel = debugFlag || debugEnvironment ? LogLevel.Debug : LogLevel.Information
        };
    }

    internal void Validate()
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(DirectoryPath);
        // The file size limit must be at least 256 bytes, and each count and the capacity at least
        // 1, so zero throws.
        if (FileSizeLimitBytes < 256) throw new ArgumentOutOfRangeException(nameof(FileSizeLimitBytes));
        if (FullLogRetentionCount < 1) throw new ArgumentOutOfRangeException(nameof(FullLogRetentionCount));
        if (ErrorLogRetentionCount < 1) throw new ArgumentOutOfRangeException(nameof(ErrorLogRetentionCount));
        if (BufferCapacity < 1) throw new ArgumentOutOfRangeException(nameof(BufferCapacity));
    }
}
