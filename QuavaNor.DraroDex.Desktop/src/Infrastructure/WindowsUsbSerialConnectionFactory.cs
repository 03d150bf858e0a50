using QuavaNor.DraroDex.Transport;
using System.IO;
using System.IO.Ports;

namespace QuavaNor.DraroDex.Desktop.Infrastructure;

/// <summary>
/// Opens the USB SERVICE port (the device's virtual COM port) with System.IO.Ports.
/// </summary>
public sealed class WindowsUsbSerialConnectionFactory : IUsbSerialConnectionFactory
{
    /// <summary>
    /// Opens 115200 8N1 with no flow control. DTR and RTS are left as the port opens them, so a
    /// port without modem lines (a pseudo-terminal) opens too.
    /// </summary>
    public ValueTask<IUsbSerialConnection> OpenAsync(string portName, CancellationToken cancellationToken)
    {
        SerialPort port = new(portName, 115_200, Parity.None, 8, StopBits.One)
        {
            Handshake = Handshake.None
        };
        try
        {
            port.Open();
            return ValueTask.FromResult<IUsbSerialConnection>(new SerialPortConnection(port));
        }
        catch
        {
            // On success the port is owned by the connection and disposed with it.
            port.Dispose();
            throw;
        }
    }

    private sealed class SerialPortConnection : IUsbSerialConnection
    {
        private readonly SerialPort _port;
        private readonly Stream _stream;

        public SerialPortConnection(SerialPort port)
        {
            _port = port;
            _stream = port.BaseStream;
        }

        public ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken)
            => _stream.ReadAsync(buffer, cancellationToken);

        public ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken)
            => _stream.WriteAsync(buffer, cancellationToken);

        public ValueTask DisposeAsync()
        {
            _port.Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
