/*
 * Implements IAsyncDelay with Task.Delay on the injected TimeProvider, so a substituted provider
 * controls when delays end.
 */
using QuavaNor.DraroDex.Transport;

namespace QuavaNor.DraroDex.Application;

public sealed class ApplicationDelay(TimeProvider timeProvider) : IAsyncDelay
{
    public Task DelayAsync(TimeSpan value, CancellationToken cancellationToken)
    {
        return Task.Delay(value, timeProvider, cancellationToken);
    }
}
