namespace QuavaNor.DraroDex.FirmwareUpdater;

using System.IO.Ports;
using QuavaNor.DraroDex.FirmwareUpdate.Core;

/// <summary>
/// Owns the Windows-only CH340 adapter implementation. The serial port is held for the lifetime of the session.
/// </summary>
public sealed class WindowsStm32BootloaderPortFactory : IFirmwareBootloaderPortFactory
{
    /// <summary>
    /// Opens 115200 8E1 with no flow control and no implicit DTR/RTS signals.
    /// </summary>
    public Task<IFirmwareBootloaderSession> AcquireAsync(string portName, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(portName);
        cancellationToken.ThrowIfCancellationRequested();
        // The framing is 115200 baud, even parity, 8 data bits and 1 stop bit. DTR and RTS start
        // off, so opening the port leaves the reset and boot lines unasserted.
        SerialPort port = new(portName, 115_200, Parity.Even, 8, StopBits.One)
        {
            Handshake = Handshake.None,
            DtrEnable = false,
            RtsEnable = false,
            ReadBufferSize = 4096,
            WriteBufferSize = 1024
        };
        try
        {
            port.Open();
            IFirmwareBootloaderSession session = new Stm32RomBootloaderSession(new SerialPortBootloaderChannel(port));
            return Task.FromResult(session);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // The port is disposed here only when opening fails. On success it is owned by the
            // channel and disposed through the session.
            port.Dispose();
            throw new IOException($"Cannot acquire serial port {portName}. It may be busy or the CH340 driver may be unavailable.", exception);
        }
    }
}
