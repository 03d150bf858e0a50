/*
 * Adapts a Task-returning delegate to ICommand, refuses re-entry while a run is in progress, and
 * exposes the latest run as ExecutionTask.
 */
using System.Windows.Input;

namespace QuavaNor.DraroDex.Desktop.ViewModels;

public sealed class AsyncCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;
    private bool _running;

    public AsyncCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
        ExecutionTask = Task.CompletedTask;
    }

    public Task ExecutionTask { get; private set; }
    public bool CanExecute(object? parameter) => !_running && (_canExecute?.Invoke() ?? true);

    public async void Execute(object? parameter)
    {
        // Calls made while running, or when the predicate is false, are ignored rather than
        // queued.
        if (!CanExecute(parameter)) return;
        _running = true;
        RaiseCanExecuteChanged();
        try { ExecutionTask = _execute(); await ExecutionTask; }
        finally { _running = false; RaiseCanExecuteChanged(); }
    }

    public event EventHandler? CanExecuteChanged;
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
