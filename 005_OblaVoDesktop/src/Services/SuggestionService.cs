/*
 * Keeps improvement suggestions in the local repository and sends them to the support server in
 * the background. RegistrarAsync saves a suggestion and then tries a send right away. Iniciar
 * starts a timer that retries 45 seconds later and every 5 minutes after that.
 * TentarEnviarPendentesAsync is the one send path, and _porta lets only one pass run at a time. An
 * overlapping call returns an empty string at once. Each pass takes up to 20 pending items and
 * needs the cloud e-mail and activation code. It removes every item the server accepts and stops
 * at the first failure after recording that attempt.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using OblaVo.Core.Storage;
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

/// <summary>Envia sugestões de melhoria do consultório para o servidor do suporte (painel), em segundo plano.</summary>
internal sealed class SuggestionService : IDisposable
{
    private readonly OblaVoRepository _repository;
    private readonly ISettingsUiService _settings;
    /// <summary>
    /// One slot, and it is only taken with a zero timeout, so it works as a non-blocking try-lock
    /// rather than a queue.
    /// </summary>
    private readonly SemaphoreSlim _porta = new(1, 1);
    private readonly CancellationTokenSource _vida = new();
    private Timer? _relogio;
    /// <summary>
    /// Set once by Dispose; Iniciar and the send path check it so they do nothing after disposal.
    /// </summary>
    private bool _descartado;

    public SuggestionService(OblaVoRepository repository, ISettingsUiService settings)
    {
        _repository = repository;
        _settings = settings;
    }

    public void Iniciar()
    {
        if (_descartado) { return; }

        // The ??= keeps the first timer if Iniciar is called again. The tick discards the returned
        // task, and the send path turns its own errors into an empty string.
        _relogio ??= new Timer(
            _ => _ = TentarEnviarPendentesAsync(CancellationToken.None),
            null,
            TimeSpan.FromSeconds(45),
            TimeSpan.FromMinutes(5));
    }

    public Task<int> ContarPendentesAsync(CancellationToken cancellationToken = default)
        => _repository.CountPendingSuggestionsAsync(cancellationToken);

    public async Task<string> RegistrarAsync(string tela, string tipo, string texto, string origem, CancellationToken cancellationToken = default)
    {
        await _repository.AddSuggestionAsync(tela, tipo, texto, origem, cancellationToken).ConfigureAwait(false);

        // Se já tiver internet e ativação, tenta enviar agora mesmo.
        var mensagem = await TentarEnviarPendentesAsync(cancellationToken).ConfigureAwait(false);
        // An empty result means nothing was reported: the lock was busy, no items were pending,
        // the settings could not be read, or an error occurred. In each case the suggestion is
        // still stored locally, which is what the fallback text says.
        if (string.IsNullOrWhiteSpace(mensagem))
        {
            mensagem = "Sugestao guardada neste computador. Ela sera enviada assim que houver internet.";
        }

        return mensagem;
    }

    public async Task<string> TentarEnviarPendentesAsync(CancellationToken cancellationToken = default)
    {
        if (_descartado) { return string.Empty; }
        // A zero timeout means a pass already running makes this call return immediately instead
        // of waiting its turn.
        if (!await _porta.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            return string.Empty;
        }

        try
        {
            var pendentes = await _repository.ListPendingSuggestionsAsync(20, cancellationToken).ConfigureAwait(false);
            if (pendentes.Count == 0)
            {
                return string.Empty;
            }

            DesktopSettingsUiModel settings;
            try
            {
                settings = await _settings.LoadAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception)
            {
                return string.Empty; // problema de leitura local: tenta de novo mais tarde, sem mostrar nada para o usuário
            }

            // Without credentials, no attempt is recorded and the items stay pending until a later
            // pass finds them.
            if (string.IsNullOrWhiteSpace(settings.CloudEmail) || string.IsNullOrWhiteSpace(settings.CloudActivationCode))
            {
                return "Sua sugestao ficou guardada neste computador: ative o OblaVo na nuvem (e-mail e codigo) que ela e enviada sozinha.";
            }

            var enviados = 0;
            var ultimaMensagem = string.Empty;
            foreach (var item in pendentes)
            {
                var resultado = await CloudSuggestionClient.EnviarAsync(
                    settings.CloudEmail,
                    settings.CloudActivationCode,
                    item.Tela,
                    item.Tipo,
                    item.Texto,
                    item.Origem,
                    cancellationToken).ConfigureAwait(false);
                // Only the last message survives. For example, if items one and two are accepted
                // and item three fails, enviados is 2, but the returned text is item three's
                // failure message, when that message is not empty.
                ultimaMensagem = resultado.Mensagem;

                if (resultado.Enviado)
                {
                    await _repository.RemoveSuggestionAsync(item.Id, cancellationToken).ConfigureAwait(false);
                    enviados++;
                    continue;
                }

                // Falha de internet/servidor: registra tentativa e para (tenta de novo no próximo ciclo).
                await _repository.RegisterSuggestionAttemptAsync(item.Id, resultado.Mensagem, cancellationToken).ConfigureAwait(false);
                // The items after the failed one are left untouched for the next timer cycle.
                break;
            }

            if (enviados > 0)
            {
                return string.IsNullOrWhiteSpace(ultimaMensagem)
                    ? "Sugestao enviada. Obrigado por ajudar a melhorar o OblaVo!"
                    : ultimaMensagem;
            }

            return ultimaMensagem;
        }
        catch (OperationCanceledException)
        {
            return string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
        finally
        {
            // This runs on every exit path after the slot was taken, including the early returns
            // and caught exceptions, so the next pass can get in.
            _porta.Release();
        }
    }

    public void Dispose()
    {
        if (_descartado) { return; }
        // The flag is set first, so a second Dispose returns at once and new send passes stop
        // before touching the semaphore.
        _descartado = true;
        try { _relogio?.Dispose(); } catch (Exception) { /* fechando */ }
        try { _vida.Cancel(); } catch (Exception) { /* fechando */ }
        try { _vida.Dispose(); } catch (Exception) { /* fechando */ }
        _porta.Dispose();
    }
}
