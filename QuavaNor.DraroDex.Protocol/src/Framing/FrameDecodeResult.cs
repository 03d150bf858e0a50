/*
 * Holds the outcome of decoding one frame, either the payload bytes or a protocol error, built
 * through the two factories.
 */
namespace QuavaNor.DraroDex.Protocol.Framing;

public sealed record FrameDecodeResult(
    byte[]? Payload,
    ProtocolErrorCode? Error)
{
    /// <summary>
    /// True only when there is a payload and no error.
    /// </summary>
    public bool IsSuccess =>
        Payload is not null &&
        Error is null;

    public static FrameDecodeResult Success(byte[] payload)
    {
        return new FrameDecodeResult(payload, null);
    }

    public static FrameDecodeResult Failure(ProtocolErrorCode error)
    {
        return new FrameDecodeResult(null, error);
    }
}
