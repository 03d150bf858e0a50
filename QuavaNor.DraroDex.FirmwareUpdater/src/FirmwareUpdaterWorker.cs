/*
 * Runs one firmware update job as a child process that exchanges JSON lines over redirected
 * standard input and output. RunAsync checks the single worker argument, reads and parses one
 * request line, loads the manufacturer keys and builds the engine. It then runs the engine while
 * MonitorCancellationAsync watches the same input for a cancel line. Progress events and the final
 * result event share one output writer and one set of serializer options, and every path ends with
 * a protocol exit code.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using QuavaNor.DraroDex.FirmwareUpdate.Core;

namespace QuavaNor.DraroDex.FirmwareUpdater;

public static class FirmwareUpdaterWorker
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, and the converter writes
    /// enums as their names instead of numbers, for both the request and every event.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };

    /// <summary>
    /// Reads one JSON request line, then watches the same input for "cancel" while the engine runs.
    /// Writes JSON lines to output and returns the exit code of FirmwareUpdaterProcessProtocol.ExitCode
    /// for the outcome, or its StartupFailureExitCode when the job cannot start.
    /// </summary>
    public static async Task<int> RunAsync(
        string[] args,
        TextReader input,
        TextWriter output,
        CancellationToken cancellationToken,
        IFirmwareBootloaderPortFactory? portFactory = null,
        string? keyStorePath = null,
        IFirmwareUpdaterLog? log = null)
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(output);
        // Only a log created here is disposed in the outer finally; a log passed in by the caller
        // stays open for the caller.
        bool ownsLog = log is null;
        log ??= CreateDefaultLog();
        try
        {
            log.Information("Firmware Updater worker started. Waiting for job request.");
            // Exactly one argument equal to WorkerArgument is accepted; no arguments, extra
            // arguments or any other value end with a startup failure.
            if (args.Length != 1 || args[0] != FirmwareUpdaterProcessProtocol.WorkerArgument)
            {
                return await WriteStartupFailureAsync(
                    output,
                    "Firmware Updater must be started by QuavaNor DRARODEX.",
                    log).ConfigureAwait(false);
            }

            string? requestText = await input.ReadLineAsync(cancellationToken).ConfigureAwait(false);
            // Null (end of input), blank, or longer than 32768 characters is rejected before
            // parsing.
            if (string.IsNullOrWhiteSpace(requestText) || requestText.Length > FirmwareUpdaterProcessProtocol.MaximumRequestCharacters)
            {
                return await WriteStartupFailureAsync(
                    output,
                    "Firmware Updater received an invalid job request.",
                    log).ConfigureAwait(false);
            }

            FirmwareUpdaterProcessRequest request;
            try
            {
                // Deserialize returns null for the JSON literal null, and throwing JsonException
                // here sends that case down the same parse-failure path.
                request = JsonSerializer.Deserialize<FirmwareUpdaterProcessRequest>(requestText, JsonOptions)
                    ?? throw new JsonException("The job request is empty.");
            }
            catch (JsonException exception)
            {
                return await WriteStartupFailureAsync(
                    output,
                    $"Firmware Updater could not parse the job request: {exception.Message}",
                    log).ConfigureAwait(false);
            }

            IReadOnlyList<ManufacturerPublicKey> keys;
            try
            {
                // An explicit keyStorePath replaces the path resolved from the application base
                // directory.
                string path = keyStorePath ?? ManufacturerKeyStore.ResolvePath(AppContext.BaseDirectory);
                keys = ManufacturerKeyStore.Load(path);
            }
            catch (Exception exception)
            {
                log.Error("Manufacturer key store could not be loaded.", exception);
                // A key store failure is reported as Failed, so the exit code is 2.
                return await WriteResultAsync(
                    output,
                    new FirmwareUpdateResult(
                        FirmwareUpdateOutcome.Failed,
                        FirmwareUpdateState.Failed,
                        exception.Message,
                        exception)).ConfigureAwait(false);
            }

            // Packages are checked against the loaded keys and against this assembly's version.
            // Bootloader ports come from the injected factory, or the Windows STM32 factory when
            // none is given.
            FirmwareUpdateEngine engine = new(
                new FirmwarePackageValidator(
                    new FirmwarePackageSignatureVerifier(keys),
                    FirmwareApplicationVersion.FromAssembly(typeof(FirmwareUpdaterWorker).Assembly)),
                portFactory ?? new WindowsStm32BootloaderPortFactory());
            JsonLineProgress progress = new(output, log);
            using CancellationTokenSource jobCancellation = CancellationTokenSource
                .CreateLinkedTokenSource(cancellationToken);
            using CancellationTokenSource monitorCancellation = new();
            // The monitor is started only after the request line has been read, so it reads the
            // next line. Cancelling the linked source stops the engine, whether the cancel comes
            // from the caller's token or from a cancel line.
            Task monitorTask = MonitorCancellationAsync(input, jobCancellation, monitorCancellation.Token, log);
            log.Information("Firmware update job accepted. Package paths received through redirected stdin.");
            FirmwareUpdateResult result;
            try
            {
                result = await engine.RunAsync(
                    new FirmwareUpdateRequest(request.PortName, request.PackageSource, request.ApprovedPackage),
                    progress,
                    jobCancellation.Token).ConfigureAwait(false);
            }
            finally
            {
                // The monitor is stopped whenever the engine returns or throws. Its WaitAsync then
                // throws OperationCanceledException, which is swallowed here so that it does not
                // replace the engine's result or exception.
                await monitorCancellation.CancelAsync().ConfigureAwait(false);
                try
                {
                    await monitorTask.ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
            }

            // A result that carries an exception is logged at error level with that exception;
            // otherwise the same summary is logged as information.
            if (result.Error is null)
            {
                log.Information(
                    $"Firmware update ended. Outcome={result.Outcome} State={result.FinalState} " +
                    $"Message={result.Message}");
            }
            else
            {
                log.Error(
                    $"Firmware update ended. Outcome={result.Outcome} State={result.FinalState} " +
                    $"Message={result.Message}",
                    result.Error);
            }

            return await WriteResultAsync(output, result).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Any exception not handled above, including one thrown by the engine, is reported as
            // a startup failure event and exit code instead of escaping to the caller.
            log.Error("Firmware Updater worker crashed.", exception);
            return await WriteStartupFailureAsync(
                output,
                $"Firmware Updater crashed: {exception.Message}",
                log).ConfigureAwait(false);
        }
        finally
        {
            if (ownsLog)
            {
                log.Dispose();
            }
        }
    }

    /// <summary>
    /// If the log directory or file cannot be created, the worker falls back to a log that discards
    /// everything.
    /// </summary>
    private static IFirmwareUpdaterLog CreateDefaultLog()
    {
        try
        {
            // Failure to log must never stop a user from completing a firmware update.
            return new FirmwareUpdaterFileLog(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "QuavaNor",
                "DraroDex",
                "Logs"));
        }
        catch
        {
            return new NullFirmwareUpdaterLog();
        }
    }

    private static async Task MonitorCancellationAsync(
        TextReader input,
        CancellationTokenSource jobCancellation,
        CancellationToken cancellationToken,
        IFirmwareUpdaterLog log)
    {
        // ReadLine runs on the thread pool because it takes no token. WaitAsync below can stop
        // waiting for it, but the read itself keeps blocking until a line or the end of input
        // arrives.
        Task<string?> readTask = Task.Run(() => input.ReadLine());
        // If the abandoned read later faults, reading its Exception marks that exception as
        // observed, so it is not raised as an unobserved task exception.
        _ = readTask.ContinueWith(
            completed => _ = completed.Exception,
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        string? command = await readTask.WaitAsync(cancellationToken).ConfigureAwait(false);
        // The comparison is exact and case-sensitive. End of input or any other line ends
        // monitoring without cancelling, and later lines are not watched.
        if (string.Equals(command, "cancel", StringComparison.Ordinal))
        {
            log.Information("Cancellation requested by the parent application.");
            await jobCancellation.CancelAsync().ConfigureAwait(false);
        }
    }

    private static async Task<int> WriteStartupFailureAsync(TextWriter output, string message, IFirmwareUpdaterLog log)
    {
        // A startup failure is sent as a result event with state and outcome Failed and zero byte
        // counts, so the parent handles it like any other final result.
        log.Information("Worker rejected startup. Message=" + message);
        await WriteEventAsync(output,
            new FirmwareUpdaterProcessEvent(
                FirmwareUpdaterProcessProtocol.ResultKind,
                FirmwareUpdateState.Failed,
                0,
                0,
                FirmwareUpdateOutcome.Failed,
                message)).ConfigureAwait(false);
        return FirmwareUpdaterProcessProtocol.StartupFailureExitCode;
    }

    private static async Task<int> WriteResultAsync(TextWriter output, FirmwareUpdateResult result)
    {
        // Unlike a startup failure, this event carries the verified package from the result. The
        // exit code comes from the protocol's mapping of the outcome.
        await WriteEventAsync(output,
            new FirmwareUpdaterProcessEvent(
                FirmwareUpdaterProcessProtocol.ResultKind,
                result.FinalState,
                0,
                0,
                result.Outcome,
                result.Message,
                result.VerifiedPackage)).ConfigureAwait(false);
        return FirmwareUpdaterProcessProtocol.ExitCode(result.Outcome);
    }

    private static async Task WriteEventAsync(TextWriter output, FirmwareUpdaterProcessEvent value)
    {
        await output.WriteLineAsync(JsonSerializer.Serialize(value, JsonOptions)).ConfigureAwait(false);
        // Each event is flushed at once so the parent reading the pipe sees it without waiting for
        // a buffer to fill.
        await output.FlushAsync().ConfigureAwait(false);
    }

    private sealed class JsonLineProgress(TextWriter output, IFirmwareUpdaterLog log)
        : IProgress<FirmwareUpdateProgress>
    {
        public void Report(FirmwareUpdateProgress value)
        {
            // Progress events have a null outcome, which is how the parent tells them apart from a
            // result event.
            FirmwareUpdaterProcessEvent item = new(
                FirmwareUpdaterProcessProtocol.ProgressKind,
                value.State,
                value.CompletedBytes,
                value.TotalBytes,
                null,
                value.Detail);
            // The engine calls Report synchronously, so the progress line is written and flushed
            // with blocking calls before the engine continues.
            output.WriteLine(JsonSerializer.Serialize(item, JsonOptions));
            output.Flush();
            log.Information(
                $"Stage={value.State} CompletedBytes={value.CompletedBytes} TotalBytes={value.TotalBytes}.");
        }
    }
}
