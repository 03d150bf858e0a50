/*
 * Carries preformatted status texts, tones and sensor strings for a compact dashboard, and derives
 * shorter labels and tooltip text from them.
 */
namespace QuavaNor.DraroDex.Desktop.ViewModels;

public sealed record MiniStatus(string Text, MiniStatusTone Tone);

public sealed record MiniDashboardPresentation(
    MiniStatus Connection, string ConnectionDetail,
    MiniStatus Mount, string MountDetail,
    MiniStatus Utc, MiniStatus Weather,
    string Temperature, string Humidity, string DewPoint, string SensorDetail)
{
    public DateTimeOffset? UtcSynchronizedAt { get; init; }
    /// <summary>
    /// Only the exact text "Synchronized" is shortened to "Sync"; any other status passes through
    /// unchanged.
    /// </summary>
    public string UtcDisplayText => Utc.Text == "Synchronized" ? "Sync" : Utc.Text;
    /// <summary>
    /// Converts to UTC with invariant culture, so it shows e.g. "Last sync 21:05:09", or a dash
    /// when unset.
    /// </summary>
    public string UtcLastSyncText => UtcSynchronizedAt is { } moment ? "Last sync " + moment.UtcDateTime.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) : "Last sync —";
    public string UtcLastSyncDetail => UtcSynchronizedAt is { } moment ? "Last confirmed UTC synchronization: " + moment.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss 'UTC'", System.Globalization.CultureInfo.InvariantCulture) : "UTC synchronization time unavailable";

    /// <summary>
    /// Blank or whitespace detail leaves just the status text.
    /// </summary>
    public string ConnectionTooltip => string.IsNullOrWhiteSpace(ConnectionDetail) ? Connection.Text : $"{Connection.Text}\n{ConnectionDetail}";
    /// <summary>
    /// "62 %" becomes "62%".
    /// </summary>
    public string CompactHumidity => Humidity.Replace(" %", "%", StringComparison.Ordinal);
}
