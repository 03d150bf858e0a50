/*
 * Lists the serial port names present on the machine, sorted case-insensitively.
 */
using QuavaNor.DraroDex.Application;
using System.IO.Ports;

namespace QuavaNor.DraroDex.Desktop.Infrastructure;

public sealed class WindowsServicePortCatalog : IServicePortCatalog
{
    public IReadOnlyList<string> GetPortNames()
        => [.. SerialPort.GetPortNames().Order(StringComparer.OrdinalIgnoreCase)];
}
