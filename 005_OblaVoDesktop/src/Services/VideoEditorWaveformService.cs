using System.Diagnostics;

namespace OblaVo.Desktop.Services;

/// <summary>Peaks (0..1) across the whole source, one per point, and the source's length.</summary>
public sealed record VideoEditorWaveform(float[] Peaks, double SourceDurationSeconds)
{
    public double DurationSeconds => SourceDurationSeconds;
}

/// <summary>Reads a file's audio as mono float samples through ffmpeg and keeps the loudest sample of each bin.</summary>
public static class VideoEditorWaveformService
{
    private const int SampleRate = 8000;

    /// <summary>
    /// Empty audio or points &lt;= 0 give no peaks, but the duration is still samples / 8000.
    /// Example: 16,000 samples last 2 s.
    /// </summary>
    public static async Task<VideoEditorWaveform> LoadWaveformAsync(string path, int points)
    {
        var info = new ProcessStartInfo(FfmpegVideoEditorExportService.ResolveFfmpegPath())
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true
        };
        foreach (var arg in new[] { "-hide_banner", "-loglevel", "error", "-i", path, "-vn", "-ac", "1", "-ar", SampleRate.ToString(System.Globalization.CultureInfo.InvariantCulture), "-f", "f32le", "pipe:1" })
            info.ArgumentList.Add(arg);
        using var process = Process.Start(info) ?? throw new InvalidOperationException("Não foi possível iniciar o FFmpeg.");
        // Stderr is drained in the background so ffmpeg cannot stall on a full error pipe while
        // stdout is read.
        _ = process.StandardError.ReadToEndAsync();
        using var buffer = new MemoryStream();
        await process.StandardOutput.BaseStream.CopyToAsync(buffer).ConfigureAwait(false);
        await process.WaitForExitAsync().ConfigureAwait(false);
        var samples = new float[buffer.Length / sizeof(float)];
        // GetBuffer can be longer than the data. Only whole 4-byte samples are copied, and a
        // trailing partial one is dropped.
        Buffer.BlockCopy(buffer.GetBuffer(), 0, samples, 0, samples.Length * sizeof(float));
        if (samples.Length == 0 || points <= 0) return new VideoEditorWaveform([], samples.Length / (double)SampleRate);

        var peaks = new float[points];
        for (var i = 0; i < samples.Length; i++)
        {
            // The long product avoids int overflow on long files. With 16,000 samples and 100
            // points, each bin covers 160 samples.
            var bin = (int)((long)i * points / samples.Length);
            var value = Math.Min(1f, Math.Abs(samples[i]));
            if (value > peaks[bin]) peaks[bin] = value;
        }
        return new VideoEditorWaveform(peaks, samples.Length / (double)SampleRate);
    }
}
