/*
 * Records a clip of set length from a named DirectShow microphone with the bundled FFmpeg,
 * transcribes it with the local Whisper service, and returns the recognised text as one line.
 * DitarAsync creates a temporary folder for each call, runs FFmpeg through RunAsync, checks the
 * recording and then transcribes it. Its finally block removes the folder whether the call
 * succeeds, fails or is cancelled. The engine status members and PrepararMotorAsync forward to the
 * same transcription instance, so the engine can be prepared before dictating.
 */
using System.Diagnostics;
using System.IO;

namespace OblaVo.Desktop.Services;

/// <summary>
/// Records a procedure field directly from the selected microphone. Recording and transcription
/// both happen locally: the audio is transient (temp folder, deleted) and never sent anywhere.
/// </summary>
internal sealed class MicrophoneDictationService
{
    /// <summary>
    /// Bounds for the recording length. DitarAsync clamps the request, so 120 seconds records 60
    /// and 1 second records 3.
    /// </summary>
    public const int MaximoSegundos = 60;
    public const int MinimoSegundos = 3;

    private readonly WhisperNarrationTranscriptionService _transcricao = new();

    public string EngineHint => _transcricao.EngineHint;
    public bool MotorPronto => _transcricao.IsEngineAvailable;

    public async Task<string> DitarAsync(string dispositivo, int segundos, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(dispositivo))
        {
            throw new InvalidOperationException("Escolha o microfone do ditado antes de gravar (Configurações → Modelos de documentos).");
        }

        var ffmpeg = ResolveFfmpeg()
            ?? throw new InvalidOperationException("O FFmpeg do pacote não foi encontrado para gravar o microfone.");

        // A fresh GUID folder for each call keeps concurrent dictations from overwriting each
        // other's recording.
        var work = Path.Combine(Path.GetTempPath(), "OblaVo", "ditado", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        var wav = Path.Combine(work, "ditado.wav");

        try
        {
            var duracao = Math.Clamp(segundos, MinimoSegundos, MaximoSegundos);
            progress?.Report($"Gravando do microfone \"{dispositivo}\" por {duracao} segundos...");

            // 16 kHz mono 16-bit: the format Whisper works with natively.
            await RunAsync(ffmpeg,
                ["-hide_banner", "-y", "-loglevel", "error",
                 "-f", "dshow", "-i", "audio=" + dispositivo.Trim().Trim('"'),
                 "-t", duracao.ToString(System.Globalization.CultureInfo.InvariantCulture),
                 "-ac", "1", "-ar", "16000", "-f", "wav", wav],
                Path.GetDirectoryName(ffmpeg) is { Length: > 0 } pasta ? pasta : Environment.CurrentDirectory, cancellationToken).ConfigureAwait(false);

            // At 16 kHz mono 16-bit, audio takes 32,000 bytes per second, so a file under 1024
            // bytes holds about 30 ms at most and is treated as no recording.
            if (!File.Exists(wav) || new FileInfo(wav).Length < 1024)
            {
                throw new InvalidOperationException("Nenhum áudio foi gravado. Confira se o microfone está conectado e liberado para o OblaVo.");
            }

            // Checked again here so that a cancel arriving after the recording finished does not
            // start transcription.
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report("Transcrevendo o que você falou no próprio computador...");
            var falas = await _transcricao.TranscribeAsync(wav, progress, cancellationToken).ConfigureAwait(false);
            // Segments are trimmed and empty ones dropped before they are joined with single
            // spaces.
            var texto = string.Join(" ", falas.Select(fala => fala.Text.Trim()).Where(parte => parte.Length > 0));
            if (string.IsNullOrWhiteSpace(texto))
            {
                throw new InvalidOperationException("Não foi possível entender a fala. Tente falar mais perto do microfone.");
            }

            return texto;
        }
        finally
        {
            // Runs on success, failure and cancellation, so the recording only outlives the call
            // if the deletion itself fails.
            TryDeleteDirectory(work);
        }
    }

    public Task<bool> PrepararMotorAsync(IProgress<string>? progress, IProgress<double>? percent, CancellationToken cancellationToken) =>
        _transcricao.EnsureEngineAsync(progress, percent, cancellationToken);

    private static string? ResolveFfmpeg() => FfmpegVideoEditorExportService.ResolveFfmpegPath();

    private static async Task RunAsync(string executavel, IReadOnlyList<string> argumentos, string diretorioDeTrabalho, CancellationToken cancellationToken)
    {
        var info = new ProcessStartInfo(executavel)
        {
            WorkingDirectory = diretorioDeTrabalho,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var argumento in argumentos)
        {
            // ArgumentList passes each item as a separate argument, so a device name with spaces
            // needs no manual quoting.
            info.ArgumentList.Add(argumento);
        }

        using var processo = Process.Start(info) ?? throw new InvalidOperationException("Não foi possível iniciar a gravação do microfone.");
        // Reading standard error starts before the wait, so FFmpeg cannot stall on a full stderr
        // pipe.
        var erro = processo.StandardError.ReadToEndAsync(cancellationToken);
        try
        {
            await processo.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // On cancellation the FFmpeg process tree is killed, and an InvalidOperationException
            // from a process that has already exited is ignored. The cancellation is then
            // rethrown.
            try { if (!processo.HasExited) processo.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            throw;
        }

        var detalhe = await erro.ConfigureAwait(false);
        // A non-zero exit becomes an error carrying FFmpeg's trimmed stderr text, or just the exit
        // code when stderr is empty.
        if (processo.ExitCode != 0)
        {
            throw new InvalidOperationException("A gravação do microfone falhou: " +
                (string.IsNullOrWhiteSpace(detalhe) ? "erro " + processo.ExitCode : detalhe.Trim()));
        }
    }

    private static void TryDeleteDirectory(string pasta)
    {
        // Deletion errors are swallowed because this runs inside a finally block, where a throw
        // would replace the dictation's own result or exception.
        try
        {
            if (Directory.Exists(pasta))
            {
                Directory.Delete(pasta, recursive: true);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
