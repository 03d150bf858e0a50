namespace QuavaNor.DraroDex.Application;

/// <summary>
/// Persists the observation presented on the weather page, independent of telemetry publication.
/// Writers never perform device commands or filesystem work on the publication thread.
/// </summary>
public interface IWeatherCsvWriter : IAsyncDisposable
{
    string DirectoryPath { get; }

    /// <summary>
    /// Each row is stored with its UTC timestamp and the device session id.
    /// </summary>
    Task AppendAsync(DateTimeOffset timestampUtc, long sessionId, string row, CancellationToken cancellationToken = default);
}
