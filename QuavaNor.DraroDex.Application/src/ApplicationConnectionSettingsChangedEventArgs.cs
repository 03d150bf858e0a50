namespace QuavaNor.DraroDex.Application;

/// <summary>
/// Carries the new <see cref="ApplicationConnectionSettings"/>
/// for a settings change.
/// </summary>
public sealed class ApplicationConnectionSettingsChangedEventArgs : EventArgs
{
    /// <summary>
    /// Stored as given; the constructor does no null check or validation.
    /// </summary>
    public ApplicationConnectionSettingsChangedEventArgs(ApplicationConnectionSettings settings)
    {
        Settings = settings;
    }

    public ApplicationConnectionSettings Settings { get; }
}
