// Stand-in for the STM32F405 ROM bootloader on the device's UART (the chip is not available here):
// the chip's side of the byte protocol (115200 8E1 framing is not simulated; 0x7F sync, ACK 0x79 /
// NACK 0x1F, Get ID 0x02, Extended Erase 0x44, Write Memory 0x31, Read Memory 0x11) over a
// simulated 1 MiB internal Flash at 0x08000000. It plugs into the updater's own seam
// (IStm32BootloaderChannel under Stm32RomBootloaderSession, returned by an
// IFirmwareBootloaderPortFactory), because DTR/RTS cannot be set on a pseudo-terminal here.
using System.Threading.Channels;
using QuavaNor.DraroDex.FirmwareUpdate.Core;
using QuavaNor.DraroDex.FirmwareUpdater;

namespace QuavaNor.DraroDex.Stubs.Stm32BootloaderStandIn;

public sealed class Stm32BootloaderStandIn(int mcuId = Stm32BootloaderStandIn.Stm32F405McuId)
{
    public const int Stm32F405McuId = 0x0413;
    public const uint FlashBase = 0x0800_0000;
    private const byte Ack = 0x79;
    private const byte Nack = 0x1F;

    /// <summary>The simulated internal Flash; erased Flash reads 0xFF and a write can only clear bits.</summary>
    public byte[] Flash { get; } = Enumerable.Repeat((byte)0xFF, 1024 * 1024).ToArray();

    public int EraseCount { get; private set; }

    internal bool Synchronized { get; set; }

    /// <summary>The chip's side: reads the host's bytes from <paramref name="input"/> and answers.</summary>
    internal async Task ServeAsync(ChannelReader<byte> input, ChannelWriter<byte> output, CancellationToken cancellationToken)
    {
        async Task<byte> Next() => await input.ReadAsync(cancellationToken).ConfigureAwait(false);
        async Task<byte[]> NextBytes(int count)
        {
            var bytes = new byte[count];
            for (var index = 0; index < count; index++) bytes[index] = await Next().ConfigureAwait(false);
            return bytes;
        }

        void Send(params byte[] bytes)
        {
            foreach (var value in bytes) output.TryWrite(value);
        }

        async Task<uint?> AddressAsync()
        {
            var bytes = await NextBytes(5).ConfigureAwait(false);
            var address = (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
            var valid = (byte)(bytes[0] ^ bytes[1] ^ bytes[2] ^ bytes[3]) == bytes[4] && address >= FlashBase && address < FlashBase + Flash.Length;
            Send(valid ? Ack : Nack);
            return valid ? address : null;
        }

        while (true)
        {
            var command = await Next().ConfigureAwait(false);
            if (!Synchronized)
            {
                if (command == 0x7F)
                {
                    Synchronized = true;
                    Send(Ack);
                }

                continue;
            }

            if ((byte)~command != await Next().ConfigureAwait(false))
            {
                Send(Nack);
                continue;
            }

            switch (command)
            {
                case 0x02:
                    Send(Ack, 0x01, (byte)(mcuId >> 8), (byte)mcuId, Ack);
                    break;
                case 0x44:
                {
                    Send(Ack);
                    var erase = await NextBytes(3).ConfigureAwait(false);
                    if (erase[0] == 0xFF && erase[1] == 0xFF && erase[2] == 0x00)
                    {
                        Array.Fill(Flash, (byte)0xFF);
                        EraseCount++;
                        Send(Ack);
                    }
                    else
                    {
                        Send(Nack);
                    }

                    break;
                }
                case 0x31:
                {
                    Send(Ack);
                    if (await AddressAsync().ConfigureAwait(false) is not { } address) break;
                    var count = await Next().ConfigureAwait(false) + 1;
                    var data = await NextBytes(count).ConfigureAwait(false);
                    var checksum = (byte)(count - 1);
                    foreach (var value in data) checksum ^= value;
                    if (checksum != await Next().ConfigureAwait(false) || address - FlashBase + count > Flash.Length)
                    {
                        Send(Nack);
                        break;
                    }

                    for (var index = 0; index < count; index++) Flash[address - FlashBase + index] &= data[index];
                    Send(Ack);
                    break;
                }
                case 0x11:
                {
                    Send(Ack);
                    if (await AddressAsync().ConfigureAwait(false) is not { } address) break;
                    var length = await NextBytes(2).ConfigureAwait(false);
                    var count = length[0] + 1;
                    if ((byte)~length[0] != length[1] || address - FlashBase + count > Flash.Length)
                    {
                        Send(Nack);
                        break;
                    }

                    Send(Ack);
                    Send(Flash.AsSpan((int)(address - FlashBase), count).ToArray());
                    break;
                }
                default:
                    Send(Nack);
                    break;
            }
        }
    }
}

/// <summary>Hands the updater a Stm32RomBootloaderSession wired to the stand-in chip instead of a serial port.</summary>
public sealed class Stm32BootloaderStandInPortFactory(Stm32BootloaderStandIn chip) : IFirmwareBootloaderPortFactory
{
    public Task<IFirmwareBootloaderSession> AcquireAsync(string portName, CancellationToken cancellationToken)
    {
        IFirmwareBootloaderSession session = new Stm32RomBootloaderSession(new StandInChannel(chip));
        return Task.FromResult(session);
    }

    /// <summary>The wire between the updater and the chip: two byte queues.</summary>
    private sealed class StandInChannel : IStm32BootloaderChannel
    {
        private readonly Channel<byte> _toChip = Channel.CreateUnbounded<byte>();
        private readonly Channel<byte> _fromChip = Channel.CreateUnbounded<byte>();
        private readonly CancellationTokenSource _power = new();
        private readonly Stm32BootloaderStandIn _chip;
        private readonly Task _chipTask;

        public StandInChannel(Stm32BootloaderStandIn chip)
        {
            _chip = chip;
            _chipTask = Task.Run(() => chip.ServeAsync(_toChip.Reader, _fromChip.Writer, _power.Token));
        }

        // Raising RTS (NRST) resets the chip into its ROM, which waits for a new 0x7F sync.
        public void SetDtr(bool enabled)
        {
        }

        public void SetRts(bool enabled)
        {
            if (enabled) _chip.Synchronized = false;
        }

        public void DiscardBuffers()
        {
            while (_fromChip.Reader.TryRead(out _))
            {
            }
        }

        public async ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
        {
            for (var index = 0; index < data.Length; index++)
                await _toChip.Writer.WriteAsync(data.Span[index], cancellationToken).ConfigureAwait(false);
        }

        public async ValueTask<int> ReadAsync(Memory<byte> data, CancellationToken cancellationToken)
        {
            if (data.IsEmpty) return 0;
            var first = await _fromChip.Reader.ReadAsync(cancellationToken).ConfigureAwait(false);
            data.Span[0] = first;
            var count = 1;
            while (count < data.Length && _fromChip.Reader.TryRead(out var value)) data.Span[count++] = value;
            return count;
        }

        public async ValueTask DisposeAsync()
        {
            await _power.CancelAsync().ConfigureAwait(false);
            try { await _chipTask.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
            _power.Dispose();
        }
    }
}
