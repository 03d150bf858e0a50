namespace QuavaNor.DraroDex.Protocol;

public static class ProtocolConstants
{
    /// <summary>
    /// Written into every request and required, by exact ordinal match, on every received message.
    /// </summary>
    public const string Version = "2.0";
    public const string ProductId = "QUAVANOR_DRARODEX";

    // Selected firmware configuration. This value is implementation configuration, not a
    // substitute for protocol_version or product identification in status.
    public const int FirmwareMaximumRequestWireBytes = 512;

    // Generic client-side maximum for response, telemetry, and event messages.
    public const int ClientMaximumFrameWireBytes = 4 * 1024 + 512 + 1;

    public static readonly TimeSpan FirmwareFrameTimeout =
        TimeSpan.FromSeconds(2);
}
