using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace QuavaNor.DraroDex.Application;

/// <summary>
/// Coordinates application-shell power transitions without issuing any
/// device command. <see cref="SuspendAsync"/> disconnects an operational
/// session exactly once and remembers whether resume should restore it.
/// </summary>
public sealed class ApplicationPowerLifecycle
{
    private readonly IEthernetConnectionService _ethernetConnection;
    private readonly ILogger<ApplicationPowerLifecycle> _logger;
    private readonly SemaphoreSlim _transitions;
    private bool _suspended;
    private bool _reconnectOnResume;

    /// <summary>
    /// Initializes a lifecycle coordinator around a connection that is owned
    /// by the composition root.
    /// </summary>
    public ApplicationPowerLifecycle(
        IEthernetConnectionService ethernetConnection,
        ILogger<ApplicationPowerLifecycle>? logger = null)
    {
        _ethernetConnection = ethernetConnection;
        _logger = logger
            ?? NullLogger<ApplicationPowerLifecycle>.Instance;
        // A single-slot semaphore serializes suspend and resume across awaits, so the two flags
        // are only read and written while it is held.
        _transitions = new SemaphoreSlim(1, 1);
    }

    /// <summary>Applies foreground suspension semantics.</summary>
    public async Task SuspendAsync(
        CancellationToken cancellationToken = default)
    {
        await _transitions.WaitAsync(cancellationToken)
            .ConfigureAwait(false);
        try
        {
            // A repeated suspend is ignored. Without this, a second call would see Disconnected
            // and overwrite the reconnect decision with false.
            if (_suspended)
            {
                return;
            }

            // The flags are set before disconnecting, so if DisconnectAsync throws, a later resume
            // still attempts to reconnect.
            _suspended = true;
            // Any state other than Disconnected counts as an operational session that resume
            // should restore.
            _reconnectOnResume = _ethernetConnection.Status.State
                != EthernetConnectionState.Disconnected;
            _logger.LogInformation(
                "Application suspend detected. Disconnecting operational session={Disconnect}",
                _reconnectOnResume);
            if (_reconnectOnResume)
            {
                // No token is passed here, so cancellation only affects waiting for the gate, not
                // the disconnect itself.
                await _ethernetConnection.DisconnectAsync()
                    .ConfigureAwait(false);
            }
        }
        finally
        {
            _transitions.Release();
        }
    }

    /// <summary>
    /// Restores the prior operational connection when the platform signals
    /// foreground resume.
    /// </summary>
    public async Task ResumeAsync(
        CancellationToken cancellationToken = default)
    {
        await _transitions.WaitAsync(cancellationToken)
            .ConfigureAwait(false);
        try
        {
            // A resume without a matching suspend does nothing.
            if (!_suspended)
            {
                return;
            }

            // Both flags are cleared before connecting, so a failed or cancelled connect is not
            // retried by a later resume.
            _suspended = false;
            var reconnect = _reconnectOnResume;
            _reconnectOnResume = false;
            _logger.LogInformation(
                "Application resume detected. Restoring operational session={Reconnect}",
                reconnect);
            if (reconnect)
            {
                await _ethernetConnection.ConnectAsync(cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        finally
        {
            _transitions.Release();
        }
    }
}
