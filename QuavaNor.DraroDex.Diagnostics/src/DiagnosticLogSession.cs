/*
 * Builds a Serilog-backed logging provider, first in the primary directory, then in a distinct
 * fallback directory, and otherwise as a no-op provider that keeps the startup failures. Events
 * pass through a logger that filters by level and adds fixed properties. An async buffer then
 * hands them to a redacting sink, which forwards them to an inner logger that writes a full daily
 * log and a warning-and-above error log. Write bypasses that pipeline and appends redacted lines
 * straight to an emergency file. Dispose detaches the provider atomically, so later CreateLogger
 * calls get a null logger.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Extensions.Logging;
using Serilog.Sinks.Async;
using Serilog.Sinks.File;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace QuavaNor.DraroDex.Diagnostics;

public sealed class DiagnosticLogSession : ILoggerProvider, IEmergencyExceptionLog
{
    private const string OutputTemplate =
        "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext}: {Message:lj} {Properties:j}{NewLine}{Exception}";
    /// <summary>
    /// Becomes null after Dispose; it is read with Volatile and swapped with Interlocked so that
    /// concurrent logger creation and disposal see one consistent value.
    /// </summary>
    private ILoggerProvider? _provider;

    private DiagnosticLogSession(ILoggerProvider provider, string logDirectory, bool isFallback,
        Exception? startupFailure)
    {
        _provider = provider;
        LogDirectory = logDirectory;
        IsFallback = isFallback;
        StartupFailure = startupFailure;
    }

    public string LogDirectory { get; }
    public bool IsFallback { get; }
    public Exception? StartupFailure { get; }
    /// <summary>
    /// False both after Dispose and when Create ended with the no-op provider.
    /// </summary>
    public bool IsAvailable => _provider is not (null or NullLoggerProvider);

    public static DiagnosticLogSession Create(DiagnosticLogOptions options,
        IReadOnlyDictionary<string, object?>? fixedProperties = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        options.Validate();
        Exception? startupFailure = null;
        // Only exceptions that IsRecoverable accepts are caught here; any other exception
        // propagates out of Create.
        try
        {
            return CreateInDirectory(options, options.DirectoryPath, false, null, fixedProperties);
        }
        catch (Exception exception) when (IsRecoverable(exception))
        {
            startupFailure = exception;
        }

        // The fallback is tried only if it is set and its full path differs, ignoring case, from
        // the primary's; "logs" and "./Logs" therefore count as the same directory.
        if (!string.IsNullOrWhiteSpace(options.FallbackDirectoryPath) &&
            !Path.GetFullPath(options.FallbackDirectoryPath)
                .Equals(Path.GetFullPath(options.DirectoryPath), StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                return CreateInDirectory(options, options.FallbackDirectoryPath, true, startupFailure,
                    fixedProperties);
            }
            catch (Exception exception) when (IsRecoverable(exception))
            {
                // Both the primary and the fallback failures are kept together when the fallback
                // also fails.
                startupFailure = new AggregateException(startupFailure, exception);
            }
        }

        // LogDirectory here is the unresolved primary path, so Write still targets the primary
        // directory.
        return new DiagnosticLogSession(NullLoggerProvider.Instance, options.DirectoryPath, true,
            startupFailure);
    }

    public ILogger CreateLogger(string categoryName)
    {
        return Volatile.Read(ref _provider)?.CreateLogger(categoryName) ?? NullLogger.Instance;
    }

    /// <summary>
    /// Each call recreates the directory and appends one line of UTC round-trip timestamp, channel,
    /// detail and exception text, each redacted and joined by " | "; with no exception the last
    /// field is empty, and recoverable write failures are silently dropped.
    /// </summary>
    public void Write(string channel, Exception? exception, string detail)
    {
        try
        {
            Directory.CreateDirectory(LogDirectory);
            string[] fields =
            [
                DateTimeOffset.UtcNow.ToString("O"),
                SensitiveDataRedactor.Redact(channel),
                SensitiveDataRedactor.Redact(detail),
                exception == null ? string.Empty : SensitiveDataRedactor.Redact(exception.ToString())
            ];
            var line = string.Join(" | ", fields);
            File.AppendAllText(Path.Combine(LogDirectory, "errors-emergency.log"),
                line + Environment.NewLine);
        }
        catch (Exception writeFailure) when (IsRecoverable(writeFailure))
        {
        }
    }

    public void Dispose()
    {
        // The exchange means the provider is disposed at most once, even when Dispose is called
        // repeatedly or concurrently.
        Interlocked.Exchange(ref _provider, null)?.Dispose();
    }

    private static DiagnosticLogSession CreateInDirectory(DiagnosticLogOptions options, string directory,
        bool isFallback, Exception? startupFailure,
        IReadOnlyDictionary<string, object?>? fixedProperties)
    {
        var resolvedDirectory = Path.GetFullPath(directory);
        // Probing first makes an unwritable directory throw here, where Create can catch it and
        // move to the fallback.
        VerifyWritableDirectory(resolvedDirectory);

        // The inner logger accepts everything, since level filtering happens upstream; each sink's
        // own level splits output so errors-.log gets Warning and above. Files roll daily and on
        // size, and shared mode lets several processes append.
        var fileLogger = new LoggerConfiguration()
            .MinimumLevel.Verbose()
            .WriteTo.File(Path.Combine(resolvedDirectory, "app-.log"), LogEventLevel.Verbose,
                OutputTemplate,
                fileSizeLimitBytes: options.FileSizeLimitBytes,
                rollingInterval: RollingInterval.Day,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: options.FullLogRetentionCount,
                shared: true)
            .WriteTo.File(Path.Combine(resolvedDirectory, "errors-.log"), LogEventLevel.Warning,
                OutputTemplate,
                fileSizeLimitBytes: options.FileSizeLimitBytes,
                rollingInterval: RollingInterval.Day,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: options.ErrorLogRetentionCount,
                shared: true)
            .CreateLogger();
        // Microsoft and System categories are held at Warning whatever MinimumLevel is configured.
        var loggerConfiguration = new LoggerConfiguration()
            .MinimumLevel.Is(MapLevel(options.MinimumLevel))
            .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
            .MinimumLevel.Override("System", LogEventLevel.Warning)
            .Enrich.FromLogContext();
        if (fixedProperties != null)
            foreach (var (key, value) in fixedProperties)
                loggerConfiguration = loggerConfiguration.Enrich.WithProperty(key, value);

        // Events queue in a buffer of BufferCapacity and are redacted on the background worker
        // before being written.
        Serilog.ILogger logger = loggerConfiguration
            .WriteTo.Async(asyncConfiguration =>
                    asyncConfiguration.Sink(new RedactingSink(fileLogger), LogEventLevel.Verbose),
                options.BufferCapacity)
            .CreateLogger();
        // With dispose set, disposing this provider disposes the outer logger and, through the
        // async and redacting sinks, the file logger.
        return new DiagnosticLogSession(new SerilogLoggerProvider(logger, dispose: true),
            resolvedDirectory, isFallback, startupFailure);
    }

    private static void VerifyWritableDirectory(string directory)
    {
        Directory.CreateDirectory(directory);
        // The unique name together with CreateNew means the probe never touches an existing file.
        var probe = Path.Combine(directory, $".write-probe-{Guid.NewGuid():N}");
        using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1,
                   FileOptions.WriteThrough))
        {
        }

        File.Delete(probe);
    }

    private static bool IsRecoverable(Exception exception)
    {
        return exception is IOException or UnauthorizedAccessException or ArgumentException
            or NotSupportedException;
    }

    /// <summary>
    /// LogLevel.None and any unknown value fall back to Information.
    /// </summary>
    private static LogEventLevel MapLevel(LogLevel level)
    {
        return level switch
        {
            LogLevel.Trace => LogEventLevel.Verbose,
            LogLevel.Debug => LogEventLevel.Debug,
            LogLevel.Information => LogEventLevel.Information,
            LogLevel.Warning => LogEventLevel.Warning,
            LogLevel.Error => LogEventLevel.Error,
            LogLevel.Critical => LogEventLevel.Fatal,
            _ => LogEventLevel.Information
        };
    }

    private sealed class RedactingSink(Serilog.ILogger target) : ILogEventSink, IDisposable
    {
        public void Emit(LogEvent logEvent)
        {
            target.Write(SensitiveDataRedactor.Redact(logEvent));
        }

        public void Dispose()
        {
            (target as IDisposable)?.Dispose();
        }
    }
}
