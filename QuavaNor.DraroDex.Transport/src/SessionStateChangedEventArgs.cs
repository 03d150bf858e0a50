/*
 * Carries the new SessionState to handlers of a state-change event.
 */
namespace QuavaNor.DraroDex.Transport;

public sealed class SessionStateChangedEventArgs(SessionState state) : EventArgs
{
    public SessionState State { get; } = state;
}
