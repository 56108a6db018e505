/*
 * Collects a suggestion for a named screen, either typed or dictated through the microphone, and
 * sends it through SuggestionService. The record button acts as a toggle. The first click loads
 * the settings, prepares the transcription engine if needed and dictates with the configured
 * microphone. A click during that run cancels the shared token source. The token source is
 * non-null only while recording runs, and the first click's finally block clears it. Sending
 * checks the message length and disables the button while the request is pending.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using OblaVo.Desktop.Services;

namespace OblaVo.Desktop.Views;

/// <summary>
/// Janela de sugestao: o usuario escreve (ou dita por voz) e envia.
/// </summary>
public partial class SuggestionWindow : Window
{
    private readonly SuggestionService _service;
    private readonly ISettingsUiService _settings;
    private readonly MicrophoneDictationService _ditado = new();
    private readonly string _tela;
    /// <summary>
    /// Also serves as the recording flag: non-null from engine preparation until dictation ends.
    /// </summary>
    private CancellationTokenSource? _gravacao;

    internal SuggestionWindow(string tela, SuggestionService service, ISettingsUiService settings)
    {
        InitializeComponent();
        // A blank screen name falls back to "Aplicativo", and surrounding spaces are trimmed.
        _tela = string.IsNullOrWhiteSpace(tela) ? "Aplicativo" : tela.Trim();
        _service = service;
        _settings = settings;

        TextoTela.Text = "Tela: " + _tela;
        // Preselects the first type so TipoSelecionado normally finds an item.
        ComboTipo.SelectedIndex = 0;
    }

    private static string TipoSelecionado(ComboBox combo)
    {
        if (combo.SelectedItem is ComboBoxItem item && item.Content is string texto)
        {
            // Drops a trailing parenthetical from the label, so "Bug (erro)" becomes "Bug";
            // posicao > 0 keeps a label that starts with '(' whole, and no selection or non-string
            // content yields "Melhoria".
            int posicao = texto.IndexOf('(');
            return (posicao > 0 ? texto.Substring(0, posicao) : texto).Trim();
        }

        return "Melhoria";
    }

    private void Fechar_Click(object sender, RoutedEventArgs e) => Close();

    private async void Gravar_Click(object sender, RoutedEventArgs e)
    {
        // Segundo clique com a gravacao ativa: encerra a gravacao.
        if (_gravacao != null)
        {
            // Only signals the token passed to the running preparation or dictation; resetting the
            // button and token is left to the first click's handler.
            _gravacao.Cancel();
            return;
        }

        try
        {
            var configuracoes = await _settings.LoadAsync(CancellationToken.None);
            if (string.IsNullOrWhiteSpace(configuracoes.DictationMicrophoneId))
            {
                TextoStatusGravacao.Text = "Escolha o microfone em Configuracoes > Modelos de documentos (campo do ditado por voz).";
                return;
            }

            // Set before any await so a click during engine preparation already reaches the cancel
            // branch.
            _gravacao = new CancellationTokenSource();
            BotaoGravar.Content = "Parar gravacao";
            TextoStatusGravacao.Text = "Preparando o motor de transcricao...";

            // Garante o motor de transcricao antes de ditar.
            if (!_ditado.MotorPronto)
            {
                var progress = new Progress<string>(texto => TextoStatusGravacao.Text = texto);
                if (!await _ditado.PrepararMotorAsync(progress, null, _gravacao.Token))
                {
                    TextoStatusGravacao.Text = _ditado.EngineHint;
                    BotaoGravar.Content = "Gravar audio (microfone)";
                    _gravacao.Dispose();
                    _gravacao = null;
                    return;
                }
            }

            var status = new Progress<string>(texto => TextoStatusGravacao.Text = texto);
            // Zero or negative configured seconds fall back to 20.
            var segundos = configuracoes.DictationSeconds > 0 ? configuracoes.DictationSeconds : 20;
            var textoDitado = await _ditado.DitarAsync(configuracoes.DictationMicrophoneId, segundos, status, _gravacao.Token);

            if (!string.IsNullOrWhiteSpace(textoDitado))
            {
                // New dictation is appended on its own line after the existing text instead of
                // replacing it.
                TextoMensagem.Text = string.IsNullOrWhiteSpace(TextoMensagem.Text)
                    ? textoDitado.Trim()
                    : TextoMensagem.Text.TrimEnd() + Environment.NewLine + textoDitado.Trim();
                TextoStatusGravacao.Text = "Texto transcrito. Revise e envie.";
            }
            else
            {
                TextoStatusGravacao.Text = "Nao foi possivel entender a fala. Tente novamente falando mais perto do microfone.";
            }
        }
        catch (OperationCanceledException)
        {
            TextoStatusGravacao.Text = "Gravacao cancelada.";
        }
        catch (Exception ex)
        {
            TextoStatusGravacao.Text = ex.Message;
        }
        finally
        {
            // Runs on every exit, including the early return for a missing microphone, when the
            // token source is still null.
            BotaoGravar.Content = "Gravar audio (microfone)";
            if (_gravacao != null)
            {
                _gravacao.Dispose();
                _gravacao = null;
            }
        }
    }

    private async void Enviar_Click(object sender, RoutedEventArgs e)
    {
        var mensagem = (TextoMensagem.Text ?? string.Empty).Trim();
        // Trimmed messages under 5 characters are refused, for example "ok".
        if (mensagem.Length < 5)
        {
            TextoStatus.Text = "Escreva (ou grave) a sua sugestao antes de enviar.";
            return;
        }

        // Keeps the button from being clicked again while the request is pending; the finally
        // block re-enables it.
        BotaoEnviar.IsEnabled = false;
        TextoStatus.Text = "Registrando a sugestao...";
        try
        {
            var resultado = await _service.RegistrarAsync(_tela, TipoSelecionado(ComboTipo), mensagem, "app", CancellationToken.None);
            // A non-empty result from the service is shown as-is in place of the thank-you text.
            TextoStatus.Text = string.IsNullOrWhiteSpace(resultado)
                ? "Sugestao registrada. Obrigado por ajudar a melhorar o OblaVo!"
                : resultado;
            // The message is cleared only after a successful call; on an exception the text stays
            // so it can be sent again.
            TextoMensagem.Clear();
        }
        catch (Exception ex)
        {
            TextoStatus.Text = "Nao foi possivel registrar agora: " + ex.Message;
        }
        finally
        {
            BotaoEnviar.IsEnabled = true;
        }
    }
}
