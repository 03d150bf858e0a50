/*
 * Queues actions on the WPF application dispatcher at Background priority and returns without
 * waiting.
 */
using QuavaNor.DraroDex.Desktop.ViewModels;
using System.Windows.Threading;

namespace QuavaNor.DraroDex.Desktop.Infrastructure;

public sealed class UiDispatcher : IUiDispatcher
{
    public void Post(Action action)
        => System.Windows.Application.Current.Dispatcher.BeginInvoke(action, DispatcherPriority.Background);
}
