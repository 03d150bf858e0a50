/*
 * Runs one firmware update for a serial port from start to finish. It re-validates the approved
 * package, closes the operational Ethernet session and the USB service session, takes an exclusive
 * port lease and hands the port to an external updater process. It then verifies the result over
 * USB and again over the operational connection. RunAsync wraps RunCoreAsync so that the
 * in-progress flag on the Ethernet service is set for the whole run and cleared on every exit.
 * Each stage either returns a Failed result, restoring the earlier session where the port was
 * released, or moves on; when the updater's termination is unconfirmed, the lease is parked in a
 * locked quarantine list and no reconnect is tried.
 */
using QuavaNor.DraroDex.Application;
using QuavaNor.DraroDex.Domain;
using QuavaNor.DraroDex.FirmwareUpdate.Core;

namespace QuavaNor.DraroDex.FirmwareUpdate.Host;

/// <summary>
/// One instance keeps its quarantined leases for its lifetime, and runs on the same instance add to
/// that one list, which is why it is guarded by a lock.
/// </summary>
public sealed class FirmwareUpdateCoordinator : IFirmwareUpdateCoordinator
{
    /// <summary>
    /// Pause between postflight port-open attempts; with three attempts there are at most two
    /// pauses, 200 ms in all, taken from the postflight budget.
    /// </summary>
    private static readonly TimeSpan PostflightSnapshotRefreshDelay = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// Shares the single postflight timeout with the delay above.
    /// </summary>
    private const int MaximumPostflightPortOpenAttempts = 3;

    private readonly IFirmwareTrustProvider _trustProvider;
    private readonly IFirmwareUpdaterLaunchProvider _launchProvider;
    private readonly IFirmwareUpdaterProcessClient _processClient;
    private readonly IUsbConfigurationWorkflow _usbWorkflow;
    private readonly IUsbPortAccessArbiter _portAccessArbiter;
    private readonly IEthernetConnectionService _ethernetConnection;
    /// <summary>
    /// One span reused separately by each bounded stage: the Ethernet disconnect, the pre-handoff
    /// USB capture, the USB disconnect, the postflight read, the reconnect and the restore. Each
    /// stage gets the full span rather than a share of one budget.
    /// </summary>
    private readonly TimeSpan _versionVerificationTimeout;
    /// <summary>
    /// Lock object used only around _quarantinedPortLeases.
    /// </summary>
    private readonly object _portQuarantineGate;
    /// <summary>
    /// Leases for ports that an updater process may still hold. Keeping them here instead of
    /// disposing them leaves ownership with the firmware updater for the arbiter.
    /// </summary>
    private readonly List<IUsbPortAccessLease> _quarantinedPortLeases;

    public FirmwareUpdateCoordinator(
        IFirmwareTrustProvider trustProvider,
        IFirmwareUpdaterLaunchProvider launchProvider,
        IFirmwareUpdaterProcessClient processClient,
        IUsbConfigurationWorkflow usbWorkflow,
        IUsbPortAccessArbiter portAccessArbiter,
        IEthernetConnectionService ethernetConnection,
        TimeSpan? versionVerificationTimeout = null)
    {
        _trustProvider = trustProvider;
        _launchProvider = launchProvider;
        _processClient = processClient;
        _usbWorkflow = usbWorkflow;
        _portAccessArbiter = portAccessArbiter;
        _ethernetConnection = ethernetConnection;
        // A null argument selects 30 seconds for every stage listed above.
        _versionVerificationTimeout = versionVerificationTimeout ?? TimeSpan.FromSeconds(30);
        _portQuarantineGate = new object();
        _quarantinedPortLeases = new List<IUsbPortAccessLease>();
    }

    /// <summary>
    /// Readiness comes straight from the trust provider; this class adds no checks of its own.
    /// </summary>
    public bool IsReady => _trustProvider.IsConfigured;

    public string ReadinessMessage => _trustProvider.ReadinessMessage;

