/*
 * Two asynchronous mount calls: a refresh that returns a MountState and a test that returns a
 * MountTestResult.
 */
using QuavaNor.DraroDex.Domain;

namespace QuavaNor.DraroDex.Application;

public interface IMountOperations
{
    Task<MountState> RefreshMountAsync(CancellationToken cancellationToken = default);

    Task<MountTestResult> TestMountAsync(CancellationToken cancellationToken = default);
}
