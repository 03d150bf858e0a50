/*
 * Runs a complete firmware update over a serial bootloader session as one fixed sequence: validate
 * the package and its approval, acquire the port, enter the ROM bootloader, check the MCU id,
 * erase internal flash, program a word-padded image in 256-byte blocks, read the unpadded image
 * back into a SHA-256 hash, compare it with the package hash, then boot the application. Every
 * device call goes through WithTimeoutAsync, which joins the caller's token with a per-stage timer
 * and gives the driver a short grace period to react to cancellation. RunAsync keeps two flags,
 * romEntryStarted and destructivePhaseStarted, to choose the outcome. Failures before erase end as
 * Failed or Cancelled after an attempt to boot the application again, while anything from erase
 * onward ends as RecoveryRequired.
 */
using System.Security.Cryptography;

namespace QuavaNor.DraroDex.FirmwareUpdate.Core;

/// <summary>
/// RunAsync validates PackageSource first and only then rejects a null ApprovedPackage with
/// FirmwarePackageValidationException, still before any port is acquired.
/// </summary>
public sealed record FirmwareUpdateRequest(
    string PortName,
    FirmwarePackageSource PackageSource,
    FirmwarePackageApproval? ApprovedPackage);

/// <summary>
/// Per-call limits for each bootloader stage; ProgramBlock and ReadBlock bound each 256-byte block
/// separately, not the whole image.
/// </summary>
public sealed record FirmwareUpdateTimeouts
{
    public TimeSpan AcquirePort { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan EnterRomBootloader { get; init; } = TimeSpan.FromSeconds(3);
    public TimeSpan IdentifyMcu { get; init; } = TimeSpan.FromSeconds(2);
    public TimeSpan EraseInternalFlash { get; init; } = TimeSpan.FromSeconds(35);
    public TimeSpan ProgramBlock { get; init; } = TimeSpan.FromSeconds(3);
    public TimeSpan ReadBlock { get; init; } = TimeSpan.FromSeconds(3);
    public TimeSpan BootApplication { get; init; } = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Throws ArgumentOutOfRangeException naming the first property that is zero, negative or
    /// infinite; the constructor calls it, so an engine is never built with such a limit.
    /// </summary>
    internal void Validate()
    {
        foreach (var (name, value) in new[]
        {
            (nameof(AcquirePort), AcquirePort),
            (nameof(EnterRomBootloader), EnterRomBootloader),
            (nameof(IdentifyMcu), IdentifyMcu),
            (nameof(EraseInternalFlash), EraseInternalFlash),
            (nameof(ProgramBlock), ProgramBlock),
            (nameof(ReadBlock), ReadBlock),
            (nameof(BootApplication), BootApplication),
        })
        {
            if (value <= TimeSpan.Zero || value == Timeout.InfiniteTimeSpan)
            {
                throw new ArgumentOutOfRangeException(
                    name,
                    "Firmware update timeouts must be finite and positive.");
            }
        }
    }
}

public sealed class FirmwareUpdateEngine
{
    /// <summary>
    /// Block size for both programming and read-back; a 1000-byte image is sent as blocks at
    /// offsets 0, 256, 512 and 768, and the last block is 232 bytes long.
    /// </summary>
    public const int TransferBlockSize = 256;
    /// <summary>
    /// How long ObserveDriverCancellationAsync waits for a cancelled or timed-out device call to
    /// settle before giving up on it.
    /// </summary>
    private static readonly TimeSpan DriverCancellationGrace =
        TimeSpan.FromSeconds(1);
    /// <summary>
    /// Appended to the reason in every RecoveryRequired result and in the matching Recovery
    /// progress detail.
    /// </summary>
    public const string RecoveryInstructions =
        "The firmware may be incomplete. Reconnect USB, select recovery mode and retry " +
        "the complete, signed package. Do not disconnect power or USB during recovery.";

    private readonly IFirmwarePackageValidator _packageValidator;
    private readonly IFirmwareBootloaderPortFactory _portFactory;
    private readonly FirmwareUpdateTimeouts _timeouts;

