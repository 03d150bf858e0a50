/*
 * Returns port names synchronously as a read-only string list, with no cancellation or
 * asynchronous path.
 */
namespace QuavaNor.DraroDex.Application;

public interface IServicePortCatalog
{
    IReadOnlyList<string> GetPortNames();
}
