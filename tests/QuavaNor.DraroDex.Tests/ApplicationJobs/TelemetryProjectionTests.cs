/*
 * Checks how OperationalTelemetryProjector turns a device observation into a telemetry document
 * and how OperationalTelemetryJson writes it. The checks cover snake case names, separate document
 * and observation sequences, weather quality and validity, dropped values, dew point and the
 * offsets flag. Inputs come from TelemetryFixtures, so the expected numbers follow its defaults.
 */
using System.Text.Json;
using QuavaNor.DraroDex.Application;
using QuavaNor.DraroDex.Domain;
using static QuavaNor.DraroDex.Tests.ApplicationJobs.TelemetryFixtures;

namespace QuavaNor.DraroDex.Tests.ApplicationJobs;

public sealed class TelemetryProjectionTests
{
    [Fact]
    public void Observation_is_projected_to_a_snake_case_document_with_weather_gps_pps_and_dew_point()
    {
        // Document sequence 7 and generation time T0 plus one second are passed in, while the
        // observation carries its own sequence 41. Both appear separately in the JSON.
        var document = OperationalTelemetryProjector.Project(Observation(Weather(), sequence: 41), 7, T0.AddSeconds(1));
        using var json = JsonDocument.Parse(OperationalTelemetryJson.Serialize(document));
        var root = json.RootElement;

        Assert.Equal("quavanor-net-telemetry", root.GetProperty("schema").GetString());
        Assert.Equal(7, root.GetProperty("sequence").GetInt64());
        Assert.Equal(41, root.GetProperty("observation_sequence").GetInt64());
        Assert.Equal("2026-03-01T21:00:01.0000000Z", root.GetProperty("generated_at_utc").GetString());

        var weather = root.GetProperty("weather");
        Assert.Equal("fresh", weather.GetProperty("quality").GetString());
        Assert.True(weather.GetProperty("valid").GetBoolean());
        Assert.Equal(1013.25, weather.GetProperty("pressure_hpa").GetDouble());
        // At 20 °C and 50 % humidity the dew point is about 9.26 °C. The margin is the temperature
        // minus that value: 20 − 9.26 = 10.74.
        Assert.Equal(9.26, weather.GetProperty("dew_point_celsius").GetDouble(), 2);
        Assert.Equal(10.74, weather.GetProperty("dew_margin_celsius").GetDouble(), 2);
        // The fixture's 0.5 °C temperature offset makes offsets active.
        Assert.True(weather.GetProperty("offsets_active").GetBoolean());

        var gps = root.GetProperty("gps");
        Assert.True(gps.GetProperty("fix").GetProperty("valid").GetBoolean());
        Assert.Equal(48.125, gps.GetProperty("position").GetProperty("latitude_degrees").GetDouble());
        Assert.Equal(14, gps.GetProperty("satellites").GetProperty("in_view").GetInt32());

        var timing = root.GetProperty("timing");
        Assert.Equal("LOCKED", timing.GetProperty("pps").GetProperty("state").GetString());
        // The receiver's UTC text from the fixture comes back in round-trip format.
        Assert.Equal("2026-03-01T20:59:59.0000000Z", timing.GetProperty("utc").GetProperty("value").GetString());
    }

    /// <summary>
    /// Rows give weather, snapshot quality, expected quality text and expected validity. Missing
    /// weather is unavailable with no validity. A stale snapshot, or a sample whose own freshness
    /// is STALE, reads stale yet valid. A sample without a validity flag is unknown. A false flag,
    /// a NaN temperature or humidity above 100 % make the sample invalid, but a missing humidity
    /// alone keeps it fresh.
    /// </summary>
    public static TheoryData<WeatherState?, DataQuality, string, bool?> WeatherQualities => new()
    {
        { null, DataQuality.Fresh, "unavailable", null },
        { Weather(), DataQuality.Stale, "stale", true },
        { Weather(sampleValid: null), DataQuality.Fresh, "unknown", null },
        { Weather(sampleValid: false), DataQuality.Fresh, "invalid", false },
        { Weather(temperature: double.NaN), DataQuality.Fresh, "invalid", false },
        { Weather(humidity: 120), DataQuality.Fresh, "invalid", false },
        { Weather(humidity: null), DataQuality.Fresh, "fresh", true },
        { Weather(freshness: "STALE"), DataQuality.Fresh, "stale", true },
    };

    [Theory]
    [MemberData(nameof(WeatherQualities))]
    public void Weather_quality_and_validity_follow_the_snapshot_and_the_sample(
        WeatherState? weather, DataQuality quality, string expectedQuality, bool? expectedValid)
    {
        var projected = OperationalTelemetryProjector.Project(Observation(weather, weatherQuality: quality), 1, T0).Weather;

        Assert.Equal(expectedQuality, projected.Quality);
        Assert.Equal(expectedValid, projected.Valid);
        // Values the JSON writer cannot carry, or humidity outside 0-100 %, are dropped.
        Assert.True(projected.TemperatureCelsius is null || double.IsFinite(projected.TemperatureCelsius.Value));
        Assert.True(projected.HumidityPercent is null or >= 0 and <= 100);
    }

    [Fact]
    public void Offsets_below_the_threshold_read_inactive_and_missing_humidity_gives_no_dew_point()
    {
        // Missing humidity is combined with a 0.04 °C offset. That offset is too small to count as
        // active, and dew point and margin both need humidity, so they stay null.
        var observation = Observation(Weather(humidity: null));
        observation = observation with
        {
            Snapshot = observation.Snapshot with
            {
                Configuration = new SnapshotValue<ConfigurationState>(Configuration(0.04), DataQuality.Fresh, T0),
            },
        };

        var weather = OperationalTelemetryProjector.Project(observation, 1, T0).Weather;

        Assert.False(weather.OffsetsActive);
        Assert.Null(weather.DewPointCelsius);
        Assert.Null(weather.DewMarginCelsius);
    }
}