    public Task<FirmwarePackage> ValidatePackageAsync(FirmwarePackageSource source, CancellationToken cancellationToken = default)
    {
        // A new validator is requested from the trust provider on every call.
        return _trustProvider.CreateValidator().ValidateAsync(source, cancellationToken);
    }

    public async Task ValidateApprovedPackageAsync(
        FirmwarePackageSource source,
        FirmwarePackageApproval approvedPackage,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(approvedPackage);

        // Validates the source again from scratch, then lets the approval compare itself with the
        // fresh result; a mismatch surfaces as whatever EnsureMatches throws.
        FirmwarePackage currentPackage = await ValidatePackageAsync(source, cancellationToken).ConfigureAwait(false);
        approvedPackage.EnsureMatches(currentPackage);
    }

    public async Task<FirmwareUpdateCoordinatorResult> RunAsync(
        string portName,
        FirmwarePackageSource source,
        FirmwarePackageApproval approvedPackage,
        FirmwareUpdateDeviceBaseline? deviceBaseline,
        IProgress<FirmwareUpdateProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The operational connection reports the update for the whole run (the ASCOM setup's guard).
        _ethernetConnection.SetFirmwareUpdateInProgress(true);
        // The finally below clears the flag on every exit, including exceptions thrown by
        // RunCoreAsync's argument checks or its missing-lease check.
        try
        {
            return await RunCoreAsync(portName, source, approvedPackage, deviceBaseline, progress, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _ethernetConnection.SetFirmwareUpdateInProgress(false);
        }
    }

    private async Task<FirmwareUpdateCoordinatorResult> RunCoreAsync(
        string portName,
        FirmwarePackageSource source,
        FirmwarePackageApproval approvedPackage,
        FirmwareUpdateDeviceBaseline? deviceBaseline,
        IProgress<FirmwareUpdateProgress>? progress,
        CancellationToken cancellationToken)
    {
        // These checks run inside RunAsync's try, so the in-progress flag is already set when they
        // throw and is cleared by that finally.
        ArgumentException.ThrowIfNullOrWhiteSpace(portName);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(approvedPackage);

        // The checksum approval must still match the manifest immediately
        // before handoff. This closes the gap between pre-screening and execution.
        await ValidateApprovedPackageAsync(source, approvedPackage, cancellationToken).ConfigureAwait(false);

        // Recorded before disconnecting, so that later failure paths reopen only a session that
        // was open at the start; a session already Disconnected stays closed.
        bool shouldRestoreOperationalConnection = _ethernetConnection.Status.State != EthernetConnectionState.Disconnected;
        try
        {
            // WaitAsync bounds the wait by the shared timeout and the caller's token; if either
            // fires, the run stops with Failed before USB is touched.
            await _ethernetConnection.DisconnectAsync().WaitAsync(_versionVerificationTimeout, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Returned before any USB or port step, so no other state needs undoing on this path.
            return Failure($"The operational session could not be closed before firmware update: {ex.Message}", ex);
        }

        // With a baseline, the USB session is captured and closed in one step and must still match
        // what the user confirmed. Without one, which the attestation below calls recovery mode,
        // USB is only closed.
        if (deviceBaseline is not null)
        {
            CancellationTokenSource? handoffCancellation = null;
            Task<UsbConfigurationSnapshot>? disconnectTask = null;
            try
            {
                // The linked source ends the capture on either caller cancellation or the timeout.
                // Its token goes both to the workflow and to WaitAsync, so the operation and the
                // wait are cancelled together.
                handoffCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                handoffCancellation.CancelAfter(_versionVerificationTimeout);
                // USBService may absorb USBDevice timeouts and return a retained error snapshot.
                // The coordinator is the authority and requires a positively identified idle handle.
                disconnectTask = _usbWorkflow.CaptureAndDisconnectForFirmwareUpdateAsync(portName, handoffCancellation.Token);
                UsbConfigurationSnapshot handoffSnapshot = await disconnectTask.WaitAsync(handoffCancellation.Token).ConfigureAwait(false);
                FirmwareUpdateDeviceBaseline handoffBaseline = FirmwareUpdateDeviceBaseline.From(handoffSnapshot);
                // A mismatch is thrown rather than returned, so the catch below handles it like
                // any capture failure and restores the session.
                if (handoffBaseline != deviceBaseline)
                {
                    throw new InvalidOperationException(
                        "Device identity or EEPROM-backed GET_CONFIG values changed after confirmation.");
                }
            }
            catch (Exception ex)
            {
                // If the timeout or cancellation ended the wait while the capture was still
                // running, its eventual outcome is observed in the background, so a later fault
                // does not go unobserved.
                if (disconnectTask is not null && !disconnectTask.IsCompleted)
                {
                    _ = ObserveLateTaskAsync(disconnectTask);
                }

                // Reopens only if the session was open at the start; failures of the restore
                // itself are swallowed inside.
                await RestoreOperationalConnectionAsync(shouldRestoreOperationalConnection).ConfigureAwait(false);
                return Failure($"Final pre-update device verification failed before COM handoff: {ex.Message}", ex);
            }
            finally
            {
                // Disposed on every path, including the mismatch throw.
                handoffCancellation?.Dispose();
            }
        }
        else
        {
            try
            {
                // Unlike the capture path, this wait does not take the caller's token; only the
                // timeout bounds it.
                await DisconnectUsbBoundedAsync(_versionVerificationTimeout).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await RestoreOperationalConnectionAsync(shouldRestoreOperationalConnection).ConfigureAwait(false);
                return Failure($"USB SERVICE could not be closed before firmware update: {ex.Message}", ex);
            }
        }

        // When the arbiter refuses, it reports the current owner; that owner is only named in the
        // message and is not waited for.
        if (!_portAccessArbiter.TryAcquire(
            portName,
            UsbPortAccessOwner.FirmwareUpdater,
            out IUsbPortAccessLease? portLease,
            out UsbPortAccessOwner? blockingOwner))
        {
            await RestoreOperationalConnectionAsync(shouldRestoreOperationalConnection).ConfigureAwait(false);
            return Failure($"Serial port {portName} is still reserved by {blockingOwner}.", null);
        }

        // Throws instead of returning Failed, so no restore happens on this path; RunAsync still
        // clears the in-progress flag.
        if (portLease is null)
        {
            throw new InvalidOperationException("The firmware updater port arbiter did not return an ownership lease.");
        }

        // Stays in force when Resolve returns null, so no process starts and the run reports
        // Failed.
        FirmwareUpdateResult processResult = new(
            FirmwareUpdateOutcome.Failed,
            FirmwareUpdateState.Failed,
            "Firmware Updater launch was not resolved.");

        try
        {
            FirmwareUpdaterLaunch? launch = null;
            try
            {
                launch = _launchProvider.Resolve();
            }
            catch (Exception ex)
            {
                // Like the default above, this result passes no PortReleaseSafe argument, unlike
                // the results after a process start, which all pass false.
                processResult = new FirmwareUpdateResult(
                    FirmwareUpdateOutcome.Failed,
                    FirmwareUpdateState.Failed,
                    $"Firmware Updater could not be launched: {ex.Message}",
                    ex);
            }

            if (launch is not null)
            {
                // Pessimistic value in place as soon as a launch exists. Each catch below replaces
                // it with an equally unsafe result, so only a result returned by the process
                // client can mark the port safe to release.
                processResult = new FirmwareUpdateResult(
                    FirmwareUpdateOutcome.RecoveryRequired,
                    FirmwareUpdateState.Recovery,
                    "Firmware Updater state is unknown after its process was started. The firmware may be incomplete. Reconnect USB, select recovery mode and retry the complete, signed package. Do not disconnect power or USB during recovery.",
                    PortReleaseSafe: false);
                try
                {
                    processResult = await _processClient
                        .RunAsync(
                            launch,
                            new FirmwareUpdaterProcessRequest(portName, source, approvedPackage),
                            progress,
                            cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException ex) when (cancellationToken.IsCancellationRequested)
                {
                    // Counted as Cancelled only when the caller's token asked for it; an
                    // OperationCanceledException from any other source falls to the general catch
                    // and becomes RecoveryRequired.
                    processResult = new FirmwareUpdateResult(
                        FirmwareUpdateOutcome.Cancelled,
                        FirmwareUpdateState.Cancelled,
                        "Firmware update cancellation escaped the updater process boundary before process termination was confirmed.",
                        ex,
                        PortReleaseSafe: false);
                }
                catch (Exception ex)
                {
                    processResult = new FirmwareUpdateResult(
                        FirmwareUpdateOutcome.RecoveryRequired,
                        FirmwareUpdateState.Recovery,
                        $"Firmware Updater state is unknown after its process was started: {ex.Message} The firmware may be incomplete. Reconnect USB, select recovery mode and retry the complete, signed package. Do not disconnect power or USB during recovery.",
                        ex,
                        PortReleaseSafe: false);
                }
            }
        }
        finally
        {
            // Decides the lease's fate from the final result: it is disposed only when the result
            // says the port may be released, and otherwise added to the quarantine list under the
            // lock.
            if (processResult.PortReleaseSafe)
            {
                portLease.Dispose();
            }
            else
            {
                lock (_portQuarantineGate)
                {
                    _quarantinedPortLeases.Add(portLease);
                }
            }
        }

        // Example: a Cancelled result with PortReleaseSafe false leaves here as RecoveryRequired,
        // with the quarantine note appended to its message.
        if (!processResult.PortReleaseSafe)
        {
            // A quarantined port forces RecoveryRequired/Recovery whatever the process reported,
            // so the branches below never reconnect or restore the operational session for it.
            processResult = processResult with
            {
                Outcome = FirmwareUpdateOutcome.RecoveryRequired,
                FinalState = FirmwareUpdateState.Recovery,
                Message = $"{processResult.Message} Serial port {portName} remains quarantined until QuavaNor DRARODEX is restarted because Firmware Updater termination was not confirmed.",
            };
        }

        FirmwareUpdateDeviceBaseline? postflightDevice = null;
        string? postflightFailure = null;
        Exception? postflightException = null;
        if (processResult.Outcome == FirmwareUpdateOutcome.Completed)
        {
            // Completion alone is not trusted: the updater must return the package it verified,
            // and it must equal the approval under that record's equality.
            if (processResult.VerifiedPackage is null || processResult.VerifiedPackage != approvedPackage)
            {
                postflightFailure = "Flash completed, but the updater did not attest the exact approved package.";
            }
            else
            {
                try
                {
                    // The baseline may be null here; VerifyUsbPostflight then skips the identity
                    // and configuration comparisons.
                    postflightDevice = await ReadVerifiedUsbPostflightAsync(
                        portName,
                        approvedPackage,
                        deviceBaseline,
                        _versionVerificationTimeout).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    postflightFailure = $"Flash read-back passed, but USB post-update verification failed: {ex.Message}";
                    postflightException = ex;
                }
            }
        }

        // Completed continues only if USB postflight passed. RecoveryRequired gets no restore,
        // because the flash may have completed. Every other outcome reached this point with its
        // port released, so the prior session is restored.
        if (processResult.Outcome == FirmwareUpdateOutcome.Completed)
        {
            // postflightDevice is set only when the postflight read succeeds, which leaves
            // postflightFailure null, so on this path the observed version passed on is always
            // null.
            if (postflightFailure is not null)
            {
                return PostVerificationFailure(
                    processResult,
                    postflightDevice?.FirmwareVersion,
                    $"{postflightFailure} Operational reconnect was not attempted.",
                    postflightException);
            }
        }
        else if (processResult.Outcome == FirmwareUpdateOutcome.RecoveryRequired)
        {
            // A resolved updater process may already have completed the flash. Never
            // infer bootloader failure from a missing status line or automatically
            // reconnect from the wrong state.
            return new FirmwareUpdateCoordinatorResult(processResult, false, null);
        }
        else
        {
            // Reached for any outcome other than Completed or RecoveryRequired, whose port was
            // therefore released, so the earlier session is reopened.
            await RestoreOperationalConnectionAsync(shouldRestoreOperationalConnection).ConfigureAwait(false);
            return new FirmwareUpdateCoordinatorResult(processResult, false, null);
        }

        DeviceInfo? updatedDevice;
        try
        {
            // Only a Completed run with a passing postflight reaches this call, so
            // postflightDevice is non-null as the ! assumes. CancellationToken.None means the
            // caller's token no longer stops the identity check once firmware is written; only the
            // timeout bounds it.
            updatedDevice = await ConnectAndWaitForFreshFirmwareIdentityAsync(
                approvedPackage,
                postflightDevice!,
                _versionVerificationTimeout,
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex)
        {
            // The operational session is closed again, so an endpoint that was not verified is not
            // left connected.
            await DisconnectOperationalBestEffortAsync().ConfigureAwait(false);
            return PostVerificationFailure(
                processResult,
                null,
                "Firmware was written and verified, but checking the operational device identity was cancelled.",
                ex);
        }
        catch (Exception ex)
        {
            await DisconnectOperationalBestEffortAsync().ConfigureAwait(false);
            return PostVerificationFailure(
                processResult,
                null,
                $"Flash verification passed, but reconnect failed: {ex.Message}",
                ex);
        }

        // The returned device is checked again with the same predicate that was given to the
        // Ethernet service, so success never rests on that service alone.
        if (updatedDevice is not null && DeviceInfoMatches(updatedDevice, approvedPackage, postflightDevice!))
        {
            // The attestation tells the user whether the preservation comparison actually ran.
            string preservationAttestation = deviceBaseline is null
                ? "Pre-update identity and GET_CONFIG preservation could not be compared in recovery mode."
                : "Serial, mount variant and all stable GET_CONFIG values are unchanged.";
            // Version, revision, serial and mount variant are reported from the operational
            // device's own fields, so the result carries what the endpoint actually reported.
            return new FirmwareUpdateCoordinatorResult(
                processResult with
                {
                    Message = $"Firmware {approvedPackage.FirmwareVersion} was programmed from the exact approved " +
                              $"package, fully read back (SHA-256 {approvedPackage.ImageSha256}) and verified on device {postflightDevice!.SerialNumber}. {preservationAttestation}",
                },
                true,
                updatedDevice.FirmwareVersion,
                true,
                deviceBaseline is not null,
                updatedDevice.SourceRevision,
                updatedDevice.SerialNumber,
                updatedDevice.ConfiguredMountVariant);
        }

        // Reached when the service returned null or a device that fails DeviceInfoMatches; the
        // session is closed so a mismatched endpoint is not left connected.
        await DisconnectOperationalBestEffortAsync().ConfigureAwait(false);
        return PostVerificationFailure(
            processResult,
            updatedDevice?.FirmwareVersion,
            updatedDevice is null
                ? "Firmware was written and verified, but the operational device identity could not be read after reconnecting."
                : "Firmware was written and verified, but the operational endpoint does not match the approved package and USB-verified device identity.",
            null);
    }

    /// <summary>
    /// Reopens the port over USB, captures a snapshot while disconnecting, and checks that snapshot
    /// against the approval and the baseline. Example: a transient access failure on attempt 1
    /// waits 100 ms and retries, while the same failure on attempt 3 propagates.
    /// </summary>
    private async Task<FirmwareUpdateDeviceBaseline> ReadVerifiedUsbPostflightAsync(
        string portName,
        FirmwarePackageApproval approvedPackage,
        FirmwareUpdateDeviceBaseline? baseline,
        TimeSpan timeout)
    {
        // The countdown starts here, so every attempt, delay, connect and capture draws on one
        // budget.
        using var cancellation = new CancellationTokenSource(timeout);
        UsbConfigurationSnapshot? snapshot = null;
        try
        {
            // Give the updater process a short window to release the COM handle
            // before the snapshot is captured.
            for (int attempt = 1; attempt <= MaximumPostflightPortOpenAttempts; attempt++)
            {
                try
                {
                    // The USB session was closed before the handoff, so the flashed firmware's port
                    // is opened again before its snapshot is captured.
                    Task<UsbConfigurationSnapshot> connectTask = _usbWorkflow.ConnectAsync(portName, cancellation.Token);
                    try
                    {
                        await connectTask.WaitAsync(cancellation.Token).ConfigureAwait(false);
                    }
                    catch when (!connectTask.IsCompleted)
                    {
                        // If the wait ended while the connect was still running, a background task
                        // disconnects that session once it finishes, so a late-opened session is
                        // not left open; the original exception is rethrown.
                        _ = DisconnectAfterLateUsbConnectAsync(connectTask);
                        throw;
                    }

                    // Runs under the same token as the connect; a successful capture ends the
                    // loop.
                    snapshot = await _usbWorkflow.CaptureAndDisconnectForFirmwareUpdateAsync(
                        portName,
                        cancellation.Token).ConfigureAwait(false);
                    break;
                }
                catch (Exception ex) when (
                    attempt < MaximumPostflightPortOpenAttempts &&
                    !cancellation.IsCancellationRequested &&
                    UsbPortAccessFailures.IsTransientPortAccessFailure(ex))
                {
                    // Only transient port-access failures are retried, and only before the last
                    // attempt and before the deadline. The delay also honours the deadline; if it
                    // expires there, the throw is reported as a timeout below.
                    await Task.Delay(PostflightSnapshotRefreshDelay, cancellation.Token).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException ex)
        {
            // This method's timeout, and USBService's own per-command deadline, are both reported
            // as the postflight timeout.
            throw PostflightTimeout(timeout, ex);
        }
        catch (TimeoutException ex)
        {
            throw PostflightTimeout(timeout, ex);
        }

        if (snapshot is null)
        {
            throw new InvalidOperationException(
                $"The flashed firmware opened {portName}, but USB SERVICE did not capture an operational snapshot. No firmware update was queued after a missing response.");
        }

        // The observed identity is returned only after VerifyUsbPostflight passes; the caller then
        // uses it as the expected device for the operational check.
        FirmwareUpdateDeviceBaseline observed = FirmwareUpdateDeviceBaseline.From(snapshot);
        VerifyUsbPostflight(observed, approvedPackage, baseline);
        return observed;
    }

    /// <summary>
    /// Keeps the original cause as the inner exception; the message quotes the span as formatted,
    /// for example 00:00:30 for the default.
    /// </summary>
    private static TimeoutException PostflightTimeout(TimeSpan timeout, Exception error) =>
        new(
            $"USB SERVICE did not return a complete post-update snapshot within {timeout}. " +
            "No automatic COM reopen was attempted after a request was sent.",
            error);

    /// <summary>
    /// Bounded only by time, with no cancellation token; a timeout ends the wait but not the
    /// disconnect itself.
    /// </summary>
    private async Task DisconnectUsbBoundedAsync(TimeSpan timeout)
    {
        await _usbWorkflow.DisconnectAsync().WaitAsync(timeout).ConfigureAwait(false);
    }

    /// <summary>
    /// Passes the snapshot from the late connect to the workflow's conditional disconnect.
    /// </summary>
    private async Task DisconnectUsbSnapshotBoundedAsync(UsbConfigurationSnapshot snapshot, TimeSpan timeout)
    {
        await _usbWorkflow.DisconnectIfCurrentAsync(snapshot).WaitAsync(timeout).ConfigureAwait(false);
    }

    /// <summary>
    /// Background clean-up for a connect that outlived its wait. A connect that failed leaves
    /// nothing to close, so its exception is absorbed; a successful one is disconnected within 2
    /// seconds, and errors there are swallowed because nothing awaits this task.
    /// </summary>
    private async Task DisconnectAfterLateUsbConnectAsync(Task<UsbConfigurationSnapshot> connectTask)
    {
        UsbConfigurationSnapshot snapshot;
        try
        {
            snapshot = await connectTask.ConfigureAwait(false);
        }
        catch
        {
            return;
        }

        try
        {
            await DisconnectUsbSnapshotBoundedAsync(snapshot, TimeSpan.FromSeconds(2)).ConfigureAwait(false);
        }
        catch
        {
            // The coordinator already reported the verification failure.
        }
    }

    /// <summary>
    /// Fire-and-forget observer: awaiting the task here consumes a fault or cancellation that would
    /// otherwise go unobserved.
    /// </summary>
    private static async Task ObserveLateTaskAsync(Task task)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch
        {
            // The caller has already reported the bounded failure. This observer
            // must not create an unhandled task exception.
        }
    }

    /// <summary>
    /// Throws InvalidDataException on the first mismatch, all comparisons ordinal and
    /// case-sensitive. Firmware version comes first, then source revision, then the fixed build
    /// profile and target; identity and configuration are compared only when a baseline exists.
    /// </summary>
    private static void VerifyUsbPostflight(
        FirmwareUpdateDeviceBaseline observed,
        FirmwarePackageApproval approvedPackage,
        FirmwareUpdateDeviceBaseline? baseline)
    {
        // Ordinal string.Equals treats two nulls as equal, so a missing version matches only a
        // missing approved version.
        if (!string.Equals(observed.FirmwareVersion, approvedPackage.FirmwareVersion, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                $"Device reports firmware {observed.FirmwareVersion}; expected {approvedPackage.FirmwareVersion}.");
        }
        if (!string.Equals(observed.SourceRevision, approvedPackage.SourceRevision, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                $"Device source revision {observed.SourceRevision ?? "<missing>"} does not match the approved " +
                $"revision {approvedPackage.SourceRevision}.");
        }
        // Profile and target are fixed literals, not taken from the package, so every accepted
        // device must report the same production build.
        if (!string.Equals(observed.BuildProfile, "production", StringComparison.Ordinal) ||
            !string.Equals(observed.FirmwareTarget, "STM32F405RGT6", StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                $"Device build identity is {observed.BuildProfile ?? "<missing>"}/{observed.FirmwareTarget ?? "<missing>"}; " +
                "expected production/STM32F405RGT6.");
        }

        // Without a baseline, only the package-derived checks above apply.
        if (baseline is null)
        {
            return;
        }
        if (!string.Equals(observed.ProductId, baseline.ProductId, StringComparison.Ordinal) ||
            !string.Equals(observed.SerialNumber, baseline.SerialNumber, StringComparison.Ordinal) ||
            !string.Equals(observed.HardwareRevision, baseline.HardwareRevision, StringComparison.Ordinal) ||
            !string.Equals(observed.MountVariant, baseline.MountVariant, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "Post-update product, serial, hardware revision or mount variant differs from the USB SERVICE identity approved by the user.");
        }
        // Compared with !=, using whatever equality the configuration type defines.
        if (observed.Configuration != baseline.Configuration)
        {
            throw new InvalidDataException(
                "Stable GET_CONFIG values differ from the pre-update USB SERVICE snapshot.");
        }
    }

    /// <summary>
    /// Leaves both the connection and the wait for fresh identity to the Ethernet service, with
    /// DeviceInfoMatches as its acceptance rule.
    /// </summary>
    private async Task<DeviceInfo> ConnectAndWaitForFreshFirmwareIdentityAsync(
        FirmwarePackageApproval approvedPackage,
        FirmwareUpdateDeviceBaseline expectedDevice,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        return await _ethernetConnection.ConnectAndVerifyFreshDeviceAsync(
            device => DeviceInfoMatches(device, approvedPackage, expectedDevice),
            timeout,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Best effort: a failed or timed-out restore is swallowed, and CancellationToken.None keeps
    /// the caller's cancellation from stopping it.
    /// </summary>
    private async Task RestoreOperationalConnectionAsync(bool shouldRestore)
    {
        if (!shouldRestore)
        {
            return;
        }

        try
        {
            await _ethernetConnection.ConnectAsync(CancellationToken.None).WaitAsync(_versionVerificationTimeout).ConfigureAwait(false);
        }
        catch
        {
            // The concrete flash or verification failure is more actionable than
            // a secondary operational-session diagnostic here.
        }
    }

    /// <summary>
    /// Used after post-flash checks fail, to close whatever the reconnect opened; errors and
    /// timeouts are swallowed.
    /// </summary>
    private async Task DisconnectOperationalBestEffortAsync()
    {
        try
        {
            await _ethernetConnection.DisconnectAsync().WaitAsync(_versionVerificationTimeout).ConfigureAwait(false);
        }
        catch
        {
            // The concrete verification error is more actionable than the cleanup diagnostic.
        }
    }

    /// <summary>
    /// Stricter than the USB check: it also requires a valid serial number, development mode off
    /// and a fixed authorization mode. The == true and == false forms reject null as well, so an
    /// unreported flag fails.
    /// </summary>
    private static bool DeviceInfoMatches(
        DeviceInfo device,
        FirmwarePackageApproval approvedPackage,
        FirmwareUpdateDeviceBaseline expectedDevice)
    {
        return string.Equals(device.ProductId, expectedDevice.ProductId, StringComparison.Ordinal) &&
               string.Equals(device.FirmwareVersion, approvedPackage.FirmwareVersion, StringComparison.Ordinal) &&
               string.Equals(device.SourceRevision, approvedPackage.SourceRevision, StringComparison.Ordinal) &&
               string.Equals(device.BuildProfile, "production", StringComparison.Ordinal) &&
               string.Equals(device.FirmwareTarget, "STM32F405RGT6", StringComparison.Ordinal) &&
               device.SerialNumberValid == true &&
               device.DevelopmentMode == false &&
               string.Equals(device.AuthorizationMode, "DEVICE_IDENTITY", StringComparison.Ordinal) &&
               string.Equals(device.SerialNumber, expectedDevice.SerialNumber, StringComparison.Ordinal) &&
               string.Equals(device.HardwareRevision, expectedDevice.HardwareRevision, StringComparison.Ordinal) &&
               string.Equals(device.ConfiguredMountVariant, expectedDevice.MountVariant, StringComparison.Ordinal);
    }

    /// <summary>
    /// Used for failures before the flash result exists: Failed outcome and no observed version.
    /// </summary>
    private static FirmwareUpdateCoordinatorResult Failure(string message, Exception? error = null) =>
        new(new FirmwareUpdateResult(
            FirmwareUpdateOutcome.Failed,
            FirmwareUpdateState.Failed,
            message,
            error), false, null);

    /// <summary>
    /// Always reports Failed even though the flash finished. When no new error is given, it keeps
    /// the process error; the identity-mismatch path passes null and so reports
    /// processResult.Error.
    /// </summary>
    private static FirmwareUpdateCoordinatorResult PostVerificationFailure(
        FirmwareUpdateResult processResult,
        string? observed,
        string message,
        Exception? error = null) =>
        new(new FirmwareUpdateResult(
            FirmwareUpdateOutcome.Failed,
            FirmwareUpdateState.Failed,
            message,
            error ?? processResult.Error), false, observed);
}
