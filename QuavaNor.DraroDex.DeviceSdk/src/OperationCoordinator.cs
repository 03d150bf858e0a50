using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Text.Json;
using QuavaNor.DraroDex.Domain;
using QuavaNor.DraroDex.Protocol;
using QuavaNor.DraroDex.Protocol.Messages;
using QuavaNor.DraroDex.Transport;

namespace QuavaNor.DraroDex.DeviceSdk;

/// <summary>
/// Turns device replies into OperationStatus values and publishes each one. It also keeps the
/// stored POWER_TOGGLE record in step with each outcome.
/// </summary>
public sealed class OperationCoordinator(
    IDeviceTransport transport,
    IPowerOperationStore powerStore,
    ILogger<OperationCoordinator>? logger = null)
{
    /// <summary>
    /// Detail value returned when a resend is needed but the caller has not confirmed it.
    /// </summary>
    public const string RetryConfirmationRequired = "RETRY_CONFIRMATION_REQUIRED";

    public event EventHandler<OperationStatus>? StatusChanged;

    public async Task<OperationStatus> ExecuteAsync(
        string command,
        object? parameters = null,
        uint? operationId = null,
        CancellationToken cancellationToken = default)
    {
        // Requested is published before sending, so observers see it even when the send throws an
        // exception that is not caught below.
        Publish(new OperationStatus(command, OperationState.Requested, operationId));
        try
        {
            var data = (await transport.SendAsync(command, parameters, cancellationToken: cancellationToken).ConfigureAwait(false)).Root
                .GetProperty("data");
            var reported = data.TryGetProperty("status", out var status) ? status.GetString() : null;
            // Any status other than ACCEPTED, including a missing one, counts as ResultUnknown rather
            // than a failure.
            var state = reported == "ACCEPTED" ? OperationState.Accepted : OperationState.ResultUnknown;
            return Publish(new OperationStatus(command, state, operationId, reported));
        }
        catch (DeviceRejectedException rejected)
        {
            return Publish(new OperationStatus(command, OperationState.Rejected, operationId, rejected.Code));
        }
        catch (Exception exception) when (exception is RequestDeadlineExceededException or SessionLostException)
        {
            return Publish(new OperationStatus(command, OperationState.ResultUnknown, operationId, null, exception.Message));
        }
    }

    public async Task<OperationStatus> BeginPowerToggleAsync(string deviceIdentity, uint operationId, CancellationToken cancellationToken = default)
    {
        // Zero is never used as an operation ID; NextOperationId skips it on wraparound.
        if (operationId == 0) throw new ArgumentOutOfRangeException(nameof(operationId));
        var record = new PowerOperationRecord(deviceIdentity, operationId, OperationState.Requested);
        // The record is saved as Requested before the command goes out, so the ID survives a crash or
        // exception during sending and can be resent.
        await powerStore.SaveAsync(record, cancellationToken).ConfigureAwait(false);
        var result = await ExecuteAsync("POWER_TOGGLE", new { operation_id = operationId }, operationId, cancellationToken).ConfigureAwait(false);
        await powerStore.SaveAsync(record with { State = result.State }, cancellationToken).ConfigureAwait(false);
        return result;
    }

    /// <summary>PowerToggle is non-idempotent; retry always reuses the original ID and needs confirmation.</summary>
    public async Task<OperationStatus> RetryPowerToggleAsync(string deviceIdentity, bool userConfirmed, CancellationToken cancellationToken = default)
    {
        // Confirmation is checked before the store is read.
        if (!userConfirmed) throw new InvalidOperationException("Explicit user confirmation is required.");
        var record = await powerStore.LoadAsync(deviceIdentity, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("No unresolved POWER_TOGGLE operation exists.");
        // Resends the stored ID whatever state the record is in.
        return await BeginPowerToggleAsync(deviceIdentity, record.OperationId, cancellationToken).ConfigureAwait(false);
    }

    public async Task<OperationStatus> ResolvePowerToggleAsync(string deviceIdentity, MountState readBack, CancellationToken cancellationToken = default)
    {
        var record = await powerStore.LoadAsync(deviceIdentity, cancellationToken).ConfigureAwait(false);
        // A read-back naming another ID says nothing about this operation. The result is ResultUnknown
        // and the record is left unchanged.
        if (record is null || readBack.PulseOperationId != record.OperationId)
        {
            return Publish(new OperationStatus(
                "POWER_TOGGLE",
                OperationState.ResultUnknown,
                record?.OperationId,
                Detail: "GET_MOUNT did not identify the pending operation."));
        }

        // Any raw value other than these three is treated as still Active.
        var state = readBack.PulseResult.RawValue switch
        {
            "SUCCEEDED" => OperationState.Succeeded,
            "FAILED" => OperationState.Failed,
            "RESULT_UNKNOWN" => OperationState.ResultUnknown,
            _ => OperationState.Active
        };
        await powerStore.SaveAsync(record with { State = state }, cancellationToken).ConfigureAwait(false);
        return Publish(new OperationStatus("POWER_TOGGLE", state, record.OperationId, readBack.PulseResult.RawValue));
    }

    public ValueTask<PowerOperationRecord?> GetPowerToggleAsync(
        string deviceIdentity,
        CancellationToken cancellationToken = default) =>
        powerStore.LoadAsync(deviceIdentity, cancellationToken);

    public async Task<OperationStatus> RecordPowerToggleResultUnknownAsync(
        string deviceIdentity,
        uint operationId,
        string detail,
        CancellationToken cancellationToken = default)
    {
        // Overwrites any record for the device as ResultUnknown, which the workflow treats as
        // unresolved.
        var record = new PowerOperationRecord(deviceIdentity, operationId, OperationState.ResultUnknown);
        await powerStore.SaveAsync(record, cancellationToken).ConfigureAwait(false);
        return Publish(new OperationStatus(
            "POWER_TOGGLE",
            OperationState.ResultUnknown,
            operationId,
            Detail: detail));
    }

    private OperationStatus Publish(OperationStatus status)
    {
        // Rejected, ResultUnknown and Failed are logged as warnings; all other states are logged as
        // information.
        logger?.Log(
            status.State is OperationState.Rejected or OperationState.ResultUnknown or OperationState.Failed
                ? LogLevel.Warning
                : LogLevel.Information,
            "Operation state changed. Command={Command} OperationId={OperationId} State={State} Detail={Detail}",
            status.Command,
            status.OperationId,
            status.State,
            status.Detail);
        // Handlers run synchronously on the caller's thread, and an exception from a handler
        // reaches the caller.
        StatusChanged?.Invoke(this, status);
        return status;
    }
}
