/*
 * Outcome of parsing one message, either a WireMessage on success or an error code on failure,
 * made through Success and Failure.
 */
namespace QuavaNor.DraroDex.Protocol.Messages;

public sealed record WireMessageParseResult(
    WireMessage? Message,
    ProtocolErrorCode? Error)
{
    public bool IsSuccess =>
        Message is not null &&
        Error is null;

    public static WireMessageParseResult Success(
        WireMessage message)
    {
        return new WireMessageParseResult(message, null);
    }

    public static WireMessageParseResult Failure(
        ProtocolErrorCode error)
    {
        return new WireMessageParseResult(null, error);
    }
}
