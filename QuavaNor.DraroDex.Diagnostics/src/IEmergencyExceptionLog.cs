/*
 * Contract for writing an exception record under a named channel.
 */
namespace QuavaNor.DraroDex.Diagnostics;

public interface IEmergencyExceptionLog
{
    void Write(string channel, Exception? exception, string detail);
}
