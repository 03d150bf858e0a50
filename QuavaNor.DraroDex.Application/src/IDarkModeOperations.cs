/*
 * One asynchronous call sets a boolean mode flag and returns a DarkModeResult.
 */
using QuavaNor.DraroDex.Domain;

namespace QuavaNor.DraroDex.Application;

public interface IDarkModeOperations
{
    Task<DarkModeResult> SetDarkModeAsync(bool enabled, CancellationToken cancellationToken = default);
}
