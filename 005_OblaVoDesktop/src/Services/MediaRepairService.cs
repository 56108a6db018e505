/*
 * Rebuilds a damaged video by running ffmpeg in stream-copy mode into a new timestamped file next
 * to the source. Success is reported only when ffmpeg exits with 0 and the output exists and is
 * not empty; otherwise the partial output is deleted. RunFfmpegAsync is the shared process runner,
 * also used for frame extraction: it collects stderr and can pipe stdout into a stream the caller
 * supplies.
 */
using System.Diagnostics;
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

/// <summary>
/// Repara um MP4 danificado remontando o contêiner com o ffmpeg (sem recodificar) num arquivo
/// novo ao lado do original, que nunca é alterado.
/// </summary>
public sealed class MediaRepairService : IMediaRepairService
{
    public async Task<MediaRepairResult> RepairVideoAsync(MediaAssetUiModel asset, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(asset);
        var source = MediaPresentationService.ValidateLocalMediaPath(asset);
        if (!File.Exists(source))
            return new MediaRepairResult(false, string.Empty, "Arquivo não encontrado neste computador.");

        // The local timestamp down to the second keeps repeated repairs apart; a second run within
        // the same second reuses the name, and -y lets it overwrite.
        var output = Path.Combine(
            Path.GetDirectoryName(source)!,
            $"{Path.GetFileNameWithoutExtension(source)}-reparado-{DateTime.Now:yyyyMMdd-HHmmss}.mp4");
        var (exitCode, error) = await RunFfmpegAsync(
            ["-hide_banner", "-loglevel", "error", "-err_detect", "ignore_err", "-fflags", "+genpts+discardcorrupt",
             "-i", source, "-map", "0:v?", "-map", "0:a?", "-c", "copy", "-movflags", "+faststart", "-y", output],
            cancellationToken).ConfigureAwait(false);

        // A zero exit code is not enough, because the output file must also exist and have some
        // bytes.
        if (exitCode == 0 && File.Exists(output) && new FileInfo(output).Length > 0)
            return new MediaRepairResult(true, output, "Vídeo reparado em um novo arquivo; o original foi mantido.");

        TryDelete(output);
        return new MediaRepairResult(false, string.Empty, "Não foi possível reparar o vídeo. " + error.Trim());
    }

    internal static async Task<(int ExitCode, string Error)> RunFfmpegAsync(IReadOnlyList<string> arguments, CancellationToken cancellationToken, Stream? output = null)
    {
        var info = new ProcessStartInfo(FfmpegVideoEditorExportService.ResolveFfmpegPath())
        {
            RedirectStandardOutput = output is not null,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var argument in arguments)
            info.ArgumentList.Add(argument);

        using var process = Process.Start(info) ?? throw new InvalidOperationException("O ffmpeg não pôde ser iniciado.");
        try
        {
            // Stderr is read at the same time as stdout is copied, so neither pipe can fill up and
            // stall the child while the other is being read.
            var error = process.StandardError.ReadToEndAsync(cancellationToken);
            if (output is not null)
                await process.StandardOutput.BaseStream.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            return (process.ExitCode, await error.ConfigureAwait(false));
        }
        catch (OperationCanceledException)
        {
            // On cancellation the whole process tree is killed before rethrowing;
            // InvalidOperationException there means the process had already exited.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            throw;
        }
    }

    private static void TryDelete(string path)
    {
        // Cleanup is best effort: an output that cannot be deleted is left in place and the
        // failure result is still returned.
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
