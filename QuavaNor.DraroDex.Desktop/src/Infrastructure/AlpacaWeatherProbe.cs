using QuavaNor.DraroDex.Application;
using System.Net.Http;
using System.Text.Json;

namespace QuavaNor.DraroDex.Desktop.Infrastructure;

/// <summary>
/// Finds the connected device's ASCOM Alpaca weather (ObservingConditions) device through the
/// Alpaca management API.
/// </summary>
public sealed class AlpacaWeatherProbe : IAlpacaWeatherProbe
{
    /// <summary>The Alpaca default HTTP port.</summary>
    public const int DefaultAlpacaPort = 11111;

    private readonly HttpClient _httpClient;
    private readonly int _port;

    public AlpacaWeatherProbe(HttpClient httpClient, int port = DefaultAlpacaPort)
    {
        _httpClient = httpClient;
        _port = port;
    }

    /// <summary>
    /// Reads /management/v1/configureddevices and returns the single ObservingConditions entry.
    /// None or several are refused, so setup never guesses which device to register.
    /// </summary>
    public async Task<AlpacaWeatherDevice> DiscoverAsync(string host, CancellationToken cancellationToken = default)
    {
        var uri = new UriBuilder(Uri.UriSchemeHttp, host, _port, "/management/v1/configureddevices").Uri;
        using var response = await _httpClient.GetAsync(uri, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
        var weather = document.RootElement.GetProperty("Value").EnumerateArray()
            .Where(device => string.Equals(
                device.GetProperty("DeviceType").GetString(),
                "ObservingConditions",
                StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (weather.Length != 1)
        {
            throw new InvalidOperationException(weather.Length == 0
                ? "The connected QuavaNor offers no ASCOM Alpaca weather device."
                : "The connected QuavaNor offers more than one ASCOM Alpaca weather device.");
        }

        return new AlpacaWeatherDevice(
            Host: host,
            Port: _port,
            DeviceNumber: weather[0].GetProperty("DeviceNumber").GetInt32(),
            UniqueId: weather[0].GetProperty("UniqueID").GetString() ?? "",
            DisplayName: weather[0].GetProperty("DeviceName").GetString() ?? "");
    }
}
