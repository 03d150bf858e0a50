/*
 * Holds one parsed envelope: its header fields plus a cloned JSON root for reading any other
 * field.
 */
using System.Text.Json;

namespace QuavaNor.DraroDex.Protocol.Messages;

public sealed record WireMessage(
    string Protocol,
    WireMessageKind Kind,
    string RawType,
    uint? RequestId,
    string? Command,
    string? Result,
    string? RawErrorCode,
    JsonElement Root)
{
    /// <summary>
    /// Mapped on every read, so an unrecognised code string gives Unknown, not null.
    /// </summary>
    public ProtocolErrorCode? ErrorCode =>
        RawErrorCode is null
            ? null
            : ProtocolErrorCodes.Parse(RawErrorCode);
}
