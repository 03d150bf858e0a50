namespace QuavaNor.DraroDex.FirmwareUpdater;

/// <summary>
/// Minimal serial-boundary used by the unit-testable STM32 ROM protocol session. DTR drives boot0 (low while DTR
/// is set); RTS drives NRST (held low while RTS is set), so an RTS pulse restarts the chip.
/// </summary>
public interface IStm32BootloaderChannel : IAsyncDisposable
{
    void SetDtr(bool enabled);

    void SetRts(bool enabled);

    void DiscardBuffers();

    ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken);

    /// <summary>
    /// This may return fewer bytes than requested. The session treats zero or less as a closed
    /// port.
    /// </summary>
    ValueTask<int> ReadAsync(Memory<byte> data, CancellationToken cancellationToken);
}
