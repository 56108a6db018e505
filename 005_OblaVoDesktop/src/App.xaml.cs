using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using OblaVo.Core.Storage;
using OblaVo.Desktop.Services;

namespace OblaVo.Desktop;

public partial class App : Application
{
    // Trava do envio manual dos logs pela janela de falha: dois cliques
    // na mesma falha não podem mandar o pacote duas vezes.
    private static int _logDaFalhaEmAndamento;

    public App()
    {
        DispatcherUnhandledException += (_, eventArgs) =>
        {
            LogFailure("Dispatcher", eventArgs.Exception, crash: true);
            // The box is skipped once dispatcher shutdown has begun, but the failure is still
            // logged.
            if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished &&
                MessageBox.Show(
                    "O OblaVo encontrou uma falha e a registrou. Seus dados foram preservados.\n\n" +
                    eventArgs.Exception.Message +
                    "\n\nDeseja enviar os logs para a OblaVo agora? Assim o suporte vê exatamente o que aconteceu.",
                    "OblaVo", MessageBoxButton.YesNo, MessageBoxImage.Error) == MessageBoxResult.Yes)
            {
                EnviarLogsDaFalha();
            }
            // Without this, the dispatcher exception would end the application.
            eventArgs.Handled = true; // a ferramenta continua aberta, com tudo conectado
        };
        AppDomain.CurrentDomain.UnhandledException += (_, eventArgs) =>
            LogFailure("AppDomain", eventArgs.ExceptionObject as Exception, crash: true);
        TaskScheduler.UnobservedTaskException += (_, eventArgs) =>
        {
            LogFailure("TaskScheduler", eventArgs.Exception, crash: true);
            eventArgs.SetObserved();
        };
    }

    /// <summary>Registra uma falha no log persistente.</summary>
    internal static void LogFailure(string source, Exception? exception, bool crash = false)
    {
        if (crash)
        {
            OblaVoLog.Crash(source, exception);
        }
        else
        {
            // A null exception still gets a readable message.
            OblaVoLog.Error(source, exception?.Message ?? "falha sem detalhe", exception);
        }
    }

    /// <summary>Envia a pasta de logs a partir da janela de falha: a pessoa
    /// clica em Sim e o pacote sai; ao final, uma mensagem mostra o resultado
    /// do envio.</summary>
    internal static void EnviarLogsDaFalha()
    {
        // Exchange returns the previous value, so only the call that flips 0 to 1 sends; a repeat
        // click during a running send returns here.
        if (Interlocked.Exchange(ref _logDaFalhaEmAndamento, 1) == 1)
        {
            return;
        }
        OblaVoLog.Info("Falha", "O cliente pediu o envio dos logs depois de uma falha.");
        // Captured on the calling thread because the result box must be shown back on the UI
        // dispatcher, not from the pool thread.
        var dispatcher = Current?.Dispatcher;
        _ = Task.Run(async () =>
        {
            string mensagem;
            try
            {
                mensagem = await new EnvioDeLogsService().EnviarComIdentificacaoDoComputadorAsync().ConfigureAwait(false);
            }
            catch (Exception failure)
            {
                OblaVoLog.Error("Falha", "O envio dos logs pela tela de falha não deu certo: " + failure.Message);
                mensagem = failure.Message;
            }
            finally
            {
                // Reset in finally so the gate reopens even when the send throws, letting a later
                // failure send again.
                Interlocked.Exchange(ref _logDaFalhaEmAndamento, 0);
            }
            // If the app is closing, the result is dropped; the send itself has already finished.
            if (dispatcher is null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                return;
            }
            try
            {
                _ = dispatcher.BeginInvoke(new Func<MessageBoxResult>(() =>
                    MessageBox.Show(mensagem, "OblaVo", MessageBoxButton.OK, MessageBoxImage.Information)));
            }
            catch
            {
                // A janela pode já ter fechado; o envio em si já aconteceu.
            }
        });
    }

    /// <summary>Cópia legada do registro de falha, gravada direto na pasta de logs.</summary>
    private static void LogFailureLegado(string source, Exception? exception)
    {
        try
        {
            var paths = OblaVoPaths.ResolveDefault();
            Directory.CreateDirectory(paths.LogDirectory);
            File.AppendAllText(
                Path.Combine(paths.LogDirectory, $"oblavo-{DateTime.UtcNow:yyyyMMdd}.log"),
                $"{DateTimeOffset.UtcNow:O} [{source}] {exception}{Environment.NewLine}");
        }
        catch
        {
            // A falha de log nunca pode virar outra falha.
        }
    }
}
