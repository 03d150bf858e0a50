/*
 * Runs one POWER_TOGGLE for a device through to a terminal result, driving OperationCoordinator
 * and a caller-supplied mount read-back. ExecuteAsync first checks the stored record: an
 * unresolved one is re-read from the device and either returned as finished, held back for
 * confirmation, or resent under its old ID. Otherwise a fresh ID is derived from the stored and
 * device-reported IDs and sent. After any send that is not rejected, it polls the read-back until
 * it sees a terminal state, an early stop or the deadline, and transport failures along the way
 * become stored ResultUnknown records.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using QuavaNor.DraroDex.Domain;
using QuavaNor.DraroDex.Protocol;
using QuavaNor.DraroDex.Transport;

namespace QuavaNor.DraroDex.DeviceSdk;

/// <summary>
/// refreshMount must return a current MountState on each call; it is called once per resolve
/// attempt and once before a fresh ID is chosen.
/// </summary>
public sealed class PowerToggleWorkflow(
    OperationCoordinator coordinator,
    Func<CancellationToken, Task<MountState>> refreshMount,
    TimeProvider? timeProvider = null,
    ILogger<PowerToggleWorkflow>? logger = null)
{
    /// <summary>
    /// With these values the loop makes at most 32 read-backs (at 0, 0.25, … 7.75 s) if each
    /// refresh returns at once; slower refreshes leave room for fewer.
    /// </summary>
    private static readonly TimeSpan PollingInterval = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// The timeout detail text spells out 8 s literally rather than reading this field.
    /// </summary>
    private static readonly TimeSpan TerminalDeadline = TimeSpan.FromSeconds(8);
    private readonly TimeProvider _timeProvider = timeProvider ?? TimeProvider.System;

    public async Task<OperationStatus> ExecuteAsync(
        string deviceIdentity,
        bool retryConfirmed,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceIdentity);

        var pending = await coordinator.GetPowerToggleAsync(deviceIdentity, cancellationToken).ConfigureAwait(false);
        // A record in Requested, Accepted, Active or ResultUnknown may still be outstanding on the
        // device, so it is checked against a fresh read-back before anything is sent; a missing or
        // finished record goes straight to a new ID.
        var submitted = pending is not null && IsUnresolved(pending.State)
            ? await TryResolveAsync(deviceIdentity, pending.OperationId, cancellationToken).ConfigureAwait(false)
            : null;

        OperationStatus status;
        if (submitted is not null)
        {
            // Only a read-back matching the stored ID can be terminal here, and
            // ResolvePowerToggleAsync has already saved that state.
            if (IsTerminal(submitted.State)) return submitted;
            // Without confirmation nothing is sent and this ResultUnknown status is returned
            // unpublished. The toggle is non-idempotent, so a resend must be confirmed.
            if (!retryConfirmed)
            {
                return new OperationStatus(
                    "POWER_TOGGLE",
                    OperationState.ResultUnknown,
                    pending!.OperationId,
                    Detail: OperationCoordinator.RetryConfirmationRequired);
            }
            status = await SubmitAsync(
                deviceIdentity,
                pending!.OperationId,
                () => coordinator.RetryPowerToggleAsync(deviceIdentity, true, cancellationToken),
                cancellationToken).ConfigureAwait(false);
        }
        else
        {
            var mount = await refreshMount(cancellationToken).ConfigureAwait(false);
            // Passing the stored ID keeps a fresh ID moving past the last one used, even when the
            // device reports an older ID or none.
            var newOperationId = NextOperationId(pending?.OperationId, mount.PulseOperationId);
            status = await SubmitAsync(
                deviceIdentity,
                newOperationId,
                () => coordinator.BeginPowerToggleAsync(deviceIdentity, newOperationId, cancellationToken),
                cancellationToken).ConfigureAwait(false);
        }

        // Rejected ends the run. Every other state, including ResultUnknown, goes on to polling.
        if (status.State == OperationState.Rejected) return status;
        var operationId = status.OperationId
            ?? throw new InvalidOperationException("POWER_TOGGLE did not preserve its operation ID.");
        return await ObserveTerminalAsync(deviceIdentity, operationId, cancellationToken).ConfigureAwait(false);
    }

    private async Task<OperationStatus> ObserveTerminalAsync(
        string deviceIdentity,
        uint operationId,
        CancellationToken cancellationToken)
    {
        var deadline = _timeProvider.GetUtcNow() + TerminalDeadline;
        while (_timeProvider.GetUtcNow() < deadline)
        {
            var readBack = await TryResolveAsync(deviceIdentity, operationId, cancellationToken).ConfigureAwait(false);
            if (IsTerminal(readBack.State))
            {
                logger?.LogInformation(
                    "POWER_TOGGLE terminal read-back observed. OperationId={OperationId} State={State}",
                    operationId,
                    readBack.State);
                return readBack;
            }

            // A status with no Detail or tagged READBACK_NOT_TERMINAL keeps polling; any other
            // Detail, such as DEVICE_REPORTED_RESULT_UNKNOWN or a transport error message, ends
            // the wait early and is returned as is.
            if (readBack.Detail is not null && readBack.Detail != "READBACK_NOT_TERMINAL")
            {
                return readBack;
            }

            // The delay and the deadline use the same TimeProvider, so a substituted provider
            // controls both.
            await Task.Delay(PollingInterval, _timeProvider, cancellationToken).ConfigureAwait(false);
        }

        logger?.LogWarning("POWER_TOGGLE terminal read-back timed out. OperationId={OperationId}", operationId);
        // Stored as ResultUnknown, so the next run re-checks the device and needs confirmation before
        // resending.
        return await coordinator.RecordPowerToggleResultUnknownAsync(
            deviceIdentity,
            operationId,
            "POWER_TOGGLE terminal status was not observed before the 8 s deadline.",
            cancellationToken).ConfigureAwait(false);
    }

    private async Task<OperationStatus> TryResolveAsync(string deviceIdentity, uint operationId, CancellationToken cancellationToken)
    {
        try
        {
            var mount = await refreshMount(cancellationToken).ConfigureAwait(false);
            var result = await coordinator.ResolvePowerToggleAsync(deviceIdentity, mount, cancellationToken).ConfigureAwait(false);
            if (result.State != OperationState.ResultUnknown) return result;
            // Reaching here means the read-back named another ID, no record was stored, or the
            // device reported RESULT_UNKNOWN; a NONE result for a matching stored ID maps to
            // Active and returns above.
            if (mount.PulseOperationId != operationId || mount.PulseResult.RawValue == "NONE")
            {
                return result with { Detail = "READBACK_NOT_TERMINAL" };
            }
            return result with { Detail = "DEVICE_REPORTED_RESULT_UNKNOWN" };
        }
        catch (TransportException exception)
        {
            // A failed refresh overwrites the stored record as ResultUnknown, with the exception
            // message as Detail, which ends polling early.
            return await coordinator.RecordPowerToggleResultUnknownAsync(
                deviceIdentity,
                operationId,
                exception.Message,
                cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The delegate lets one wrapper cover both a first send and a confirmed resend; a
    /// TransportException becomes a stored ResultUnknown for the same ID, so ExecuteAsync goes on
    /// to polling instead of throwing.
    /// </summary>
    private async Task<OperationStatus> SubmitAsync(
        string deviceIdentity,
        uint operationId,
        Func<Task<OperationStatus>> submit,
        CancellationToken cancellationToken)
    {
        try
        {
            return await submit().ConfigureAwait(false);
        }
        catch (TransportException exception)
        {
            return await coordinator.RecordPowerToggleResultUnknownAsync(
                deviceIdentity,
                operationId,
                exception.Message,
                cancellationToken).ConfigureAwait(false);
        }
    }

    private static bool IsUnresolved(OperationState state) =>
        state is OperationState.Requested or OperationState.Accepted or OperationState.Active or OperationState.ResultUnknown;

    private static bool IsTerminal(OperationState state) =>
        state is OperationState.Succeeded or OperationState.Failed or OperationState.Rejected;

    /// <summary>
    /// Starts from the stored ID, else the device's, else 0, and switches to the device ID only
    /// when both exist and the device's is newer. Examples: (null, null) gives 1; (null, 7) gives
    /// 8; (5, 9) gives 10; (9, 5) gives 10; (4294967290, 3) gives 4, because 3 counts as newer
    /// across the wrap.
    /// </summary>
    internal static uint NextOperationId(uint? local, uint? device)
    {
        var reference = local ?? device ?? 0;
        if (local is { } localId && device is { } deviceId && IsNewer(deviceId, localId))
        {
            reference = deviceId;
        }

        // uint addition wraps in the default unchecked context, so 4294967295 + 1 is 0, which
        // becomes 1 because BeginPowerToggleAsync rejects ID 0.
        var next = reference + 1;
        return next == 0 ? 1U : next;
    }

    private static bool IsNewer(uint candidate, uint reference)
    {
        // The candidate is newer when the forward distance, modulo 2^32, lies between 1 and 2^31 −
        // 1. For candidate 10 and reference 5 the distance is 5, so it is newer; swapped, it is
        // 4294967291, so it is not. IDs exactly 2^31 apart are newer in neither direction.
        var distance = candidate - reference;
        return distance != 0 && distance < 2147483648U;
    }
}
