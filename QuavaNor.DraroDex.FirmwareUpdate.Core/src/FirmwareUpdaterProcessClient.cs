/*
 * Runs a firmware update in a separate child process and turns its line-delimited JSON output into
 * one FirmwareUpdateResult. RunAsync checks the package approval and starts the child with all
 * three streams redirected. It starts a ProtocolReader on the output before writing the serialized
 * request as one stdin line, then races that reader against caller cancellation and a single
 * absolute deadline. Cancellation sends a "cancel" line and allows five seconds for a terminal
 * event. Failures seen while the child may still be running kill its process tree, wait briefly
 * for exit, and report RecoveryRequired, with PortReleaseSafe equal to whether exit was confirmed.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuavaNor.DraroDex.FirmwareUpdate.Core;

/// <summary>
/// How to start the isolated Firmware Updater worker process.
/// </summary>
/// <param name="FileName">Executable to start.</param>
/// <param name="Arguments">Arguments placed before the internal <c>--worker</c> flag.</param>
public sealed record FirmwareUpdaterLaunch(string FileName, IReadOnlyList<string> Arguments);

/// <summary>
/// Starts the real Firmware Updater executable and routes its
/// line-delimited JSON protocol without allowing unbounded standard-output
/// buffering in memory.
/// </summary>
public sealed class FirmwareUpdaterProcessClient : IFirmwareUpdaterProcessClient
{
    /// <summary>
    /// Defaults used when the constructor receives null: 45 seconds without a valid event, and 15
    /// minutes for a whole run.
    /// </summary>
    private static readonly TimeSpan DefaultInactivityTimeout = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan DefaultAbsoluteProcessDeadline = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Upper bound on how long DrainAfterKillAsync waits after a kill; past it, termination counts
    /// as unconfirmed.
    /// </summary>
    private static readonly TimeSpan ProcessTerminationTimeout =
        TimeSpan.FromSeconds(2);

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading. The enum converter
    /// handles enums as strings. These options serialize the request and parse every event line.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly TimeSpan _inactivityTimeout;
    private readonly TimeSpan _absoluteProcessDeadline;

    /// <summary>Initializes a process client with bounded failure timeouts.</summary>
    /// <param name="inactivityTimeout">Maximum time between intermediate child events.</param>
    /// <param name="absoluteProcessDeadline">Maximum total time for one firmware operation.</param>
    public FirmwareUpdaterProcessClient(
        TimeSpan? inactivityTimeout = null,
        TimeSpan? absoluteProcessDeadline = null)
    {
        // Timeout.InfiniteTimeSpan is minus one millisecond, so the first test alone already
        // rejects it. Together the checks ensure that every wait built from these values ends.
        _inactivityTimeout = inactivityTimeout ?? DefaultInactivityTimeout;
        if (_inactivityTimeout <= TimeSpan.Zero ||
            _inactivityTimeout == Timeout.InfiniteTimeSpan)
        {
            throw new ArgumentOutOfRangeException(
                nameof(inactivityTimeout),
                inactivityTimeout,
                "The Firmware Updater inactivity timeout must be finite and positive.");
        }

        _absoluteProcessDeadline = absoluteProcessDeadline ?? DefaultAbsoluteProcessDeadline;
        if (_absoluteProcessDeadline <= TimeSpan.Zero ||
            _absoluteProcessDeadline == Timeout.InfiniteTimeSpan)
        {
            throw new ArgumentOutOfRangeException(
                nameof(absoluteProcessDeadline),
                absoluteProcessDeadline,
                "The Firmware Updater absolute process deadline must be finite and positive.");
        }
    }

    public async Task<FirmwareUpdateResult> RunAsync(
        FirmwareUpdaterLaunch launch,
        FirmwareUpdaterProcessRequest request,
        IProgress<FirmwareUpdateProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Argument errors throw, and a token cancelled before start throws
        // OperationCanceledException. Package and start problems below are returned as Failed
        // results instead.
        ArgumentNullException.ThrowIfNull(launch);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(launch.FileName);
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            // A missing or invalid approval is reported as Failed, not recovery, because no
            // process exists yet.
            if (request.ApprovedPackage is null)
            {
                throw new FirmwarePackageValidationException(
                    "An immutable firmware package approval is required.");
            }

            request.ApprovedPackage.Validate();
        }
        catch (FirmwarePackageValidationException error)
        {
            return new FirmwareUpdateResult(
                FirmwareUpdateOutcome.Failed,
                FirmwareUpdateState.Failed,
                error.Message,
                error);
        }

        // The using disposes the Process handle on every return path. Disposal does not end the
        // child, so each failure path below calls TryKill first.
        using var process = new Process
        {
            StartInfo = CreateStartInfo(launch),
            EnableRaisingEvents = true,
        };

        try
        {
            // Start failures, such as a missing executable raising Win32Exception, happen before
            // any request is written, so they yield plain Failed.
            if (!process.Start())
            {
                throw new InvalidOperationException(
                    "The Firmware Updater process did not start.");
            }
        }
        catch (Exception error) when (error is InvalidOperationException or Win32Exception)
        {
            return new FirmwareUpdateResult(
                FirmwareUpdateOutcome.Failed,
                FirmwareUpdateState.Failed,
                $"Could not start the separate Firmware Updater process: {error.Message}",
                error);
        }

        Task<FirmwareUpdateResult> protocolTask;
        try
        {
            // The reader is started before dispatch so that stdout and stderr are drained from the
            // outset. A child that writes heavily before reading its request cannot stall on a
            // full pipe, and early progress events are not missed.
            var reader = new ProtocolReader(
                process,
                progress,
                request.ApprovedPackage,
                _inactivityTimeout);
            protocolTask = AwaitProtocolResultAsync(reader);
        }
        catch (Exception error)
        {
            // If reader setup throws, the child is already running, so it is killed and drained
            // before the failure is reported.
            TryKill(process);
            var terminationConfirmed = await DrainAfterKillAsync(process).ConfigureAwait(false);
            return ProtocolFailureAfterChildStart(error, terminationConfirmed);
        }

        // Start the single absolute run deadline before request dispatch so a
        // child that stops reading standard input cannot block forever.
        var absoluteDeadlineTask = Task.Delay(_absoluteProcessDeadline);
        Task dispatchTask;
        try
        {
            // Dispatch is raced against the deadline. If the deadline wins, jobWasDispatched is
            // false because the child may or may not have read the request.
            dispatchTask = DispatchRequestAsync(process, request);
            if (await Task.WhenAny(dispatchTask, absoluteDeadlineTask).ConfigureAwait(false) ==
                absoluteDeadlineTask)
            {
                return await StopForAbsoluteDeadlineAsync(
                    process,
                    jobWasDispatched: false,
                    protocolTask,
                    dispatchTask).ConfigureAwait(false);
            }

            // Rethrows write errors, for example a broken pipe when the child has already exited;
            // these are handled by the catch below.
            await dispatchTask.ConfigureAwait(false);
        }
        catch (Exception error) when (error is IOException or InvalidOperationException)
        {
            // The drain also waits on protocolTask, so its state is final when it is checked next.
            TryKill(process);
            var terminationConfirmed = await DrainAfterKillAsync(process, protocolTask).ConfigureAwait(false);
            if (protocolTask.IsCompletedSuccessfully)
            {
                // A valid terminal result can win the race against dispatch.
                return protocolTask.Result;
            }

            return RecoveryAfterCrash(
                terminationConfirmed
                    ? $"Firmware Updater input failed after the child process started: {error.Message}."
                    : $"Firmware Updater input failed and child process termination could not be confirmed.",
                terminationConfirmed);
        }

        // This task completes only when the token is cancelled. WhenAny returns it without
        // throwing. It waits on a linked token, so leaving this run releases its registration on
        // the caller's token.
        using var cancellationWait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Three-way race. A finished protocol task falls through to FinishProtocolTaskAsync, while
        // the deadline and cancellation branches stop the child or ask it to stop.
        var cancellationTask = Task.Delay(Timeout.InfiniteTimeSpan, cancellationWait.Token);
        var firstTask = await Task.WhenAny(protocolTask, cancellationTask, absoluteDeadlineTask).ConfigureAwait(false);
        if (firstTask == absoluteDeadlineTask)
        {
            return await StopForAbsoluteDeadlineAsync(
                process,
                jobWasDispatched: true,
                protocolTask).ConfigureAwait(false);
        }

        if (firstTask == cancellationTask)
        {
            // Cancellation is cooperative: the child is asked on stdin to cancel and is expected
            // to emit its own Cancelled result. Even this write is bounded by the absolute
            // deadline.
            dispatchTask = SendCancelAsync(process);
            if (await Task.WhenAny(
                    dispatchTask,
                    absoluteDeadlineTask).ConfigureAwait(false) == absoluteDeadlineTask)
            {
                return await StopForAbsoluteDeadlineAsync(
                    process,
                    jobWasDispatched: true,
                    protocolTask,
                    dispatchTask).ConfigureAwait(false);
            }

            // SendCancelAsync swallows write errors, so this await does not throw when the child
            // has already exited.
            await dispatchTask.ConfigureAwait(false);

            // Five-second grace window for the terminal event after a cancel request; the absolute
            // deadline still applies if it expires first.
            var finalTask = await Task.WhenAny(
                protocolTask,
                Task.Delay(TimeSpan.FromSeconds(5)),
                absoluteDeadlineTask).ConfigureAwait(false);
            if (finalTask == absoluteDeadlineTask)
            {
                return await StopForAbsoluteDeadlineAsync(
                    process,
                    jobWasDispatched: true,
                    protocolTask).ConfigureAwait(false);
            }

            // The grace window expired without a result, so the child's state after cancellation
            // is unknown. It is killed and recovery is reported.
            if (finalTask != protocolTask)
            {
                TryKill(process);
                var terminationConfirmed = await DrainAfterKillAsync(process, protocolTask).ConfigureAwait(false);
                return RecoveryAfterCrash(
                    terminationConfirmed
                        ? "Firmware Updater did not provide a safe terminal result after cancellation."
                        : "Firmware Updater did not stop after cancellation.",
                    terminationConfirmed);
            }
        }

        // protocolTask has completed on every path reaching this line. FinishProtocolTaskAsync
        // turns a faulted reader, such as an inactivity timeout, into a recovery result.
        return await FinishProtocolTaskAsync(process, protocolTask).ConfigureAwait(false);
    }

    private static async Task DispatchRequestAsync(
        Process process,
        FirmwareUpdaterProcessRequest request)
    {
        // The request is serialized without indentation, and JSON escapes newlines inside strings,
        // so it always fits on the single line the child reads.
        await process.StandardInput
            .WriteLineAsync(JsonSerializer.Serialize(request, JsonOptions))
            .ConfigureAwait(false);
        // Redirected stdin is buffered, so the line may not reach the child until it is flushed.
        await process.StandardInput.FlushAsync().ConfigureAwait(false);
    }

    private static async Task SendCancelAsync(Process process)
    {
        try
        {
            // The cancel command is plain text on stdin, not a JSON message.
            await process.StandardInput.WriteLineAsync("cancel").ConfigureAwait(false);
            await process.StandardInput.FlushAsync().ConfigureAwait(false);
        }
        catch (IOException)
        {
            // The child may have finished between observing cancellation and
            // trying to request its own safe cancellation state.
        }
        catch (ObjectDisposedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }


    /// <summary>
    /// Used by every deadline branch. It kills the tree, waits up to two seconds for exit and the
    /// given tasks, and words the message by whether the request is known to have been delivered.
    /// The result is always RecoveryRequired, with PortReleaseSafe set to confirmed exit.
    /// </summary>
    private async Task<FirmwareUpdateResult> StopForAbsoluteDeadlineAsync(
        Process process,
        bool jobWasDispatched,
        params Task[] relatedTasks)
    {
        TryKill(process);
        var terminationConfirmed = await DrainAfterKillAsync(process, relatedTasks).ConfigureAwait(false);
        var phase = jobWasDispatched
            ? "after the job was dispatched"
            : "while job dispatch was still in progress and receipt by the child was uncertain";
        return RecoveryAfterCrash(
            terminationConfirmed
                ? $"Firmware Updater exceeded its absolute execution deadline of " +
                    $"{_absoluteProcessDeadline} {phase} and was terminated."
                : $"Firmware Updater exceeded its absolute execution deadline of " +
                    $"{_absoluteProcessDeadline} {phase}; process-tree " +
                    "termination could not be confirmed.",
            terminationConfirmed);
    }

    private static Task<FirmwareUpdateResult> AwaitProtocolResultAsync(
        ProtocolReader reader)
    {
        return reader.ReadToEndAsync();
    }

    private static async Task<FirmwareUpdateResult> FinishProtocolTaskAsync(
        Process process,
        Task<FirmwareUpdateResult> protocolTask)
    {
        try
        {
            return await protocolTask.ConfigureAwait(false);
        }
        catch (Exception error)
        {
            // A faulted reader may leave the child alive, so it is killed and drained. Passing
            // protocolTask to the drain again is harmless because ObserveTaskAsync swallows its
            // exception.
            TryKill(process);
            var terminationConfirmed = await DrainAfterKillAsync(process, protocolTask).ConfigureAwait(false);
            return ProtocolFailureAfterChildStart(error, terminationConfirmed);
        }
    }

    /// <summary>
    /// The wording differs only by whether exit was confirmed, and the same flag becomes
    /// PortReleaseSafe.
    /// </summary>
    private static FirmwareUpdateResult ProtocolFailureAfterChildStart(
        Exception error,
        bool terminationConfirmed)
    {
        return RecoveryAfterCrash(
            terminationConfirmed
                ? $"Firmware Updater communication failed: {error.Message}. The child process was terminated."
                : $"Firmware Updater communication failed: {error.Message}. " +
                    "Child process-tree termination could not be confirmed.",
            terminationConfirmed);
    }

    private static ProcessStartInfo CreateStartInfo(FirmwareUpdaterLaunch launch)
    {
        // UseShellExecute must be false for redirection. The stdout decoder throws on invalid
        // bytes. A malformed UTF-8 sequence therefore faults ReadLineAsync, then the reader task,
        // and ends in ProtocolFailureAfterChildStart rather than being silently replaced.
        var startInfo = new ProcessStartInfo
        {
            FileName = launch.FileName,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = new UTF8Encoding(false, true),
            CreateNoWindow = true,
        };

        // ArgumentList passes each entry separately, so no quoting is needed. The worker flag
        // always comes last; launch arguments "a" and "b" become a, b, then the flag.
        foreach (var argument in launch.Arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        startInfo.ArgumentList.Add(FirmwareUpdaterProcessProtocol.WorkerArgument);
        return startInfo;
    }

    /// <summary>
    /// portReleaseSafe defaults to true, which the reader relies on when the child has already
    /// exited on its own.
    /// </summary>
    private static FirmwareUpdateResult RecoveryAfterCrash(
        string reason,
        bool portReleaseSafe = true)
    {
        return new FirmwareUpdateResult(
            FirmwareUpdateOutcome.RecoveryRequired,
            FirmwareUpdateState.Recovery,
            $"{reason} {FirmwareUpdateEngine.RecoveryInstructions}",
            PortReleaseSafe: portReleaseSafe);
    }

    /// <summary>
    /// Killing the entire tree also ends descendant processes. Both exceptions are swallowed
    /// because the process may exit between the check and the kill, or the kill may be refused;
    /// callers learn the real state from DrainAfterKillAsync.
    /// </summary>
    private static void TryKill(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
        }
        catch (InvalidOperationException)
        {
        }
        catch (Win32Exception)
        {
        }
    }

    /// <summary>
    /// Each task is wrapped by ObserveTaskAsync so faults cannot escape. WhenAll is bounded by
    /// ProcessTerminationTimeout, after which HasExited alone gives the answer. Related tasks are
    /// included so that pipe readers can finish once the kill closes the streams.
    /// </summary>
    private static async Task<bool> DrainAfterKillAsync(
        Process process,
        params Task[] relatedTasks)
    {
        Task processExit;
        try
        {
            // If WaitForExitAsync throws, exit is not awaited and HasExited decides the result
            // below.
            processExit = process.WaitForExitAsync();
        }
        catch
        {
            processExit = Task.CompletedTask;
        }

        var waitTasks = new Task[relatedTasks.Length + 1];
        waitTasks[0] = ObserveTaskAsync(processExit);
        for (var index = 0; index < relatedTasks.Length; index++)
        {
            waitTasks[index + 1] = ObserveTaskAsync(relatedTasks[index]);
        }

        try
        {
            await Task.WhenAll(waitTasks)
                .WaitAsync(ProcessTerminationTimeout)
                .ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // Callers treat unconfirmed termination as uncertain recovery.
        }

        try
        {
            // If HasExited cannot be read, exit is treated as unconfirmed.
            return process.HasExited;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch (Win32Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Swallows any fault or cancellation of the awaited task, so it completes normally in every
    /// case.
    /// </summary>
    internal static async Task ObserveTaskAsync(Task task)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch
        {
            // A confirmed process exit is the reliable signal that the port is
            // no longer held by this child. The caller already holds the
            // actionable protocol or timeout failure.
        }
    }

    /// <summary>
    /// Consumes one run's stdout and stderr and produces its result; all of its state belongs to
    /// that single run.
    /// </summary>
    private sealed class ProtocolReader
    {
        private readonly Process _process;
        private readonly IProgress<FirmwareUpdateProgress>? _progress;
        private readonly FirmwarePackageApproval _approvedPackage;
        private readonly TimeSpan _inactivityTimeout;
        /// <summary>
        /// Holds the latest valid result event. A later result line replaces an earlier one, and
        /// progress lines may still follow it.
        /// </summary>
        private FirmwareUpdaterProcessEvent? _terminal;
        /// <summary>
        /// Set only when the stderr reader reaches end of stream, and capped at 4096 characters.
        /// </summary>
        private string _standardError = string.Empty;

        public ProtocolReader(
            Process process,
            IProgress<FirmwareUpdateProgress>? progress,
            FirmwarePackageApproval approvedPackage,
            TimeSpan inactivityTimeout)
        {
            _process = process;
            _progress = progress;
            _approvedPackage = approvedPackage;
            _inactivityTimeout = inactivityTimeout;
        }

        /// <summary>
        /// Once a state at or past erase is seen, only a Completed or RecoveryRequired outcome is
        /// accepted. TerminationUnconfirmed records a kill whose exit could not be confirmed.
        /// </summary>
        public bool DestructivePhaseStarted { get; private set; }
        public bool TerminationUnconfirmed { get; private set; }
        public bool SafetyUncertain => DestructivePhaseStarted || TerminationUnconfirmed;

        public async Task<FirmwareUpdateResult> ReadToEndAsync()
        {
            // Stderr is read concurrently so that the child cannot block on a full stderr pipe
            // while stdout is being read.
            var errorTask = ReadStandardErrorAsync();
            var lastActivityTimestamp = Stopwatch.GetTimestamp();
            while (true)
            {
                // WaitAsync only stops waiting and does not cancel the read. After a timeout,
                // readTask is therefore handed to the drain so it can finish as the pipe closes.
                var readTask = _process.StandardOutput.ReadLineAsync();
                string? line;
                try
                {
                    // The timeout is the time left since the last valid event, not a per-line
                    // limit. With 45 seconds and the last event 30 seconds ago, this wait gets 15
                    // seconds.
                    line = await readTask
                        .WaitAsync(RemainingInactivity(lastActivityTimestamp))
                        .ConfigureAwait(false);
                }
                catch (TimeoutException error)
                {
                    TryKill(_process);
                    if (!await DrainAfterKillAsync(_process, readTask, errorTask).ConfigureAwait(false))
                    {
                        TerminationUnconfirmed = true;
                    }
                    // Thrown rather than returned; FinishProtocolTaskAsync converts it into a
                    // recovery result.
                    throw InactivityException(error);
                }

                // Null means stdout closed, so the loop ends and the exit checks below decide the
                // result.
                if (line is null)
                {
                    break;
                }

                FirmwareUpdaterProcessEvent message;
                try
                {
                    // A line containing only null deserializes to null and is treated like
                    // malformed JSON.
                    message = JsonSerializer.Deserialize<FirmwareUpdaterProcessEvent>(
                                  line,
                                  JsonOptions) ??
                              throw new JsonException("Empty updater event.");
                }
                catch (JsonException error)
                {
                    TryKill(_process);
                    if (!await DrainAfterKillAsync(_process, errorTask).ConfigureAwait(false)) TerminationUnconfirmed = true;
                    return InvalidProtocolResult(error);
                }

                if (message.Kind == FirmwareUpdaterProcessProtocol.ProgressKind)
                {
                    // Enum.IsDefined rejects numeric values that lie outside the enum, which the
                    // string enum converter otherwise accepts from integer input.
                    if (message.State is not { } progressState ||
                        !Enum.IsDefined(progressState))
                    {
                        var error = new JsonException(
                            "A progress event must contain a recognized firmware update state.");
                        TryKill(_process);
                        if (!await DrainAfterKillAsync(_process, errorTask).ConfigureAwait(false))
                        {
                            TerminationUnconfirmed = true;
                        }

                        return InvalidProtocolResult(error);
                    }

                    // Only validated events reset the inactivity timer, since every invalid line
                    // ends the run.
                    lastActivityTimestamp = Stopwatch.GetTimestamp();
                    if (IsDestructiveOrLater(progressState))
                    {
                        DestructivePhaseStarted = true;
                    }
                    Report(
                        _progress,
                        new FirmwareUpdateProgress(
                            progressState,
                            message.CompletedBytes,
                            message.TotalBytes,
                            message.Message));
                    continue;
                }

                // A result event does not end the loop. Reading continues until stdout closes, so
                // the exit code can be checked against it.
                if (message.Kind == FirmwareUpdaterProcessProtocol.ResultKind)
                {
                    if (message.State is not { } resultState ||
                        !Enum.IsDefined(resultState) ||
                        message.Outcome is not { } outcome ||
                        !Enum.IsDefined(outcome))
                    {
                        var error = new JsonException(
                            "A result event must contain a recognized state and outcome.");
                        TryKill(_process);
                        if (!await DrainAfterKillAsync(_process, errorTask).ConfigureAwait(false))
                        {
                            TerminationUnconfirmed = true;
                        }

                        return InvalidProtocolResult(error);
                    }

                    lastActivityTimestamp = Stopwatch.GetTimestamp();
                    _terminal = message;
                    continue;
                }

                {
                    // Any other kind, including a missing one, ends the run as an invalid protocol
                    // message.
                    var error = new JsonException("The updater event kind is missing or unknown.");
                    TryKill(_process);
                    if (!await DrainAfterKillAsync(_process, errorTask).ConfigureAwait(false))
                    {
                        TerminationUnconfirmed = true;
                    }

                    return InvalidProtocolResult(error);
                }
            }

            // After stdout closes, waits for both exit and stderr within the remaining inactivity
            // window, so ExitCode and _standardError are ready.
            var processCompletion = Task.WhenAll(_process.WaitForExitAsync(), errorTask);
            try
            {
                await processCompletion
                    .WaitAsync(RemainingInactivity(lastActivityTimestamp))
                    .ConfigureAwait(false);
            }
            catch (TimeoutException error)
            {
                TryKill(_process);
                if (!await DrainAfterKillAsync(_process, processCompletion).ConfigureAwait(false))
                {
                    TerminationUnconfirmed = true;
                }
                throw InactivityException(error);
            }

            // The state must match the outcome, and Completed must report a package equal to the
            // approved one. After a destructive phase, Failed or Cancelled are not trusted. The
            // exit code must match, though Failed may also use the startup-failure code. Progress
            // Program followed by a Cancelled result is therefore rejected.
            if (_terminal?.Outcome is { } terminalOutcome &&
                _terminal.State is { } outcomeState &&
                outcomeState == ExpectedTerminalState(terminalOutcome) &&
                (terminalOutcome != FirmwareUpdateOutcome.Completed ||
                    _terminal.VerifiedPackage == _approvedPackage) &&
                (DestructivePhaseStarted == false ||
                    terminalOutcome == FirmwareUpdateOutcome.Completed ||
                    terminalOutcome == FirmwareUpdateOutcome.RecoveryRequired) &&
                (_process.ExitCode == FirmwareUpdaterProcessProtocol.ExitCode(terminalOutcome) ||
                    (terminalOutcome == FirmwareUpdateOutcome.Failed &&
                    _process.ExitCode == FirmwareUpdaterProcessProtocol.StartupFailureExitCode)))
            {
                return new FirmwareUpdateResult(
                    terminalOutcome,
                    outcomeState,
                    _terminal.Message ?? $"Firmware update ended as {terminalOutcome}.",
                    VerifiedPackage: _terminal.VerifiedPackage,
                    PortReleaseSafe: true);
            }

            // Everything else, including a run with no result event, becomes recovery with the
            // exit code and up to 4096 characters of stderr on one line.
            var exitReason = string.IsNullOrWhiteSpace(_standardError)
                ? $"exit code {_process.ExitCode}"
                : $"exit code {_process.ExitCode}: {_standardError}";
            return RecoveryAfterCrash($"Firmware Updater stopped unexpectedly ({exitReason}).");
        }

        private static FirmwareUpdateState ExpectedTerminalState(FirmwareUpdateOutcome outcome) =>
            outcome switch
            {
                FirmwareUpdateOutcome.Completed => FirmwareUpdateState.Completed,
                FirmwareUpdateOutcome.Failed => FirmwareUpdateState.Failed,
                FirmwareUpdateOutcome.RecoveryRequired => FirmwareUpdateState.Recovery,
                FirmwareUpdateOutcome.Cancelled => FirmwareUpdateState.Cancelled,
                _ => FirmwareUpdateState.Failed,
            };

        /// <summary>
        /// Clamps at zero so that WaitAsync times out at once instead of receiving a negative span,
        /// which it would reject.
        /// </summary>
        private TimeSpan RemainingInactivity(long lastActivityTimestamp)
        {
            var elapsed = Stopwatch.GetElapsedTime(lastActivityTimestamp);
            return elapsed >= _inactivityTimeout
                ? TimeSpan.Zero
                : _inactivityTimeout - elapsed;
        }

        private TimeoutException InactivityException(TimeoutException error)
        {
            return new TimeoutException(
                $"Firmware Updater became unresponsive: no valid protocol activity " +
                $"was received for {_inactivityTimeout}.",
                error);
        }

        /// <summary>
        /// PortReleaseSafe reflects TerminationUnconfirmed, which each caller sets just before
        /// calling this, after draining.
        /// </summary>
        private FirmwareUpdateResult InvalidProtocolResult(JsonException error)
        {
            return new FirmwareUpdateResult(
                FirmwareUpdateOutcome.RecoveryRequired,
                FirmwareUpdateState.Recovery,
                $"Firmware Updater emitted an invalid protocol message after " +
                $"the job was dispatched: {error.Message} " +
                FirmwareUpdateEngine.RecoveryInstructions,
                error,
                PortReleaseSafe: !TerminationUnconfirmed);
        }

        private async Task ReadStandardErrorAsync()
        {
            // Reads in 512-character chunks and keeps only the first 4096 characters, but
            // continues to end of stream so the child's stderr pipe never fills.
            var buffer = new char[512];
            var value = new StringBuilder();
            while (true)
            {
                var count = await _process.StandardError
                    .ReadAsync(buffer.AsMemory())
                    .ConfigureAwait(false);
                if (count == 0)
                {
                    break;
                }

                // With 4000 characters already kept and 512 read, 96 are appended; after that,
                // chunks are read and discarded.
                var remaining = 4096 - value.Length;
                if (remaining > 0)
                {
                    value.Append(buffer, 0, Math.Min(count, remaining));
                }
            }

            _standardError = value.ToString().ReplaceLineEndings(" ").Trim();
        }

        /// <summary>
        /// Completed and Recovery are included, so a run that reports either as progress also
        /// counts as past the destructive point.
        /// </summary>
        private static bool IsDestructiveOrLater(FirmwareUpdateState state) =>
            state is FirmwareUpdateState.EraseInternalFlash or
                FirmwareUpdateState.Program or
                FirmwareUpdateState.ReadBack or
                FirmwareUpdateState.Verify or
                FirmwareUpdateState.BootApplication or
                FirmwareUpdateState.Completed or
                FirmwareUpdateState.Recovery;

        private static void Report(
            IProgress<FirmwareUpdateProgress>? progress,
            FirmwareUpdateProgress value)
        {
            try
            {
                progress?.Report(value);
            }
            catch
            {
                // Progress implementations are supplied by callers. A faulty UI
                // progress handler must not mask or reclassify a child job.
            }
        }

    }
}
