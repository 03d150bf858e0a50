/*
 * Turns a consecutive-failure count into a jittered backoff delay, and waits on delays through an
 * injectable TimeProvider.
 */
namespace QuavaNor.DraroDex.Transport;

public sealed class TimeProviderDelay(TimeProvider timeProvider) : IAsyncDelay
{
    public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken) => Task.Delay(delay, timeProvider, cancellationToken);
}

public sealed class ReconnectPolicy
{
    private static readonly double[] Seconds = [0.5, 1, 2, 4, 8];
    private readonly Func<double> _random;

    public ReconnectPolicy(Func<double>? random = null) => _random = random ?? Random.Shared.NextDouble;

    public TimeSpan GetDelay(int consecutiveFailure)
    {
        // A negative count uses 0.5 s, and a count of 4 or more stays capped at 8 s.
        var baseSeconds = Seconds[Math.Min(Math.Max(consecutiveFailure, 0), Seconds.Length - 1)];
        // Scales the base by 0.8 to 1.2; for example, count 2 with random 0.5 gives 2 s × 1.0 = 2
        // s.
        var jitter = 0.8 + 0.4 * Math.Clamp(_random(), 0, 1);
        return TimeSpan.FromSeconds(baseSeconds * jitter);
    }
}