    public FirmwareUpdateEngine(
        IFirmwarePackageValidator packageValidator,
        IFirmwareBootloaderPortFactory portFactory,
        FirmwareUpdateTimeouts? timeouts = null)
    {
        _packageValidator = packageValidator
            ?? throw new ArgumentNullException(nameof(packageValidator));
        _portFactory = portFactory
            ?? throw new ArgumentNullException(nameof(portFactory));
        // A null argument selects the default limits, which pass Validate.
        _timeouts = timeouts ?? new FirmwareUpdateTimeouts();
        _timeouts.Validate();
    }

    /// <summary>
    /// Only a null request or a blank port name throw from here; validation, device, timeout and
    /// cancellation errors are all turned into a FirmwareUpdateResult by the handlers at the end of
    /// the method.
    /// </summary>
    public async Task<FirmwareUpdateResult> RunAsync(
        FirmwareUpdateRequest request,
        IProgress<FirmwareUpdateProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.PortName))
        {
            throw new ArgumentException("A serial port name is required.", nameof(request));
        }

        // Set just before the erase call, so a failure or timeout during erase itself already
        // counts as destructive and leads to Recovery.
        bool destructivePhaseStarted = false;
        // Set before the ROM entry call, so a timeout partway through entering ROM still triggers
        // the attempt to boot the application again.
        bool romEntryStarted = false;
        // Holds a failed attempt to restart the application, so the outer handlers can return
        // Recovery instead of Failed or Cancelled.
        Exception? applicationRestoreError = null;

