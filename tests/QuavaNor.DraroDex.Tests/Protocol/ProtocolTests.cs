/*
 * Tests the protocol pieces on their own. ProtocolRequestWriter must produce exact
 * newline-terminated JSON. ProtocolStreamDecoder must turn pushed bytes into one result per frame
 * and expire partial frames, and RequestIdAllocator must wrap around. Error codes must round-trip
 * through their wire values. Time is passed in as TimeSpan values, so timeouts are tested without
 * waiting.
 */
using System.Text;
using QuavaNor.DraroDex.Protocol;
using QuavaNor.DraroDex.Protocol.Correlation;
using QuavaNor.DraroDex.Protocol.Messages;
using QuavaNor.DraroDex.Protocol.Requests;

namespace QuavaNor.DraroDex.Tests.Protocol;

public sealed class ProtocolTests
{
    /// <summary>
    /// Base timestamp for every Push and PollTimeout call; only offsets from it matter.
    /// </summary>
    private static readonly TimeSpan T0 = TimeSpan.FromSeconds(10);

    [Fact]
    public void Written_request_decodes_back_through_the_stream_decoder()
    {
        var frame = ProtocolRequestWriter.Write(7, "GET_CONFIG", new { after_seq = 3 });
        Assert.Equal((byte)'\n', frame[^1]);
        Assert.Equal("{\"protocol\":\"2.0\",\"type\":\"request\",\"request_id\":7,\"command\":\"GET_CONFIG\",\"params\":{\"after_seq\":3}}\n",
            Encoding.UTF8.GetString(frame));
        // Even without parameters, the writer emits an empty params object.
        Assert.EndsWith("\"params\":{}}\n", Encoding.UTF8.GetString(ProtocolRequestWriter.Write(1, "X")));
        // Request id 0 is rejected.
        Assert.Throws<ArgumentOutOfRangeException>(() => ProtocolRequestWriter.Write(0, "X"));

        var decoder = new ProtocolStreamDecoder();
        // The first 20 bytes hold no newline, so nothing decodes until the second push completes
        // the frame.
        Assert.Empty(decoder.Push(frame.AsSpan(0, 20), T0));
        var result = Assert.Single(decoder.Push(frame.AsSpan(20), T0));
        Assert.True(result.IsSuccess);
        Assert.Equal(WireMessageKind.Request, result.Message!.Kind);
        Assert.Equal(7u, result.Message.RequestId);
        Assert.Equal("GET_CONFIG", result.Message.Command);
    }

    [Fact]
    public void Stream_decoder_reports_each_bad_frame_and_keeps_going()
    {
        // The 64-byte limit makes the 80-character line below FrameTooLong.
        var decoder = new ProtocolStreamDecoder(maximumWireBytes: 64);
        // Each line yields one result in order. The lines are an empty line, a valid event ending
        // in CRLF, an oversized line, non-JSON, an array instead of an object, protocol "2"
        // instead of "2.0", an unknown type and a response with request_id 0.
        var input = "\n" +
                    "{\"protocol\":\"2.0\",\"type\":\"event\",\"seq\":1,\"code\":\"X\"}\r\n" +
                    new string('x', 80) + "\n" +
                    "{not json}\n" +
                    "[1]\n" +
                    "{\"protocol\":\"2\",\"type\":\"event\"}\n" +
                    "{\"protocol\":\"2.0\",\"type\":\"gossip\"}\n" +
                    "{\"protocol\":\"2.0\",\"type\":\"response\",\"request_id\":0}\n";
        var results = decoder.Push(Encoding.UTF8.GetBytes(input), T0);

        Assert.Equal(
            [ProtocolErrorCode.EmptyFrame, null, ProtocolErrorCode.FrameTooLong, ProtocolErrorCode.InvalidJson,
             ProtocolErrorCode.InvalidEnvelope, ProtocolErrorCode.UnsupportedProtocol, null, ProtocolErrorCode.InvalidRequestId],
            results.Select(result => result.Error));
        Assert.Equal(WireMessageKind.Event, results[1].Message!.Kind);
        // An unknown type is not an error: it decodes as Unknown and keeps its raw type.
        Assert.Equal(WireMessageKind.Unknown, results[6].Message!.Kind);
        Assert.Equal("gossip", results[6].Message!.RawType);

        // A UTF-8 byte order mark before the object is refused as InvalidEncoding, not skipped.
        var bom = decoder.Push([0xef, 0xbb, 0xbf, (byte)'{', (byte)'}', (byte)'\n'], T0);
        Assert.Equal(ProtocolErrorCode.InvalidEncoding, Assert.Single(bom).Error);
    }

    [Fact]
    public void Partial_frame_times_out_and_its_tail_is_discarded()
    {
        var decoder = new ProtocolStreamDecoder(frameTimeout: TimeSpan.FromSeconds(2));
        Assert.Empty(decoder.Push(Encoding.UTF8.GetBytes("{\"protocol\":"), T0));
        // Nothing expires at 1.9 s, and the timeout fires at exactly 2 s, so the limit is
        // inclusive.
        Assert.Null(decoder.PollTimeout(T0 + TimeSpan.FromSeconds(1.9)));
        Assert.Equal(ProtocolErrorCode.FrameTimeout, decoder.PollTimeout(T0 + TimeSpan.FromSeconds(2))!.Error);

        // The tail of the expired frame is dropped up to its newline; only the following telemetry
        // frame decodes.
        var late = decoder.Push(Encoding.UTF8.GetBytes("\"2.0\"}\n{\"protocol\":\"2.0\",\"type\":\"telemetry\"}\n"), T0 + TimeSpan.FromSeconds(3));
        var message = Assert.Single(late);
        Assert.Equal(WireMessageKind.Telemetry, message.Message!.Kind);
    }

    [Fact]
    public void Request_ids_skip_zero_and_active_ids()
    {
        // Starting at MaxValue-1, rents give MaxValue-1, then MaxValue, then wrap past 0 to 1.
        var allocator = new RequestIdAllocator(uint.MaxValue - 1);
        var first = allocator.Rent();
        Assert.Equal(uint.MaxValue - 1, first);
        Assert.Equal(uint.MaxValue, allocator.Rent());
        Assert.Equal(1u, allocator.Rent());
        Assert.True(allocator.Release(first));
        // Releasing the same id a second time returns false.
        Assert.False(allocator.Release(first));

        // A starting value of 0 is skipped, so the first id is 1.
        var wrapped = new RequestIdAllocator(0);
        Assert.Equal(1u, wrapped.Rent());
        Assert.Equal(2u, wrapped.Rent());
        // Clear empties the active set but keeps the counter, so the next id is 3, not 1.
        wrapped.Clear();
        Assert.Equal(0, wrapped.ActiveCount);
        Assert.Equal(3u, wrapped.Rent());
    }

    [Fact]
    public void Every_error_code_round_trips_through_its_wire_value_and_others_parse_as_unknown()
    {
        foreach (var code in Enum.GetValues<ProtocolErrorCode>())
            Assert.Equal(code, ProtocolErrorCodes.Parse(code.ToWireValue()));
        // Lower-case or unlisted names parse as Unknown rather than throwing.
        Assert.Equal(ProtocolErrorCode.Unknown, ProtocolErrorCodes.Parse("unknown_command"));
        Assert.Equal(ProtocolErrorCode.Unknown, ProtocolErrorCodes.Parse("SOMETHING_NEW"));
    }
}
