/*
 * Drives the STM32 ROM UART bootloader over a channel: each exchange writes a few bytes and then
 * waits for a single ACK byte. A NACK or any other byte becomes an InvalidDataException naming the
 * operation and phase. EnterRomBootloaderAsync must run first, because it resets the chip into the
 * ROM and sends the 0x7F sync. Commands then start with an opcode and its complement, and
 * addresses and data are sent with XOR checksums. BootApplicationAsync resets the chip again with
 * boot0 low.
 */
namespace QuavaNor.DraroDex.FirmwareUpdater;

using QuavaNor.DraroDex.FirmwareUpdate.Core;

/// <summary>
/// Implements the fixed 115200 8E1 STM32 ROM UART protocol behind the Core firmware-session contract.
/// </summary>
public sealed class Stm32RomBootloaderSession(
    IStm32BootloaderChannel channel,
    Func<TimeSpan, CancellationToken, Task>? delay = null) : IFirmwareBootloaderSession
{
    private const byte Acknowledge = 0x79;
    private const byte NegativeAcknowledge = 0x1F;
    private readonly IStm32BootloaderChannel _channel = channel ?? throw new ArgumentNullException(nameof(channel));
    /// <summary>
    /// Tests can inject a delay that completes at once, so the reset timing steps do not really
    /// wait.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay = delay ?? Task.Delay;

    /// <summary>
    /// Actively holds NRST low long enough to guarantee the first executable STM32 edge while boot0 is high before
    /// synchronizing the ROM bootloader.
    /// </summary>
    public async Task EnterRomBootloaderAsync(CancellationToken cancellationToken)
    {
        // According to the channel contract, clearing DTR raises boot0 and setting RTS holds NRST
        // low. The chip therefore restarts into the ROM after the 100 ms pulse and gets 200 ms to
        // start before stale bytes are discarded and the sync byte is sent.
        _channel.SetDtr(false);
        _channel.SetRts(true);
        await _delay(TimeSpan.FromMilliseconds(100), cancellationToken).ConfigureAwait(false);
        _channel.SetRts(false);
        await _delay(TimeSpan.FromMilliseconds(200), cancellationToken).ConfigureAwait(false);
        _channel.DiscardBuffers();

        await WriteAsync(new byte[] { 0x7F }, cancellationToken).ConfigureAwait(false);
        await ExpectAcknowledgeAsync("EnterRomBootloader phase=SyncAck", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses Get ID and returns the MCU product identifier as deterministic evidence.
    /// </summary>
    public async Task<int> IdentifyMcuAsync(CancellationToken cancellationToken)
    {
        await CommandAsync(0x02, "GetId command=0x02", cancellationToken).ConfigureAwait(false);
        // The first reply byte is the identifier length minus one; for example, 0x01 means two
        // identifier bytes follow. Lengths above 4 are rejected so the result fits an int.
        int idLengthMinusOne = (await ReadExactAsync(1, cancellationToken).ConfigureAwait(false))[0];
        int idLength = idLengthMinusOne + 1;
        if (idLength <= 0 || idLength > 4)
        {
            throw new InvalidDataException($"STM32 ROM returned an invalid MCU identifier length: {idLength}.");
        }

        byte[] identifier = await ReadExactAsync(idLength, cancellationToken).ConfigureAwait(false);
        await ExpectAcknowledgeAsync("GetId command=0x02 phase=CompletionAck", cancellationToken).ConfigureAwait(false);

        // The bytes are folded big-endian; for example, 0x12, 0x34 gives 0x1234.
        int mcuIdentifier = 0;
        foreach (byte part in identifier)
        {
            mcuIdentifier = (mcuIdentifier << 8) | part;
        }

        return mcuIdentifier;
    }

    /// <summary>
    /// Executes STM32 Extended Erase with the global mass-erase code and waits for the complete terminal ACK.
    /// </summary>
    public async Task EraseInternalFlashAsync(CancellationToken cancellationToken)
    {
        await CommandAsync(0x44, "ExtendedErase command=0x44", cancellationToken).ConfigureAwait(false);
        // The two-byte erase code 0xFFFF is followed by its XOR, 0x00. The ACK read has no timeout
        // of its own, so only the token limits how long the erase wait lasts.
        await WriteAsync(new byte[] { 0xFF, 0xFF, 0x00 }, cancellationToken).ConfigureAwait(false);
        await ExpectAcknowledgeAsync("ExtendedErase command=0x44 phase=EraseAck", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Programs one RM0400-valid block through the XOR-checked Write Memory sequence.
    /// </summary>
    public async Task ProgramInternalFlashAsync(uint address, ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        // The block length is sent as one byte holding length minus one, which allows at most 256
        // bytes.
        if (data.Length is < 1 or > 256)
        {
            throw new ArgumentOutOfRangeException(nameof(data), "A write block must contain 1..256 bytes.");
        }

        // The range is checked before any byte is sent, so a rejected request leaves the
        // bootloader waiting for a command.
        ValidateInternalFlashRange(address, data.Length);
        string operation = $"WriteMemory command=0x31 address=0x{address:X8} length={data.Length}";
        await CommandAsync(0x31, operation, cancellationToken).ConfigureAwait(false);
        await AddressAsync(address, operation, cancellationToken).ConfigureAwait(false);
        // The payload is laid out as [N-1][data][XOR of all previous bytes]; for example, data AA
        // 55 is sent as 01 AA 55 FE.
        byte[] payload = new byte[data.Length + 2];
        payload[0] = checked((byte)(data.Length - 1));
        data.Span.CopyTo(payload.AsSpan(1));
        payload[^1] = Checksum(payload.AsSpan(0, payload.Length - 1));
        await WriteAsync(payload, cancellationToken).ConfigureAwait(false);
        await ExpectAcknowledgeAsync(operation + " phase=DataAck", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads one block back through the XOR-checked Read Memory sequence for deterministic partial verification.
    /// </summary>
    public async Task<ReadOnlyMemory<byte>> ReadInternalFlashAsync(uint address, int length, CancellationToken cancellationToken)
    {
        if (length is < 1 or > 256)
        {
            throw new ArgumentOutOfRangeException(nameof(length), "A read block must contain 1..256 bytes.");
        }

        ValidateInternalFlashRange(address, length);
        string operation = $"ReadMemory command=0x11 address=0x{address:X8} length={length}";
        await CommandAsync(0x11, operation, cancellationToken).ConfigureAwait(false);
        await AddressAsync(address, operation, cancellationToken).ConfigureAwait(false);
        byte lengthMinusOne = checked((byte)(length - 1));
        // The length byte is followed by its complement; for example, 256 bytes is sent as 0xFF,
        // 0x00. After the ACK, the data arrives with no trailing ACK.
        await WriteAsync(new byte[] { lengthMinusOne, (byte)~lengthMinusOne }, cancellationToken).ConfigureAwait(false);
        await ExpectAcknowledgeAsync(operation + " phase=LengthAck", cancellationToken).ConfigureAwait(false);
        return await ReadExactAsync(length, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Releases NRST while boot0 is low and leaves the native USB Virtual COM Port according to timing/USB policy.
    /// </summary>
    public async Task BootApplicationAsync(CancellationToken cancellationToken)
    {
        // Setting DTR holds boot0 low, so the NRST pulse restarts the application. No sync is sent
        // and no reply is read afterward.
        _channel.SetDtr(true);
        _channel.SetRts(true);
        await _delay(TimeSpan.FromMilliseconds(100), cancellationToken).ConfigureAwait(false);
        _channel.SetRts(false);
        await _delay(TimeSpan.FromMilliseconds(200), cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // The finally block disposes the channel even if setting a line throws.
        try
        {
            _channel.SetDtr(true);
            _channel.SetRts(false);
        }
        finally
        {
            await _channel.DisposeAsync().ConfigureAwait(false);
        }
    }

    private async Task CommandAsync(byte command, string operation, CancellationToken cancellationToken)
    {
        // Every command is the opcode followed by its bitwise complement; for example, 0x31 is
        // sent as 0x31, 0xCE.
        await WriteAsync(new byte[] { command, (byte)~command }, cancellationToken).ConfigureAwait(false);
        await ExpectAcknowledgeAsync(operation + " phase=CommandAck", cancellationToken).ConfigureAwait(false);
    }

    private async Task AddressAsync(uint address, string operation, CancellationToken cancellationToken)
    {
        // The address is sent big-endian and then XORed; for example, 0x08000100 is sent as 08 00
        // 01 00 09.
        byte[] packet = [(byte)(address >> 24), (byte)(address >> 16), (byte)(address >> 8), (byte)address, 0];
        packet[4] = Checksum(packet.AsSpan(0, 4));
        await WriteAsync(packet, cancellationToken).ConfigureAwait(false);
        await ExpectAcknowledgeAsync(operation + " phase=AddressAck", cancellationToken).ConfigureAwait(false);
    }

    private async Task ExpectAcknowledgeAsync(string context, CancellationToken cancellationToken)
    {
        byte got;
        try
        {
            // End-of-stream and IO errors are rethrown with the operation context; other
            // exceptions, such as cancellation, pass through unchanged.
            got = (await ReadExactAsync(1, cancellationToken).ConfigureAwait(false))[0];
        }
        catch (EndOfStreamException exception)
        {
            throw new EndOfStreamException($"STM32 ROM {context}: serial stream ended before ACK 0x79.", exception);
        }
        catch (IOException exception)
        {
            throw new IOException($"STM32 ROM {context}: serial read failed before ACK 0x79: {exception.Message}", exception);
        }

        if (got != Acknowledge)
        {
            string prefix = got == NegativeAcknowledge ? "NACK" : "unexpected byte";
            throw new InvalidDataException($"STM32 ROM {context}: expected ACK 0x79, received {prefix} 0x{got:X2}.");
        }
    }

    private async Task<byte[]> ReadExactAsync(int length, CancellationToken cancellationToken)
    {
        byte[] output = new byte[length];
        int offset = 0;
        while (offset < output.Length)
        {
            int read = await _channel.ReadAsync(output.AsMemory(offset), cancellationToken).ConfigureAwait(false);
            // A non-positive count is taken to mean the port closed, which ends the loop instead
            // of spinning.
            if (read <= 0)
            {
                throw new EndOfStreamException("STM32 ROM serial port was closed.");
            }

            offset += read;
        }

        return output;
    }

    private async Task WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        await _channel.WriteAsync(data, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// XOR of every byte; an empty span gives 0.
    /// </summary>
    private static byte Checksum(ReadOnlySpan<byte> data)
    {
        byte checksum = 0;
        foreach (byte value in data)
        {
            checksum ^= value;
        }

        return checksum;
    }

    /// <summary>
    /// The allowed range is the 1 MiB starting at 0x0800_0000, with the end exclusive. The sum is
    /// computed in ulong so it cannot wrap. For example, address 0x080FFF80 with 256 bytes ends at
    /// 0x08100080, which is past the limit, so it throws.
    /// </summary>
    private static void ValidateInternalFlashRange(uint address, int length)
    {
        ulong start = address;
        ulong end = start + checked((uint)length);
        const ulong flashBase = 0x0800_0000UL;
        const ulong flashLimit = flashBase + (1024UL * 1024UL);
        if (start < flashBase || end > flashLimit)
        {
            throw new ArgumentOutOfRangeException(nameof(address), "STM32 ROM operation is outside internal Flash.");
        }
    }
}
