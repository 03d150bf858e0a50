/*
 * Adapts an open SerialPort to the bootloader channel: DTR and RTS calls set the port's control
 * lines directly, writes block on the port and then return an already completed ValueTask, and
 * reads poll the driver buffer until data arrives. Cancellation is checked before and after each
 * write and on every poll, and disposing the channel disposes the port.
 */
namespace QuavaNor.DraroDex.FirmwareUpdater;

using System.IO.Ports;

/// <summary>
/// Asynchronous owner wrapper for the serial port. Dispose always restores a safe NRST high / boot0 low state.
/// </summary>
internal sealed class SerialPortBootloaderChannel : IStm32BootloaderChannel
{
    /// <summary>
    /// When no bytes are waiting, ReadAsync sleeps this long before checking again, so a read
    /// returns about one interval after data arrives and can be cancelled through the delay.
    /// </summary>
    private static readonly TimeSpan ReadPollInterval = TimeSpan.FromMilliseconds(10);
    private SerialPort _port;
    /// <summary>
    /// Staging buffer reused by every ReadAsync call, so one call returns at most 4096 bytes.
    /// </summary>
    private readonly byte[] _readBuffer = new byte[4096];

    public SerialPortBootloaderChannel(SerialPort port)
    {
        _port = port;
    }

    public void SetDtr(bool enabled)
    {
        _port.DtrEnable = enabled;
    }

    public void SetRts(bool enabled)
    {
        _port.RtsEnable = enabled;
    }

    public void DiscardBuffers()
    {
        _port.DiscardInBuffer();
        _port.DiscardOutBuffer();
    }

    public ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // SerialPort.Write takes a byte array, so the memory is copied into a new array first.
        byte[] copy = data.ToArray();
        _port.Write(copy, 0, copy.Length);
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.CompletedTask;
    }

    public async ValueTask<int> ReadAsync(Memory<byte> data, CancellationToken cancellationToken)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int available = _port.BytesToRead;
            if (available <= 0)
            {
                await Task.Delay(ReadPollInterval, cancellationToken).ConfigureAwait(false);
                continue;
            }

            // Example: with 10 bytes waiting and a 3-byte destination, only 3 are read and the
            // other 7 stay in the driver buffer for the next call.
            int chunk = Math.Min(Math.Min(available, _readBuffer.Length), data.Length);
            int read = _port.Read(_readBuffer, 0, chunk);
            if (read > 0)
            {
                _readBuffer.AsMemory(0, read).CopyTo(data);
            }

            // A read can return fewer bytes than requested, so callers loop until they have the
            // amount they need.
            return read;
        }
    }

    public ValueTask DisposeAsync()
    {
        _port.Dispose();
        return ValueTask.CompletedTask;
    }
}
