/*
 * Toggles mount power asynchronously, passing retryConfirmed through and returning an
 * OperationStatus.
 */
using QuavaNor.DraroDex.Domain;

namespace QuavaNor.DraroDex.Application;

public interface IPowerOperations
{
    Task<OperationStatus> ToggleMountPowerAsync(bool retryConfirmed, CancellationToken cancellationToken = default);
}
