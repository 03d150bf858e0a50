/*
 * Builds one request frame as UTF-8 JSON followed by a newline, holding the protocol version, type
 * "request", a non-zero request ID, the command and params. The envelope is written field by field
 * with Utf8JsonWriter, and only params goes through JsonSerializer, so a null parameters object is
 * written as an empty {}.
 */
using System.Buffers;
using System.Text.Json;

namespace QuavaNor.DraroDex.Protocol.Requests;

public static class ProtocolRequestWriter
{
    public static byte[] Write(
        uint requestId,
        string command,
        object? parameters = null)
    {
        if (requestId == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(requestId));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(command);

        var buffer = new ArrayBufferWriter<byte>();

        // STJ supplies only valid JSON escaping and format.
        // The QuavaNor.DraroDex.Protocol envelope contract is owned here exclusively.
        using (var writer =
               new Utf8JsonWriter(buffer, new JsonWriterOptions()))
        {
            writer.WriteStartObject();

            writer.WriteString(
                "protocol",
                ProtocolConstants.Version);

            writer.WriteString("type", "request");
            writer.WriteNumber("request_id", requestId);
            writer.WriteString("command", command);

            writer.WritePropertyName("params");
            JsonSerializer.Serialize(writer, parameters ?? new { });

            writer.WriteEndObject();
        }

        // The using block has ended, so the writer has flushed into buffer; the extra byte holds
        // the newline that ends the frame.
        var frame = new byte[buffer.WrittenCount + 1];
        buffer.WrittenSpan.CopyTo(frame);
        frame[^1] = (byte)'\n';

        return frame;
    }
}
