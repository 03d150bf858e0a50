/*
 * Abstracts the serial link: a factory opens a connection by port name, and the connection reads
 * and writes raw bytes.
 */
namespace QuavaNor.DraroDex.Transport;

public interface IUsbSerialConnection : IAsyncDisposable
{
    ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken);
    ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken);
}

public interface IUsbSerialConnectionFactory
{
    ValueTask<IUsbSerialConnection> OpenAsync(string portName, CancellationToken cancellationToken);
}

/// <summary>
/// UsbDeviceSession's start path moves through Stopped, Connecting, Identifying and Active.
/// </summary>
public enum SessionState { Stopped, Connecting, Identifying, Active, Reconnecting, Faulted }
