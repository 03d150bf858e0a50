/*
 * Runs the session's receive loop: bytes read from the serial connection into one reused buffer go
 * to a stream decoder, each decoded message goes to Dispatch, and frames that fail to decode are
 * logged and dropped. The loop ends the session when the port closes or on any exception, but
 * returns quietly when the exception follows cancellation.
 */
using Microsoft.Extensions.Logging;
using QuavaNor.DraroDex.Protocol;
using QuavaNor.DraroDex.Protocol.Messages;

namespace QuavaNor.DraroDex.Transport;

public sealed partial class UsbDeviceSession
{
    /// <summary>
    /// Reads bytes until EOF or an error, decodes frames within the frame-assembly deadline and
    /// dispatches each message. An aborted read during startup is retried after a short delay.
    /// </summary>
    private async Task ReaderLoopAsync(IUsbSerialConnection connection, CancellationToken cancellationToken)
    {
        // Created once, outside the loop, so the decoder's state carries over from one read to the
        // next.
        var decoder = new ProtocolStreamDecoder(
            ProtocolConstants.ClientMaximumFrameWireBytes, _options.FrameAssemblyDeadline);
        var buffer = new byte[ProtocolConstants.ClientMaximumFrameWireBytes];
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                int read;
                try
                {
                    read = await connection.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                }
                catch (IOException ex) when (IsOperationAborted(ex) && State != SessionState.Active &&
                                             _timeProvider.GetElapsedTime(_startedTimestamp) < _options.StartupDeadline)
                {
                    // Only aborted reads are retried, and only while the session is not yet Active
                    // and is still inside the startup deadline; any other IOException reaches the
                    // outer handler and ends the session.
                    await Task.Delay(TransientStartupReadDelay, _timeProvider, cancellationToken).ConfigureAwait(false);
                    continue;
                }
                if (read == 0)
                {
                    EndSession(new EndOfStreamException("USB SERVICE port closed."));
                    return;
                }
                // Only the first read bytes of the buffer are valid, and one chunk can produce
                // several results.
                foreach (var result in decoder.Push(buffer.AsSpan(0, read), _timeProvider.GetElapsedTime(_startedTimestamp)))
                {
                    if (result.IsSuccess) Dispatch(result.Message!);
                    else _logger.LogWarning("USB SERVICE frame dropped. Error={Error} Port={Port}", result.Error, _options.PortName);
                }
            }
        }
        catch (Exception) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception ex) { EndSession(ex); }
    }
}
