using System.Net.Sockets;
using QuavaNor.DraroDex.Transport;

namespace QuavaNor.DraroDex.Tests;

/// <summary>The "port" is the device stand-in's USB SERVICE socket on 127.0.0.1, read and written as the serial line.</summary>
internal sealed class LoopbackSerialPorts(int port) : IUsbSerialConnectionFactory
{
    public async ValueTask<IUsbSerialConnection> OpenAsync(string portName, CancellationToken cancellationToken)
    {
        var client = new TcpClient();
        // A missing or busy serial port reports IOException.
        try { await client.ConnectAsync("127.0.0.1", port, cancellationToken); }
        catch (SocketException ex) { client.Dispose(); throw new IOException(ex.Message, ex); }
        return new Connection(client);
    }

    private sealed class Connection(TcpClient client) : IUsbSerialConnection
    {
        public ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken) => client.GetStream().ReadAsync(buffer, cancellationToken);
        public ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken) => client.GetStream().WriteAsync(buffer, cancellationToken);
        public ValueTask DisposeAsync() { client.Dispose(); return ValueTask.CompletedTask; }
    }
}
