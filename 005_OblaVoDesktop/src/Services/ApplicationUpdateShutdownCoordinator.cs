using System;
using System.Threading;

namespace OblaVo.Desktop.Services;

/// <summary>
/// Marker de encerramento disparado por uma atualização; avisa os assinantes de
/// <see cref="ShutdownRequested"/> quando o encerramento é solicitado.
/// </summary>
internal static class ApplicationUpdateShutdownCoordinator
{
    public static event EventHandler? ShutdownRequested;
    private static int _requested;

    /// <summary>
    /// Compare-exchange of 0 with 0 is an atomic read that changes nothing.
    /// </summary>
    public static bool IsUpdateShutdownRequested =>
        Interlocked.CompareExchange(ref _requested, 0, 0) == 1;

    public static void RequestUpdateShutdown()
    {
        // The flag is set before raising the event so handlers see it as true. It is never reset,
        // and repeated calls raise the event again.
        Interlocked.Exchange(ref _requested, 1);
        ShutdownRequested?.Invoke(null, EventArgs.Empty);
    }
}
