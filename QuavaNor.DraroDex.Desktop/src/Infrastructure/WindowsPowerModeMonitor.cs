/*
 * Hosted service that listens to Windows power mode events and passes Suspend and Resume to
 * ApplicationPowerLifecycle. Transitions are chained, so each starts only after the previous one
 * finishes. A failure is logged without breaking the chain. The started flag, the event
 * subscription and the pending chain all change under one lock. Stopping unsubscribes and then
 * waits for the last queued transition.
 */
using QuavaNor.DraroDex.Application;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace QuavaNor.DraroDex.Desktop.Infrastructure;

internal sealed class WindowsPowerModeMonitor : IHostedService
{
    private ApplicationPowerLifecycle _lifecycle;

    private ILogger<WindowsPowerModeMonitor> _logger;

    private readonly object _gate = new();
    /// <summary>
    /// The tail of the transition chain. It starts completed, so the first transition runs at once.
    /// </summary>
    private Task _pendingTransition = Task.CompletedTask;
    private bool _started;

    public WindowsPowerModeMonitor(
        ApplicationPowerLifecycle lifecycle,
        ILogger<WindowsPowerModeMonitor> logger)
    {
        _lifecycle = lifecycle;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            // A second start does nothing, so the handler is never attached twice.
            if (_started)
            {
                return Task.CompletedTask;
            }

            SystemEvents.PowerModeChanged += OnPowerModeChanged;
            _started = true;
        }

        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        Task pending;
        lock (_gate)
        {
            if (!_started)
            {
                return;
            }

            _started = false;
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            // Captured under the lock. Events arriving after _started is cleared are dropped, so
            // no newer transition is queued behind this one.
            pending = _pendingTransition;
        }

        // Cancelling the token stops only this wait; the queued transition itself keeps running.
        await pending.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs args)
    {
        // Other modes, such as StatusChange, map to null and are ignored.
        Func<CancellationToken, Task>? transition = args.Mode switch
        {
            PowerModes.Resume => _lifecycle.ResumeAsync,
            PowerModes.Suspend => _lifecycle.SuspendAsync,
            _ => null
        };
        if (transition is null)
        {
            return;
        }

        lock (_gate)
        {
            if (!_started)
            {
                return;
            }

            // Each new transition awaits the previous tail before running. Suspend then Resume
            // therefore run in that order even if Suspend is slow.
            _pendingTransition = RunTransitionAsync(
                _pendingTransition,
                transition,
                args.Mode);
        }
    }

    private async Task RunTransitionAsync(
        Task predecessor,
        Func<CancellationToken, Task> transition,
        PowerModes mode)
    {
        try
        {
            await predecessor.ConfigureAwait(false);
            // Runs with CancellationToken.None, so a transition that has started is never
            // cancelled from here.
            await transition(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogError(
                exception,
                "Power mode transition failed. Mode={Mode}",
                mode);
        }
    }
}
