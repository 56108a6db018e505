/*
 * Entry logic for the capture host process. It parses arguments, checks that the process is
 * 64-bit, then runs the named-pipe server under one cancellation source. Ctrl+C and an optional
 * parent-exit watcher both cancel that source. Every outcome maps to an exit code: 0 for help or a
 * normal stop, 1 for a server failure, 2 for bad arguments, and 3 for a non-64-bit process.
 */
using System.Diagnostics;

namespace OblaVo.CaptureHost;

internal static class CaptureHostProgram
{
    public static async Task<int> RunAsync(string[] args)
    {
        if (!CaptureHostOptions.TryParse(args, out var options, out var error, out var showHelp))
        {
            Console.Error.WriteLine(error);
            Console.Error.WriteLine(CaptureHostOptions.Usage);
            return 2;
        }
        if (showHelp)
        {
            Console.WriteLine(CaptureHostOptions.Usage);
            return 0;
        }
        if (!Environment.Is64BitProcess)
        {
            Console.Error.WriteLine("OblaVo.CaptureHost requires an x64 process.");
            return 3;
        }

        // A successful parse without help always sets options, so this check only narrows the
        // nullable type.
        ArgumentNullException.ThrowIfNull(options);
        using var lifetime = new CancellationTokenSource();
        Console.CancelKeyPress += (_, eventArgs) =>
        {
            // Cancelling the default Ctrl+C action keeps the process alive, so shutdown happens
            // through the token and the finally block runs.
            eventArgs.Cancel = true;
            lifetime.Cancel();
        };
        AppDomain.CurrentDomain.UnhandledException += (_, eventArgs) =>
            LogUnhandled("AppDomain", eventArgs.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, eventArgs) =>
        {
            LogUnhandled("TaskScheduler", eventArgs.Exception);
            // Marking the exception observed stops it from being escalated after it has been
            // logged.
            eventArgs.SetObserved();
        };

        var parentMonitor = options.ParentProcessId is { } parentProcessId
            ? MonitorParentAsync(parentProcessId, lifetime)
            : Task.CompletedTask;

        var result = 0;
        try
        {
            await new NamedPipeCaptureServer(options).RunAsync(lifetime.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            LogUnhandled("CaptureHost", exception);
            result = 1;
        }
        finally
        {
            // Cancels the source so the parent monitor stops. The monitor is then awaited before
            // the source is disposed when the method exits.
            lifetime.Cancel();
            await ObserveAsync(parentMonitor).ConfigureAwait(false);
        }

        return result;
    }

    /// <summary>
    /// Checks the parent process once a second. The lifetime is cancelled when the parent has
    /// exited, or when GetProcessById throws ArgumentException because no process has that id.
    /// </summary>
    private static async Task MonitorParentAsync(int parentProcessId, CancellationTokenSource lifetime)
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            while (await timer.WaitForNextTickAsync(lifetime.Token).ConfigureAwait(false))
            {
                try
                {
                    using var parent = Process.GetProcessById(parentProcessId);
                    if (parent.HasExited)
                    {
                        lifetime.Cancel();
                        break;
                    }
                }
                catch (ArgumentException)
                {
                    lifetime.Cancel();
                    break;
                }
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
    }

    private static void LogUnhandled(string source, Exception? exception)
    {
        // A null exception prints an empty detail.
        Console.Error.WriteLine($"{DateTimeOffset.UtcNow:O} Unhandled failure in {source}: {exception}");
    }

    /// <summary>
    /// Awaits a background task and discards the cancellation it ends with during shutdown. Any
    /// other exception still propagates.
    /// </summary>
    private static async Task ObserveAsync(Task task)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }
}
