/*
 * Exposes each device step over one acquired port: entering the ROM bootloader, identifying the
 * MCU as an int, erasing, programming and reading internal flash by address, and booting the
 * application.
 */
namespace QuavaNor.DraroDex.FirmwareUpdate.Core;

public interface IFirmwareBootloaderSession : IAsyncDisposable
{
    Task EnterRomBootloaderAsync(CancellationToken cancellationToken);

    Task<int> IdentifyMcuAsync(CancellationToken cancellationToken);

    Task EraseInternalFlashAsync(CancellationToken cancellationToken);

    Task ProgramInternalFlashAsync(uint address, ReadOnlyMemory<byte> data, CancellationToken cancellationToken);

    Task<ReadOnlyMemory<byte>> ReadInternalFlashAsync(uint address, int length, CancellationToken cancellationToken);

    Task BootApplicationAsync(CancellationToken cancellationToken);
}
