/*
 * Reads a PowerScheduleState and writes a PowerScheduleConfiguration asynchronously.
 */
using QuavaNor.DraroDex.Domain;

namespace QuavaNor.DraroDex.Application;

public interface IPowerScheduleOperations
{
    Task<PowerScheduleState> GetPowerScheduleAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Each write carries an operation id and an expected revision with the configuration, and
    /// returns a PowerScheduleWriteResult.
    /// </summary>
    Task<PowerScheduleWriteResult> SetPowerScheduleAsync(
        uint operationId,
        uint expectedRevision,
        PowerScheduleConfiguration configuration,
        CancellationToken cancellationToken = default);
}
