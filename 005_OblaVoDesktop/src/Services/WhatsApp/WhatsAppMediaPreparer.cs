using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace OblaVo.Desktop.Services.WhatsApp;

/// <summary>
/// Prepara o arquivo escolhido antes do envio. A regra do produto é absoluta: o WhatsApp
/// nunca pode travar, truncar ou estourar o limite por causa do OblaVo, e o original do
/// paciente NUNCA é alterado. Vídeo acima do teto é recodificado em um arquivo temporário
/// (H.264 + AAC, faststart) no tamanho de melhor qualidade que a banda comporta.
/// Imagem e documento já dentro do teto seguem exatamente como estão — nenhuma
/// recompressão desnecessária.
/// </summary>
internal sealed class WhatsAppMediaPreparer
{
    private const double SizeSafetyFactor = 0.95;
    private const int AudioBitrateKbps = 96;

    // Larguras testadas em ordem: 1080p primeiro (qualidade máxima) e, se o limite de tamanho
    // ainda estourar, baixa a resolução em vez de entregar um arquivo que o WhatsApp rejeita.
    private static readonly int[] AttemptWidths = { 1920, 1280, 854 };

    private readonly string _temporaryDirectory;

    public WhatsAppMediaPreparer(string temporaryDirectory)
    {
        _temporaryDirectory = temporaryDirectory;
        // Creating the directory here ensures every later temporary path can be written without
        // checking again.
        Directory.CreateDirectory(_temporaryDirectory);
    }

