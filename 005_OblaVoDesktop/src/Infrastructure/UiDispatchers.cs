/*
 * Returns the application dispatcher while its thread is alive and not shutting down, otherwise
 * the calling thread's own dispatcher.
 */
using System.Windows;
using System.Windows.Threading;

namespace OblaVo.Desktop.Infrastructure;

internal static class UiDispatchers
{
    public static Dispatcher CurrentActive()
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && dispatcher.Thread.IsAlive && !dispatcher.HasShutdownStarted && !dispatcher.HasShutdownFinished)
        {
            return dispatcher;
        }

        return Dispatcher.CurrentDispatcher;
    }
}
