using System.Globalization;

namespace OblaVo.Desktop.Services;

/// <summary>
/// Extrai um quadro de um vídeo da galeria como JPEG na pasta do procedimento, pelo ffmpeg do pacote
/// (ao lado do executável ou em Native\) ou, na falta dele, o do PATH.
/// </summary>
internal static class VideoFrameExtractionService
{
    /// <summary>
    /// Aceita segundos ("12", "12,5", "12.5") ou minutos e segundos ("1:30", "1:02:03").
    /// </summary>
    public static bool TryParsePosition(string? text, out TimeSpan position)
    {
        position = TimeSpan.Zero;
        // A comma counts as the decimal point, and the ':' parts fold base 60: "1:02:03" gives
        // (1×60+2)×60+3 = 3723 s.
        var parts = (text ?? string.Empty).Trim().Replace(',', '.').Split(':');
        if (parts.Length > 3) return false;
        var seconds = 0d;
        foreach (var part in parts)
        {
            // AllowDecimalPoint permits no sign or spaces, so a negative or empty part fails.
            if (!double.TryParse(part, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value)) return false;
            seconds = seconds * 60 + value;
        }

        // The cap at half of TimeSpan's range keeps FromSeconds from overflowing.
        if (!double.IsFinite(seconds) || seconds > TimeSpan.MaxValue.TotalSeconds / 2) return false;
        position = TimeSpan.FromSeconds(seconds);
        return true;
    }

    /// <summary>
    /// Example: 90.5 s reads "1:30,5", since the seconds use the Brazilian decimal comma.
    /// </summary>
    public static string DescribeFrame(TimeSpan position) =>
        "Quadro do vídeo em " + ((int)position.TotalMinutes).ToString(CultureInfo.InvariantCulture) + ":" +
        (position.TotalSeconds % 60).ToString("00.#", CultureInfo.GetCultureInfo("pt-BR"));

    public static async Task<string> ExtractFrameAsync(string videoPath, string outputFolder, TimeSpan position, CancellationToken cancellationToken)
    {
        // The millisecond timestamp keeps repeated extractions apart, and -n makes ffmpeg refuse
        // to overwrite an existing file.
        var output = Path.Combine(outputFolder, "quadro-" + DateTime.Now.ToString("yyyyMMdd-HHmmssfff", CultureInfo.InvariantCulture) + ".jpg");
        var (exitCode, _, errors) = await FfmpegVideoEditorExportService.RunAsync(
            FfmpegVideoEditorExportService.ResolveFfmpegPath(),
            ["-hide_banner", "-loglevel", "error", "-ss", position.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture), "-i", videoPath, "-frames:v", "1", "-q:v", "2", "-n", output],
            null,
            cancellationToken).ConfigureAwait(false);
        if (exitCode != 0 || !File.Exists(output) || new FileInfo(output).Length == 0)
        {
            // File.Delete does nothing if the file was never created.
            File.Delete(output);
            throw new InvalidDataException(string.IsNullOrWhiteSpace(errors) ? "O vídeo não tem quadro nesse segundo." : errors.Trim());
        }

        return output;
    }
}