    /// <summary>
    /// Classifica o arquivo e descreve, sem processar nada, o que será feito com ele. Valida
    /// existência e tamanho antes de qualquer FFmpeg ser aberto.
    /// </summary>
    public WhatsAppFilePlanUiModel Plan(string filePath, long videoLimitBytes)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new WhatsAppEngineException("arquivo_obrigatorio", "Selecione o arquivo que será enviado.");
        }

        var fullPath = System.IO.Path.GetFullPath(filePath);
        if (!File.Exists(fullPath))
        {
            throw new WhatsAppEngineException(
                "arquivo_inacessivel",
                "O arquivo \"" + System.IO.Path.GetFileName(fullPath) + "\" não foi encontrado neste computador.");
        }

        // Existence is checked first because FileInfo.Length throws for a missing file. The
        // empty-file check comes before any size comparison.
        var info = new FileInfo(fullPath);
        var kind = WhatsAppMediaPolicy.Classify(fullPath);
        var limit = WhatsAppMediaPolicy.LimitFor(kind, videoLimitBytes);

        if (info.Length == 0)
        {
            throw new WhatsAppEngineException("arquivo_vazio", "O arquivo \"" + info.Name + "\" está vazio.");
        }

        // Only a video over its limit is routed to compression. Any other kind over its limit is
        // rejected below.
        var oversizedVideo = kind == WhatsAppMediaKind.Video && info.Length > limit;

        // Só vídeo é recomprimido. Imagem ou documento acima do limite é bloqueado aqui com
        // uma explicação clara, em vez de deixar o WhatsApp falhar depois.
        if (!oversizedVideo && info.Length > limit)
        {
            throw new WhatsAppEngineException(
                "acima_do_limite",
                $"\"{info.Name}\" tem {WhatsAppMediaPolicy.FormatBytes(info.Length)} e o limite do WhatsApp para " +
                $"{WhatsAppMediaPolicy.DescribeKind(kind).ToLowerInvariant()} é {WhatsAppMediaPolicy.FormatBytes(limit)}. " +
                "Reduza o arquivo antes de enviar.");
        }

        var plan = oversizedVideo
            ? $"Vídeo de {WhatsAppMediaPolicy.FormatBytes(info.Length)}: será comprimido para até {WhatsAppMediaPolicy.FormatBytes(limit)} " +
              "(H.264/AAC, sem cortes, mantendo a melhor qualidade)."
            : $"{WhatsAppMediaPolicy.DescribeKind(kind)} de {WhatsAppMediaPolicy.FormatBytes(info.Length)} — " +
              $"dentro do limite de {WhatsAppMediaPolicy.FormatBytes(limit)}.";

        return new WhatsAppFilePlanUiModel(fullPath, info.Name, kind, info.Length, limit, oversizedVideo, plan);
    }

    /// <summary>
    /// Recodifica o vídeo em um temporário que cabe no limite. Tenta a melhor combinação de
    /// resolução e bitrate respeitando o teto de 95% (margem de segurança contra overhead de
    /// container); se ainda assim estourar, baixa a resolução e tenta de novo antes de desistir.
    /// Em toda falha ou cancelamento o temporário parcial é removido — o original nunca é tocado.
    /// </summary>
    public async Task<WhatsAppPreparedFile> PrepareAsync(
        WhatsAppFilePlanUiModel plan,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(plan);

        // Files within the limit are returned as the original path, with no cleanup path, so
        // nothing is copied or deleted.
        if (!plan.NeedsCompression)
        {
            return new WhatsAppPreparedFile(plan.FilePath, plan.FileName, plan.Kind, plan.SizeBytes, false, null);
        }

        var ffmpeg = ResolveTool("ffmpeg.exe");
        var ffprobe = ResolveTool("ffprobe.exe");
        // A missing ffprobe is tolerated with default metadata. A missing ffmpeg is not, because
        // nothing can be encoded without it.
        if (ffmpeg is null)
        {
            throw new WhatsAppEngineException(
                "ffmpeg_ausente",
                "O FFmpeg que acompanha o OblaVo não foi encontrado; não é possível preparar o vídeo.");
        }

        var metadata = await ProbeAsync(ffprobe, plan.FilePath, cancellationToken).ConfigureAwait(false);
        // The first 2% of progress stands for probing. Encoding progress then restarts from its
        // own fraction on each attempt.
        progress?.Report(0.02);

        var temporaryPath = System.IO.Path.Combine(_temporaryDirectory, $"whatsapp-{Guid.NewGuid():N}.mp4");

        try
        {
            for (var attempt = 0; attempt < AttemptWidths.Length; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var maxWidth = AttemptWidths[attempt];
                // The 95% safety factor is applied to the byte limit before the bitrate is
                // derived. Only the real limit is checked after encoding, so the margin protects
                // against small overshoots, not large ones.
                var videoKbps = ComputeVideoBitrate((long)(plan.LimitBytes * SizeSafetyFactor), metadata, attempt);
                var scaleFilter = BuildScaleFilter(metadata, maxWidth);

                await EncodeAsync(ffmpeg, plan.FilePath, temporaryPath, videoKbps, scaleFilter, metadata, attempt, progress, cancellationToken)
                    .ConfigureAwait(false);

                var produced = new FileInfo(temporaryPath);
                if (!produced.Exists || produced.Length == 0)
                {
                    throw new WhatsAppEngineException(
                        "compressao_falhou",
                        "O FFmpeg não gerou o vídeo comprimido. O arquivo original não foi alterado.");
                }

                if (produced.Length <= plan.LimitBytes)
                {
                    progress?.Report(1.0);
                    // On success the temporary file is returned both as the path to send and as
                    // the path to clean up. From here on the caller owns its deletion.
                    return new WhatsAppPreparedFile(
                        temporaryPath,
                        System.IO.Path.GetFileNameWithoutExtension(plan.FileName) + ".mp4",
                        WhatsAppMediaKind.Video,
                        produced.Length,
                        true,
                        temporaryPath);
                }

                // Estourou o teto: libera o arquivo e tenta de novo com menos resolução.
                TryDelete(temporaryPath);
            }

            throw new WhatsAppEngineException(
                "compressao_insuficiente",
                "Mesmo comprimido, o vídeo ficou acima do limite do WhatsApp. Reduza a duração ou use o editor para exportar um vídeo menor. O original não foi alterado.");
        }
        catch
        {
            TryDelete(temporaryPath);
            throw;
        }
    }

    /// <summary>
    /// Turns a byte budget into a video bitrate in kbps, clamped to 240..12000. Example with a
    /// 16,000,000-byte limit, 60 s and audio: 15,200,000 × 8 / 60 / 1000 ≈ 2026.7 total. Minus 96
    /// for audio is 1930.7, and × 0.96 gives 1853 kbps. Attempt 1 gives 1519 and attempt 2 gives
    /// 1246.
    /// </summary>
    private static long ComputeVideoBitrate(long targetBytes, VideoMetadata metadata, int attempt)
    {
        // With an unknown or near-zero duration, 30 s is assumed. A short video with missing
        // metadata can then get a bitrate too low for its budget, and a long one a bitrate too
        // high. The post-encode size check is what catches the second case.
        var seconds = metadata.DurationSeconds > 0.5 ? metadata.DurationSeconds : 30.0;
        var totalKbps = targetBytes * 8.0 / seconds / 1000.0;
        var audioKbps = metadata.HasAudio ? AudioBitrateKbps : 0;

        // 0.96 absorve o overhead do container, somado ao fator de segurança de 95% aplicado
        // antes, em PrepareAsync.
        var videoKbps = (totalKbps - audioKbps) * 0.96;

        // Cada tentativa de fallback reduz o alvo em 18% (decaimento de 0.82 por tentativa).
        if (attempt > 0)
        {
            videoKbps *= Math.Pow(0.82, attempt);
        }

        // The 240 floor means a very long video can still exceed the limit on every attempt. That
        // ends in "compressao_insuficiente" rather than an unbounded quality drop.
        return (long)Math.Clamp(videoKbps, 240, 12_000);
    }

    private static string? BuildScaleFilter(VideoMetadata metadata, int maxWidth)
    {
        // Without dimensions no filter is added, and the source size is encoded as is.
        if (metadata.Width <= 0 || metadata.Height <= 0)
        {
            return null;
        }

        // Vídeo já abaixo da largura-alvo da tentativa: não amplia (upscale não restitui
        // qualidade perdida, só desperdiça bits). Apenas garante dimensões pares para o
        // encoder H.264/yuv420p, que exige largura e altura divisíveis por 2.
        if (metadata.Width <= maxWidth)
        {
            return "scale=trunc(iw/2)*2:trunc(ih/2)*2";
        }

        // Both sides take the same ratio and are rounded to even numbers for yuv420p. FFmpeg
        // applies them to the frame it has already turned upright, so a phone video stored
        // landscape with a rotation flag keeps its portrait shape. Examples: 3840×2160 at 1920
        // gives 1920×1080, and 1920×1080 at 854 gives 854×480, half of 480.375 rounding to 240.
        return $"scale=round(iw*{maxWidth}/{metadata.Width}/2)*2:round(ih*{maxWidth}/{metadata.Width}/2)*2";
    }

    private static async Task EncodeAsync(
        string ffmpeg,
        string source,
        string destination,
        long videoKbps,
        string? scaleFilter,
        VideoMetadata metadata,
        int attempt,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        var arguments = new List<string>
        {
            "-hide_banner",
            "-loglevel",
            "error",
            "-nostdin",
            "-y",
            "-i",
            source,
            "-map",
            "0:v:0"
        };

        if (metadata.HasAudio)
        {
            arguments.Add("-map");
            arguments.Add("0:a:0?");
        }

        arguments.AddRange(new[]
        {
            "-c:v",
            "libx264",
            "-preset",
            attempt == 0 ? "veryfast" : "faster",
            "-profile:v",
            "high",
            "-pix_fmt",
            "yuv420p",
            "-b:v",
            $"{videoKbps}k",
            "-maxrate",
            $"{videoKbps}k",
            "-bufsize",
            $"{Math.Max(videoKbps * 2, 1000)}k"
        });

        if (!string.IsNullOrWhiteSpace(scaleFilter))
        {
            arguments.Add("-vf");
            arguments.Add(scaleFilter!);
        }

        if (metadata.HasAudio)
        {
            arguments.AddRange(new[]
            {
                "-c:a",
                "aac",
                "-b:a",
                $"{AudioBitrateKbps}k",
                "-ac",
                "2"
            });
        }
        else
        {
            arguments.Add("-an");
        }

        arguments.AddRange(new[]
        {
            "-movflags",
            "+faststart",
            "-f",
            "mp4",
            "-progress",
            "pipe:1",
            "-nostats",
            destination
        });

        var startInfo = new ProcessStartInfo(ffmpeg)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };

        // ArgumentList passes each argument separately, so paths with spaces or quotes need no
        // manual escaping.
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = new Process { StartInfo = startInfo };
        var errorOutput = new StringBuilder();

        process.ErrorDataReceived += (_, args) =>
        {
            if (!string.IsNullOrWhiteSpace(args.Data))
            {
                errorOutput.AppendLine(args.Data);
            }
        };

        if (!process.Start())
        {
            throw new WhatsAppEngineException("compressao_falhou", "Não foi possível iniciar o FFmpeg.");
        }

        process.BeginErrorReadLine();

        // Zero duration disables progress reporting, but stdout is still read to the end so the
        // process is not blocked.
        var duration = metadata.DurationSeconds > 0.5 ? metadata.DurationSeconds : 0.0;

        try
        {
            while (true)
            {
                var line = await process.StandardOutput.ReadLineAsync(cancellationToken).ConfigureAwait(false);
                if (line is null)
                {
                    break;
                }

                if (duration <= 0.0)
                {
                    continue;
                }

                // "-progress pipe:1" entrega campos "chave=valor"; com duração conhecida,
                // out_time_ms é o tempo de mídia já codificado (não tempo de relógio de parede).
                if (line.StartsWith("out_time_ms=", StringComparison.Ordinal) &&
                    double.TryParse(line["out_time_ms=".Length..], NumberStyles.Float, CultureInfo.InvariantCulture, out var outTimeMs))
                {
                    var currentSeconds = outTimeMs / 1_000_000.0;
                    // Capped at 0.99 so that 1.0 is only reported after the output has passed the
                    // size check.
                    progress?.Report(Math.Clamp(currentSeconds / duration, 0.0, 0.99));
                }
            }

            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            TryKill(process);
            throw;
        }

        if (process.ExitCode != 0)
        {
            var detail = errorOutput.ToString().Trim();
            // Only the last 400 characters of stderr are kept, since the final FFmpeg lines
            // usually hold the actual error.
            if (detail.Length > 400)
            {
                detail = detail[^400..];
            }

            throw new WhatsAppEngineException(
                "compressao_falhou",
                "O FFmpeg não conseguiu comprimir o vídeo" + (string.IsNullOrWhiteSpace(detail) ? "." : ": " + detail) + " O arquivo original não foi alterado.");
        }
    }

    private static async Task<VideoMetadata> ProbeAsync(string? ffprobe, string path, CancellationToken cancellationToken)
    {
        // Defaults: unknown size and duration, with audio assumed present. The audio map is
        // optional ("0:a:0?"), so assuming audio never makes FFmpeg fail on a silent file. It only
        // reserves 96 kbps of the budget.
        var fallback = new VideoMetadata(0, 0, 0, true);
        if (string.IsNullOrWhiteSpace(ffprobe))
        {
            return fallback;
        }

        var startInfo = new ProcessStartInfo(ffprobe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };

        foreach (var argument in new[] { "-v", "error", "-print_format", "json", "-show_format", "-show_streams", path })
        {
            startInfo.ArgumentList.Add(argument);
        }

        try
        {
            using var process = Process.Start(startInfo);
            if (process is null)
            {
                return fallback;
            }

            // stdout is read fully before waiting for exit, so a large JSON output cannot fill the
            // pipe and stall ffprobe.
            var json = await process.StandardOutput.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);

            if (process.ExitCode != 0 || string.IsNullOrWhiteSpace(json))
            {
                return fallback;
            }

            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            var duration = 0.0;
            if (root.TryGetProperty("format", out var format) &&
                format.TryGetProperty("duration", out var formatDuration) &&
                double.TryParse(formatDuration.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
            {
                duration = parsed;
            }

            var width = 0;
            var height = 0;
            var hasAudio = false;

            if (root.TryGetProperty("streams", out var streams) && streams.ValueKind == JsonValueKind.Array)
            {
                foreach (var stream in streams.EnumerateArray())
                {
                    var codecType = stream.TryGetProperty("codec_type", out var type) ? type.GetString() : null;

                    // Only the first video stream supplies the dimensions, matching the "0:v:0"
                    // map used when encoding.
                    if (string.Equals(codecType, "video", StringComparison.OrdinalIgnoreCase) && width == 0)
                    {
                        width = stream.TryGetProperty("width", out var w) ? w.GetInt32() : 0;
                        height = stream.TryGetProperty("height", out var h) ? h.GetInt32() : 0;

                        // The container duration wins; the stream duration is used only when the
                        // format gave none.
                        if (duration <= 0.0 && stream.TryGetProperty("duration", out var streamDuration) &&
                            double.TryParse(streamDuration.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedDuration))
                        {
                            duration = parsedDuration;
                        }
                    }
                    else if (string.Equals(codecType, "audio", StringComparison.OrdinalIgnoreCase))
                    {
                        hasAudio = true;
                    }
                }
            }

            return new VideoMetadata(width, height, duration, hasAudio);
        }
        catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception)
        {
            // ffprobe ausente ou inacessível não deve derrubar o preparo: segue com valores padrão.
            return fallback;
        }
    }

    private static void TryKill(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
        }
        catch (Exception)
        {
            // Processo já encerrado ou sem permissão; a limpeza remove a saída parcial.
        }
    }

    /// <summary>
    /// Deletion failures are swallowed so that cleanup never hides the exception that triggered it.
    /// </summary>
    internal static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
            // Arquivo ainda em uso; ignora.
        }
        catch (UnauthorizedAccessException)
        {
            // Sem permissão para apagar agora; ignora.
        }
    }

    /// <summary>
    /// Candidates are tried in a fixed order and the first existing file wins. The
    /// next-to-executable folders come first, then up to 10 ancestor tools/ or ffmpeg/ folders
    /// including tools/ffmpeg* subfolders, and PATH last. Returns null when none exists.
    /// </summary>
    internal static string? ResolveTool(string fileName)
    {
        // Fora do Windows as ferramentas não têm a extensão .exe (ex.: o ffmpeg do Debian).
        if (!OperatingSystem.IsWindows()) fileName = System.IO.Path.GetFileNameWithoutExtension(fileName);

        // Build: a ferramenta é copiada ao lado do .exe. Desenvolvimento: a pasta tools/ de um
        // ancestral.
        var direct = new List<string>();

        var baseDirectory = AppContext.BaseDirectory;
        direct.Add(System.IO.Path.Combine(baseDirectory, fileName));
        direct.Add(System.IO.Path.Combine(baseDirectory, "Native", fileName));
        direct.Add(System.IO.Path.Combine(baseDirectory, "tools", fileName));
        direct.Add(System.IO.Path.Combine(baseDirectory, "ffmpeg", fileName));

        // Sobe até 10 níveis de diretório procurando tools/ ou ffmpeg/.
        var directory = new DirectoryInfo(baseDirectory);
        // The walk stops early at the drive root, when Parent becomes null.
        for (var steps = 0; steps < 10 && directory != null; directory = directory.Parent, steps++)
        {
            direct.Add(System.IO.Path.Combine(directory.FullName, "tools", fileName));
            direct.Add(System.IO.Path.Combine(directory.FullName, "ffmpeg", fileName));

            var tools = System.IO.Path.Combine(directory.FullName, "tools");
            if (Directory.Exists(tools))
            {
                foreach (var sub in Directory.EnumerateDirectories(tools, "ffmpeg*"))
                {
                    direct.Add(System.IO.Path.Combine(sub, fileName));
                }
            }
        }

        foreach (var candidate in direct)
        {
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        var pathVariable = Environment.GetEnvironmentVariable("PATH");
        if (!string.IsNullOrWhiteSpace(pathVariable))
        {
            foreach (var entry in pathVariable.Split(System.IO.Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                try
                {
                    var candidate = System.IO.Path.Combine(entry.Trim(), fileName);
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
                catch (ArgumentException)
                {
                    // Entrada do PATH com caractere inválido: ignora só ela.
                }
            }
        }

        return null;
    }

    internal sealed record VideoMetadata(int Width, int Height, double DurationSeconds, bool HasAudio);
}
