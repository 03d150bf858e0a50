/*
 * Immutable outcome of a mount test, where firmware, round-trip time and error default to null.
 */
namespace QuavaNor.DraroDex.Domain;

public sealed record MountTestResult(OperationState State, uint? OperationId, string? MountFirmware = null, ulong? RttMs = null, string? Error = null);
