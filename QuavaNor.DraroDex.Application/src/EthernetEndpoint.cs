/*
 * ToString gives "Not configured" for a blank host, otherwise Host:Port.
 */
namespace QuavaNor.DraroDex.Application;

public sealed record EthernetEndpoint(string Host, int Port)
{
    public override string ToString() => string.IsNullOrWhiteSpace(Host) ? "Not configured" : $"{Host}:{Port}";
}
