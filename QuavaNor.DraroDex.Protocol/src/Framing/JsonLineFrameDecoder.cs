using System.Text;

namespace QuavaNor.DraroDex.Protocol.Framing;

/// <summary>
/// Incrementally extracts LF-delimited JSON frames from stream bytes.
/// </summary>
public sealed class JsonLineFrameDecoder
{
    /// <summary>
    /// Payload limit is this value minus one, because the terminating LF counts toward the wire
    /// size.
    /// </summary>
    private readonly int _maximumWireBytes;
    private readonly TimeSpan _frameTimeout;
    private readonly List<byte> _buffer = [];
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    private TimeSpan? _frameStartedAt;
    private bool _discardUntilLineFeed;

    /// <summary>Initializes a decoder with RS-003 wire-size and timeout defaults.</summary>
    public JsonLineFrameDecoder(
        int maximumWireBytes = ProtocolConstants.ClientMaximumFrameWireBytes,
        TimeSpan? frameTimeout = null)
    {
        // Two is the smallest size that holds one payload byte plus the LF.
        if (maximumWireBytes < 2)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumWireBytes));
        }

        _maximumWireBytes = maximumWireBytes;
        _frameTimeout = frameTimeout ?? ProtocolConstants.FirmwareFrameTimeout;
        if (_frameTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(frameTimeout));
        }
    }

    /// <summary>True when the stream has started receiving a frame that has not completed.</summary>
    public bool HasPartialFrame => _buffer.Count > 0;

    /// <summary>
    /// Returns the remaining time before the first byte of a partial frame times out.
    /// The time is zero once expired and null when no frame timing is active.
    /// </summary>
    public TimeSpan? TimeUntilTimeout(TimeSpan now)
    {
        if (_frameStartedAt is null)
        {
            return null;
        }

        // For example, a frame started at 10 s with a 2 s timeout, polled at 11.5 s, has 0.5 s
        // left.
        var remaining = _frameTimeout - (now - _frameStartedAt.Value);
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }

    /// <summary>Adds bytes and returns all completed frame results.</summary>
    public IReadOnlyList<FrameDecodeResult> Push(ReadOnlySpan<byte> bytes, TimeSpan now)
    {
        var results = new List<FrameDecodeResult>();
        // Checked before consuming new bytes, so bytes arriving after expiry are discarded up to
        // the next LF rather than extending the stale frame.
        var timeout = PollTimeout(now);
        if (timeout is not null)
        {
            results.Add(timeout);
        }

        foreach (var value in bytes)
        {
            if (_discardUntilLineFeed)
            {
                if (value == 0x0a)
                {
                    _discardUntilLineFeed = false;
                }

                continue;
            }

            // An LF with nothing buffered still completes a frame and yields EmptyFrame.
            if (value == 0x0a)
            {
                results.Add(CompleteFrame());
                continue;
            }

            // Timing starts at the first non-LF byte, so a bare LF never starts the timer.
            _frameStartedAt ??= now;
            // With the default 4609 at most 4608 bytes are buffered. The rest of an oversized line
            // is then skipped so its tail is not decoded as a new frame.
            if (_buffer.Count >= _maximumWireBytes - 1)
            {
                _buffer.Clear();
                _frameStartedAt = null;
                _discardUntilLineFeed = true;
                results.Add(FrameDecodeResult.Failure(ProtocolErrorCode.FrameTooLong));
                continue;
            }

            _buffer.Add(value);
        }

        return results;
    }

    /// <summary>Reports a partial-frame timeout without waiting for another byte.</summary>
    public FrameDecodeResult? PollTimeout(TimeSpan now)
    {
        if (_frameStartedAt is null || (now - _frameStartedAt.Value) < _frameTimeout)
        {
            return null;
        }

        _buffer.Clear();
        _frameStartedAt = null;
        _discardUntilLineFeed = true;
        return FrameDecodeResult.Failure(ProtocolErrorCode.FrameTimeout);
    }

    /// <summary>Clears a partial frame after a session/stream reset.</summary>
    public void Reset()
    {
        _buffer.Clear();
        _frameStartedAt = null;
        // Unlike the failure paths, this also drops discard mode, since a fresh stream has no
        // leftover tail to skip.
        _discardUntilLineFeed = false;
    }

    private FrameDecodeResult CompleteFrame()
    {
        var payload = _buffer.ToArray();
        _buffer.Clear();
        _frameStartedAt = null;

        // Strips one trailing CR so CRLF endings are accepted; a lone CRLF becomes EmptyFrame.
        if (payload.Length > 0 && payload[^1] == (byte)'\r')
        {
            Array.Resize(ref payload, payload.Length - 1);
        }

        if (payload.Length == 0)
        {
            return FrameDecodeResult.Failure(ProtocolErrorCode.EmptyFrame);
        }

        // A byte-order mark is rejected even though it is valid UTF-8.
        if (payload.AsSpan().StartsWith(new byte[] { 0xef, 0xbb, 0xbf }))
        {
            return FrameDecodeResult.Failure(ProtocolErrorCode.InvalidEncoding);
        }

        try
        {
            // The decoded string is only a validity check; the raw bytes are returned.
            _ = StrictUtf8.GetString(payload);
            return FrameDecodeResult.Success(payload);
        }
        catch (DecoderFallbackException)
        {
            return FrameDecodeResult.Failure(ProtocolErrorCode.InvalidEncoding);
        }
    }
}