        try
        {
            Report(progress, FirmwareUpdateState.ValidatePackage);
            var package = await _packageValidator
                .ValidateAsync(request.PackageSource, cancellationToken)
                .ConfigureAwait(false);

            if (request.ApprovedPackage is null)
            {
                throw new FirmwarePackageValidationException(
                    "An immutable firmware package approval is required.");
            }

            // The approval is compared with the validated package before the port is touched, so a
            // mismatch ends as Failed with no device access.
            request.ApprovedPackage.EnsureMatches(package);

            Report(progress, FirmwareUpdateState.AcquirePort);
            // The session is disposed by the await using below only after the inner catch has
            // finished any restore attempt, so the restore still has an open session.
            var session = await WithTimeoutAsync(
                    token => _portFactory.AcquireAsync(request.PortName, token),
                    _timeouts.AcquirePort,
                    FirmwareUpdateState.AcquirePort,
                    cancellationToken)
                .ConfigureAwait(false);

            await using (session.ConfigureAwait(false))
            {
                try
                {
                    Report(progress, FirmwareUpdateState.EnterRomBootloader);
                    romEntryStarted = true;
                    await WithTimeoutAsync(
                            session.EnterRomBootloaderAsync,
                            _timeouts.EnterRomBootloader,
                            FirmwareUpdateState.EnterRomBootloader,
                            cancellationToken)
                        .ConfigureAwait(false);

                    Report(progress, FirmwareUpdateState.IdentifyMcu);
                    var mcuId = await WithTimeoutAsync(
                            session.IdentifyMcuAsync,
                            _timeouts.IdentifyMcu,
                            FirmwareUpdateState.IdentifyMcu,
                            cancellationToken)
                        .ConfigureAwait(false);
                    // A mismatch throws while destructivePhaseStarted is still false, so the inner
                    // catch tries to boot the application and the run ends as Failed rather than
                    // Recovery.
                    if (mcuId != package.ExpectedMcuId)
                    {
                        throw new InvalidOperationException(
                            $"Unexpected MCU 0x{mcuId:X4}; expected 0x{package.ExpectedMcuId:X4}. " +
                            "Refusing to erase.");
                    }

                    destructivePhaseStarted = true;
                    Report(progress, FirmwareUpdateState.EraseInternalFlash);
                    await WithTimeoutAsync(
                            session.EraseInternalFlashAsync,
                            _timeouts.EraseInternalFlash,
                            FirmwareUpdateState.EraseInternalFlash,
                            cancellationToken)
                        .ConfigureAwait(false);

                    // The padded image is what gets programmed, but read-back below uses
                    // package.Image.Length, so the 0xFF fill bytes are written and never hashed.
                    var paddedImage = PadToWord(package.Image.Span);
                    Report(progress, FirmwareUpdateState.Program, 0, paddedImage.Length);
                    // For a padded length of 1004 the blocks start at 0, 256, 512 and 768, and the
                    // last one is 236 bytes long.
                    for (int offset = 0; offset < paddedImage.Length; offset += TransferBlockSize)
                    {
                        // Cancellation is checked between blocks as well as inside each call
                        // through the token passed to WithTimeoutAsync.
                        cancellationToken.ThrowIfCancellationRequested();
                        int length = Math.Min(TransferBlockSize, paddedImage.Length - offset);
                        await WithTimeoutAsync(
                                token => session.ProgramInternalFlashAsync(
                                    package.FlashAddress + checked((uint)offset),
                                    paddedImage.AsMemory(offset, length),
                                    token),
                                _timeouts.ProgramBlock,
                                FirmwareUpdateState.Program,
                                cancellationToken,
                                $"address=0x{package.FlashAddress + checked((uint)offset):X8} length={length}")
                            .ConfigureAwait(false);
                        Report(progress, FirmwareUpdateState.Program, offset + length, paddedImage.Length);
                    }

                    // An incremental hash means the read-back bytes are consumed block by block
                    // instead of being collected into one buffer.
                    using var readBackHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    Report(progress, FirmwareUpdateState.ReadBack, 0, package.Image.Length);
                    for (int offset = 0; offset < package.Image.Length; offset += TransferBlockSize)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        int length = Math.Min(TransferBlockSize, package.Image.Length - offset);
                        var readBack = await WithTimeoutAsync(
                                token => session.ReadInternalFlashAsync(
                                    package.FlashAddress + checked((uint)offset),
                                    length,
                                    token),
                                _timeouts.ReadBlock,
                                FirmwareUpdateState.ReadBack,
                                cancellationToken,
                                $"address=0x{package.FlashAddress + checked((uint)offset):X8} length={length}")
                            .ConfigureAwait(false);
                        // A short or long read throws; because the flash is already erased, this
                        // ends as Recovery.
                        if (readBack.Length != length)
                        {
                            throw new InvalidDataException(
                                $"Flash read-back returned {readBack.Length} bytes; expected {length}.");
                        }
                        readBackHash.AppendData(readBack.Span);
                        Report(progress, FirmwareUpdateState.ReadBack, offset + length, package.Image.Length);
                    }

                    Report(progress, FirmwareUpdateState.Verify);
                    var actualHash = readBackHash.GetHashAndReset();
                    // FixedTimeEquals returns false when the lengths differ, and a package hash
                    // that is not valid hex makes Convert.FromHexString throw; after erase, both
                    // of these lead to Recovery.
                    if (!CryptographicOperations.FixedTimeEquals(
                            Convert.FromHexString(package.ImageSha256),
                            actualHash))
                    {
                        throw new InvalidDataException(
                            $"Flash read-back SHA-256 mismatch: expected={package.ImageSha256} " +
                            $"actual={Convert.ToHexStringLower(actualHash)}.");
                    }

                    // A failed or timed-out boot also happens after erase, so it leads to Recovery
                    // even though the image was verified.
                    Report(progress, FirmwareUpdateState.BootApplication);
                    await WithTimeoutAsync(
                            session.BootApplicationAsync,
                            _timeouts.BootApplication,
                            FirmwareUpdateState.BootApplication,
                            cancellationToken)
                        .ConfigureAwait(false);
                }
                catch
                {
                    // Before erase, a managed exception must not strand the MCU in ROM
                    // under normal application-slot protection. Destructive phases and
                    // cancellation still require recovery below.
                    if (romEntryStarted && !destructivePhaseStarted)
                    {
                        // CancellationToken.None lets the restore run even after the caller
                        // cancelled, bounded only by the BootApplication timeout; its error is
                        // stored rather than thrown so the original exception is the one rethrown.
                        applicationRestoreError = await TryRestoreApplicationAsync(session)
                            .ConfigureAwait(false);
                    }

                    // Rethrowing keeps the original exception, so the outer handlers classify it
                    // by type and by the two flags.
                    throw;
                }
            }

