/*
 * Turns a raw byte stream into parsed wire messages. Incoming bytes go to a JsonLineFrameDecoder,
 * which splits them into frames, and each successful frame payload is parsed by WireMessageParser.
 * Framing failures and parse failures both come out as ProtocolStreamResult entries that carry
 * only an error, so each frame the framer returns yields one result, in the framer's order.
 * Timeouts are checked separately through PollTimeout, and Reset passes straight through to the
 * framer.
 */
using QuavaNor.DraroDex.Protocol.Framing;

namespace QuavaNor.DraroDex.Protocol.Messages;

public sealed record ProtocolStreamResult(
    WireMessage? Message,
    ProtocolErrorCode? Error)
{
    public bool IsSuccess => Message is not null && Error is null;
};

public sealed class ProtocolStreamDecoder
{
    private readonly JsonLineFrameDecoder _framer;

    public ProtocolStreamDecoder(
        int maximumWireBytes =
            ProtocolConstants.ClientMaximumFrameWireBytes,
        TimeSpan? frameTimeout = null)
    {
        _framer = new JsonLineFrameDecoder(
            maximumWireBytes,
            frameTimeout);
    }

    public IReadOnlyList<ProtocolStreamResult> Push(
        ReadOnlySpan<byte> bytes,
        TimeSpan now)
    {
        var output = new List<ProtocolStreamResult>();

        foreach (var frame in _framer.Push(bytes, now))
        {
            if (!frame.IsSuccess)
            {
                output.Add(
                    new ProtocolStreamResult(
                        null,
                        frame.Error));
                continue;
            }

            // Payload is non-null here because IsSuccess was checked above.
            var parsed = WireMessageParser.Parse(frame.Payload!);

            output.Add(
                new ProtocolStreamResult(
                    parsed.Message,
                    parsed.Error));
        }

        return output;
    }

    public ProtocolStreamResult? PollTimeout(TimeSpan now)
    {
        var timeout = _framer.PollTimeout(now);

        // A null from the framer means no timeout yet, so there is nothing to report.
        return timeout is null
            ? null
            : new ProtocolStreamResult(
                null,
                timeout.Error);
    }

    public void Reset()
    {
        _framer.Reset();
    }
}
