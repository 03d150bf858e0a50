/*
 * Keeps a local copy of the last PowerScheduleState that the device returned on a read or
 * confirmed after a write, and exposes its fields as editable text. RefreshAsync and SaveAsync
 * both set IsBusy, which disables both commands, and both pass device state into Apply, which
 * overwrites the edit fields and announces the read-only properties. Saving is possible only after
 * a state with a revision has been read; the save sends that revision with an operation id derived
 * from the device's last write. Each Ethernet connect event triggers a refresh on the captured
 * context.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using QuavaNor.DraroDex.Application;
using QuavaNor.DraroDex.Domain;

namespace QuavaNor.DraroDex.Desktop.ViewModels;

/// <summary>
/// View model for the Schedule page. It reads the device's power schedule and writes it back
/// against the revision it read, with times entered as UTC "HH:mm" (blank for no action). It reads
/// again whenever the Ethernet connection comes up, since the start does not wait for it.
/// </summary>
public sealed class PowerScheduleViewModel : INotifyPropertyChanged
{
    private readonly IPowerScheduleOperations _operations;
    private readonly ILogger<PowerScheduleViewModel> _logger;
    /// <summary>
    /// Captured at construction; connection events arrive on other threads and are posted here.
    /// Without a context they run inline.
    /// </summary>
    private readonly SynchronizationContext? _uiContext = SynchronizationContext.Current;
    /// <summary>
    /// Stays null until the first successful read. A failed refresh keeps the previous state.
    /// </summary>
    private PowerScheduleState? _state;
    private bool _isEnabled;
    /// <summary>
    /// Times are kept as text so a blank can mean no action; Apply fills them in "HH:mm" form.
    /// </summary>
    private string _onUtcTime = string.Empty;
    private string _offUtcTime = string.Empty;
    private string _statusText = "Power schedule not read yet.";
    private bool _isBusy;

    public PowerScheduleViewModel(
        IPowerScheduleOperations operations,
        IEthernetConnectionService ethernetConnection,
        ILogger<PowerScheduleViewModel> logger)
    {
        _operations = operations;
        _logger = logger;
        RefreshCommand = new AsyncCommand(RefreshAsync, () => !IsBusy);
        // Re-evaluated by the IsBusy setter and by Apply, the only places where the busy flag or
        // the revision changes.
        SaveCommand = new AsyncCommand(SaveAsync, () => !IsBusy && _state?.Revision is not null);
        // Every Connected event triggers a read, and that read overwrites any unsaved edits in the
        // fields.
        ethernetConnection.StatusChanged += OnEthernetStatusChanged;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public AsyncCommand RefreshCommand { get; }

    public AsyncCommand SaveCommand { get; }

    public uint? Revision => _state?.Revision;

    /// <summary>
    /// Shows an em dash until a state with a revision has been read.
    /// </summary>
    public string RevisionText => _state?.Revision is { } revision ? revision.ToString(CultureInfo.InvariantCulture) : "—";

    public string DeviceState => _state?.State.RawValue ?? "—";

    public bool IsEnabled
    {
        get => _isEnabled;
        set => Set(ref _isEnabled, value);
    }

    public string OnUtcTime
    {
        get => _onUtcTime;
        set => Set(ref _onUtcTime, value);
    }

    public string OffUtcTime
    {
        get => _offUtcTime;
        set => Set(ref _offUtcTime, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => Set(ref _statusText, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Raises CanExecuteChanged only on a real change of the flag.
            if (Set(ref _isBusy, value))
            {
                RefreshCommand.RaiseCanExecuteChanged();
                SaveCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Reads the schedule once at startup. A device that is not reachable yet leaves the page with
    /// a status text instead of failing the start.
    /// </summary>
    public Task InitializeAsync() => RefreshAsync();

    private async Task RefreshAsync()
    {
        IsBusy = true;
        try
        {
            // Apply runs before the status text, so a failed read leaves the fields and the state
            // as they were.
            Apply(await _operations.GetPowerScheduleAsync().ConfigureAwait(true));
            StatusText = "Power schedule read from the device.";
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Power schedule could not be read");
            StatusText = "Power schedule unavailable: " + exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task SaveAsync()
    {
        // Nothing is sent without a revision read from the device.
        if (_state?.Revision is not { } revision) return;
        // Both times must parse; a blank is valid and yields null.
        if (!TryParseMinute(OnUtcTime, out var on) || !TryParseMinute(OffUtcTime, out var off))
        {
            StatusText = "Enter times as HH:mm UTC, or leave a time blank for no action.";
            return;
        }

        IsBusy = true;
        try
        {
            // Starts from Disabled, so any configuration member not set here keeps Disabled's
            // value.
            var configuration = PowerScheduleConfiguration.Disabled with { Enabled = IsEnabled, OnUtcMinute = on, OffUtcMinute = off };
            // The next operation id follows the device's last write; ids wrap to 1 and skip 0.
            var operationId = _state.LastWrite.OperationId is null or uint.MaxValue ? 1u : _state.LastWrite.OperationId.Value + 1u;
            // The revision read earlier goes with the write. For example, a last write id of 41
            // sends 42, and a null id or uint.MaxValue sends 1. A refusal by the device arrives in
            // result.State rather than as an exception.
            var result = await _operations.SetPowerScheduleAsync(operationId, revision, configuration).ConfigureAwait(true);
            // Without a confirmed state, the fields keep the typed values and _state keeps the old
            // revision.
            if (result.ConfirmedState is { } confirmed) Apply(confirmed);
            StatusText = result.State == OperationState.Succeeded
                ? $"Power schedule saved · revision {result.AppliedRevision}."
                : $"Power schedule not saved ({result.State}): {result.Error ?? "no detail"}.";
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Power schedule could not be saved");
            StatusText = "Power schedule not saved: " + exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void OnEthernetStatusChanged(object? sender, EthernetConnectionStatusChangedEventArgs args)
    {
        // Only the Connected state triggers a refresh; every other state change is ignored.
        if (args.Status.State != EthernetConnectionState.Connected) return;
        // Post queues the refresh on the captured context instead of running it on the event's
        // thread.
        if (_uiContext is null) RefreshCommand.Execute(null);
        else _uiContext.Post(_ => RefreshCommand.Execute(null), null);
    }

    private void Apply(PowerScheduleState state)
    {
        // Replaces the local state and overwrites any edits in the fields.
        _state = state;
        IsEnabled = state.Configuration.Enabled;
        OnUtcTime = FormatMinute(state.Configuration.OnUtcMinute);
        OffUtcTime = FormatMinute(state.Configuration.OffUtcMinute);
        OnPropertyChanged(nameof(Revision));
        OnPropertyChanged(nameof(RevisionText));
        OnPropertyChanged(nameof(DeviceState));
        SaveCommand.RaiseCanExecuteChanged();
    }

    private static string FormatMinute(int? minute) =>
        minute is { } value ? $"{value / 60:00}:{value % 60:00}" : string.Empty;

    /// <summary>
    /// Blank means no action. Example: "21:30" gives 1290.
    /// </summary>
    private static bool TryParseMinute(string text, out int? minute)
    {
        minute = null;
        // A blank or whitespace entry counts as a valid "no action" and leaves the minute null.
        if (string.IsNullOrWhiteSpace(text)) return true;
        // The text is trimmed first. "H:mm" accepts one- or two-digit hours but exactly two minute
        // digits, so "7:05" gives 425 and "7:5" fails.
        if (!TimeOnly.TryParseExact(text.Trim(), "H:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time)) return false;
        minute = time.Hour * 60 + time.Minute;
        return true;
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