            // Reached only after the session is disposed; an exception from disposal reaches the
            // outer handlers with destructivePhaseStarted set and yields Recovery.
            Report(progress, FirmwareUpdateState.Completed);
            return new FirmwareUpdateResult(
                FirmwareUpdateOutcome.Completed,
                FirmwareUpdateState.Completed,
                "Firmware was programmed, fully read back, verified and booted.",
                Error: null,
                VerifiedPackage: package.Approval);
        }
        catch (OperationCanceledException error) when (cancellationToken.IsCancellationRequested)
        {
            // The filter requires the caller's own token to be cancelled; an
            // OperationCanceledException from any other source falls through to the general
            // handler and ends as Failed.
            if (destructivePhaseStarted)
            {
                return Recovery(
                    progress,
                    "Firmware update was cancelled after erase began.",
                    error);
            }

            // The cancellation and the failed restart are kept together in one AggregateException
            // so neither is lost.
            if (applicationRestoreError is not null)
            {
                return Recovery(
                    progress,
                    "Firmware update was cancelled after entering ROM and application restart " +
                    "could not be confirmed.",
                    new AggregateException(error, applicationRestoreError));
            }

            Report(progress, FirmwareUpdateState.Cancelled);
            // Only a completed run carries the approval.
            return new FirmwareUpdateResult(
                FirmwareUpdateOutcome.Cancelled,
                FirmwareUpdateState.Cancelled,
                "Firmware update was cancelled before internal Flash erase began.",
                error,
                VerifiedPackage: null);
        }
        catch (Exception error)
        {
            // Timeouts arrive here as TimeoutException from WithTimeoutAsync and follow the same
            // order of checks: erase started, then restart not confirmed, then a plain failure.
            if (destructivePhaseStarted)
            {
                return Recovery(
                    progress,
                    "Firmware update failed after erase began.",
                    error);
            }

            if (applicationRestoreError is not null)
            {
                return Recovery(
                    progress,
                    "Firmware update failed after entering ROM and application restart " +
                    "could not be confirmed.",
                    new AggregateException(error, applicationRestoreError));
            }

            // The exception message is used both as the progress detail and as the result message.
            var message = error.Message;
            Report(progress, FirmwareUpdateState.Failed, detail: message);
            return new FirmwareUpdateResult(
                FirmwareUpdateOutcome.Failed,
                FirmwareUpdateState.Failed,
                message,
                error,
                VerifiedPackage: null);
        }
    }

    /// <summary>
    /// Returns null when the application boot call completes within its timeout, and otherwise
    /// returns the exception instead of throwing, so a restore failure cannot hide the error that
    /// caused it.
    /// </summary>
    private async Task<Exception?> TryRestoreApplicationAsync(
        IFirmwareBootloaderSession session)
    {
        try
        {
            await WithTimeoutAsync(
                    session.BootApplicationAsync,
                    _timeouts.BootApplication,
                    FirmwareUpdateState.BootApplication,
                    CancellationToken.None)
                .ConfigureAwait(false);
            return null;
        }
        catch (Exception error)
        {
            return error;
        }
    }

    /// <summary>
    /// Builds the shared RecoveryRequired result; VerifiedPackage is always null here, so the
    /// approval is never returned after an erase that did not complete.
    /// </summary>
    private static FirmwareUpdateResult Recovery(
        IProgress<FirmwareUpdateProgress>? progress,
        string reason,
        Exception error)
    {
        var detail = $"{reason} {RecoveryInstructions}";
        Report(progress, FirmwareUpdateState.Recovery, detail: detail);
        return new FirmwareUpdateResult(
            FirmwareUpdateOutcome.RecoveryRequired,
            FirmwareUpdateState.Recovery,
            detail,
            error,
            VerifiedPackage: null);
    }

    /// <summary>
    /// Rounds the length up to a multiple of 4 and fills the tail with 0xFF: length 10 gives 10
    /// &amp; 3 = 2, (4 - 2) &amp; 3 = 2, so 12 bytes, while length 12 gives (4 - 0) &amp; 3 = 0 and
    /// stays 12. An empty image gives an empty array, so the program loop does not run.
    /// </summary>
    private static byte[] PadToWord(ReadOnlySpan<byte> image)
    {
        int paddedLength = checked(image.Length + ((4 - (image.Length & 3)) & 3));
        // The uninitialized array is fully written, since the copy covers the image bytes and the
        // fill covers the rest.
        var padded = GC.AllocateUninitializedArray<byte>(paddedLength);
        image.CopyTo(padded);
        padded.AsSpan(image.Length).Fill(0xFF);
        return padded;
    }

    /// <summary>
    /// Passes a linked token to the operation that the caller or a timer after the timeout can
    /// cancel, and also bounds the wait with WaitAsync in case the operation ignores its token. A
    /// TimeoutException, or a cancellation caused by the timer and not by the caller, becomes a
    /// TimeoutException naming the stage and context. A cancellation by the caller is rethrown
    /// unchanged, and any other exception passes through as it is.
    /// </summary>
    private static async Task WithTimeoutAsync(
        Func<CancellationToken, Task> operation,
        TimeSpan timeout,
        FirmwareUpdateState stage,
        CancellationToken cancellationToken,
        string? operationContext = null)
    {
        // Disposed only after ObserveDriverCancellationAsync returns, so the driver's token stays
        // valid during the grace period.
        using var timeoutCancellation =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutCancellation.CancelAfter(timeout);
        var operationTask = operation(timeoutCancellation.Token);
        try
        {
            await operationTask
                .WaitAsync(timeout, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception error)
            when (error is TimeoutException ||
                  error is OperationCanceledException &&
                  !cancellationToken.IsCancellationRequested &&
                  timeoutCancellation.IsCancellationRequested)
        {
            // Cancels explicitly because WaitAsync can time out before the linked timer fires, and
            // the driver should see cancellation before the grace wait starts.
            await timeoutCancellation.CancelAsync().ConfigureAwait(false);
            await ObserveDriverCancellationAsync(operationTask).ConfigureAwait(false);
            throw new TimeoutException(
                $"Firmware update stage {stage}" +
                $"{(operationContext is null ? "" : " (" + operationContext + ")")} " +
                $"exceeded its {timeout} timeout.",
                error);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            await timeoutCancellation.CancelAsync().ConfigureAwait(false);
            await ObserveDriverCancellationAsync(operationTask).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Same timeout and cancellation handling as the non-generic overload, returning the
    /// operation's result when it finishes in time.
    /// </summary>
    private static async Task<T> WithTimeoutAsync<T>(
        Func<CancellationToken, Task<T>> operation,
        TimeSpan timeout,
        FirmwareUpdateState stage,
        CancellationToken cancellationToken,
        string? operationContext = null)
    {
        using var timeoutCancellation =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutCancellation.CancelAfter(timeout);
        var operationTask = operation(timeoutCancellation.Token);
        try
        {
            return await operationTask
                .WaitAsync(timeout, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception error)
            when (error is TimeoutException ||
                  error is OperationCanceledException &&
                  !cancellationToken.IsCancellationRequested &&
                  timeoutCancellation.IsCancellationRequested)
        {
            await timeoutCancellation.CancelAsync().ConfigureAwait(false);
            await ObserveDriverCancellationAsync(operationTask).ConfigureAwait(false);
            throw new TimeoutException(
                $"Firmware update stage {stage}" +
                $"{(operationContext is null ? "" : " (" + operationContext + ")")} " +
                $"exceeded its {timeout} timeout.",
                error);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            await timeoutCancellation.CancelAsync().ConfigureAwait(false);
            await ObserveDriverCancellationAsync(operationTask).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Waits at most DriverCancellationGrace for the operation to finish and swallows whatever it
    /// ends with, so the caller sees only the timeout or cancellation that started this wait; an
    /// operation still running after the grace period is no longer awaited.
    /// </summary>
    private static async Task ObserveDriverCancellationAsync(Task operationTask)
    {
        try
        {
            await operationTask.WaitAsync(DriverCancellationGrace).ConfigureAwait(false);
        }
        catch (Exception error)
            when (error is OperationCanceledException or TimeoutException)
        {
        }
        catch
        {
        }
    }

    /// <summary>
    /// Does nothing without a progress sink; byte counts stay 0 for stages that move no data, and
    /// the Program and ReadBack loops report cumulative bytes against the padded or unpadded total.
    /// </summary>
    private static void Report(
        IProgress<FirmwareUpdateProgress>? progress,
        FirmwareUpdateState state,
        long completedBytes = 0,
        long totalBytes = 0,
        string? detail = null)
    {
        if (progress is null)
        {
            return;
        }
        try
        {
            progress.Report(new FirmwareUpdateProgress(state, completedBytes, totalBytes, detail));
        }
        catch
        {
            // Progress delivery must not change the outcome of the flash stage.
        }
    }
}
