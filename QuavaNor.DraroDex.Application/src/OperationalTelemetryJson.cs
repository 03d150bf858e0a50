/*
 * Turns a TelemetryDocument into indented JSON with snake_case property names. Every
 * DateTimeOffset is written as a UTC round-trip string, and read back normalized to UTC. The
 * options are built once and shared by every call.
 */
namespace QuavaNor.DraroDex.Application;

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

public static class OperationalTelemetryJson
{
    /// <summary>
    /// Converters must be added inside CreateOptions, before this instance is first used, because
    /// the serializer locks its options after first use.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions =
        CreateOptions();

    public static string Serialize(TelemetryDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        return JsonSerializer.Serialize(document, SerializerOptions);
    }

    private static JsonSerializerOptions CreateOptions()
    {
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            WriteIndented = true
        };

        options.Converters.Add(new UtcDateTimeOffsetConverter());
        return options;
    }

    private sealed class UtcDateTimeOffsetConverter : JsonConverter<DateTimeOffset>
    {
        /// <summary>
        /// Reading keeps the instant but drops the source offset, so +02:00 input comes back at
        /// offset zero.
        /// </summary>
        public override DateTimeOffset Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options) =>
            reader.GetDateTimeOffset().ToUniversalTime();

        /// <summary>
        /// Because UtcDateTime has UTC kind, the "O" format ends in "Z"; for example, 12:00+02:00
        /// is written as 10:00:00.0000000Z.
        /// </summary>
        public override void Write(
            Utf8JsonWriter writer,
            DateTimeOffset value,
            JsonSerializerOptions options) =>
            writer.WriteStringValue(
                value.UtcDateTime.ToString(
                    "O",
                    CultureInfo.InvariantCulture));
    }
}
