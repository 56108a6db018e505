using System.Windows;
using System.Windows.Media;

namespace OblaVo.Desktop.Models;

/// <summary>
/// Geometria compartilhada da forma de onda do áudio dos clipes (paridade
/// "usar vídeo para som do filme": mostrar o áudio de todos os lados do filme).
/// A altura é fixa em <see cref="ClipHeight"/> para o desenho acompanhar a
/// altura do clipe conforme o zoom da faixa nos painéis do timeline.
/// </summary>
internal static class VideoEditorWaveformGeometry
{
    internal const double ClipHeight = 28;
    private const double BarWidth = 1.4;
    private const double BarStep = 2.4;
    private const double MinimumPeak = 0.02;

    /// <summary>
    /// Returns null when nothing would be drawn: no peaks, no duration, a width of 2 pixels or
    /// less, a trim past the end, or all bars below MinimumPeak.
    /// </summary>
    public static Geometry? Build(float[]? peaks, double sourceDurationSeconds, double trimStartSeconds, double? trimDurationSeconds, double timelineWidth)
    {
        if (peaks == null || peaks.Length <= 0 || sourceDurationSeconds <= 0 || timelineWidth <= 2)
        {
            return null;
        }

        var trimStart = Math.Max(0, trimStartSeconds);
        if (trimStart >= sourceDurationSeconds)
        {
            return null;
        }

        var rangeDuration = sourceDurationSeconds - trimStart;
        // A missing or non-positive trim duration means play to the end of the source. A longer
        // one is cut to what remains.
        var playDuration = trimDurationSeconds is > 0
            ? Math.Min(trimDurationSeconds.Value, rangeDuration)
            : rangeDuration;
        if (playDuration <= 0)
        {
            return null;
        }

        var centerY = ClipHeight / 2;
        var geometry = new StreamGeometry();
        var hasBars = false;
        using (var context = geometry.Open())
        {
            for (var x = 0.0; x < timelineWidth; x += BarStep)
            {
                // Maps the bar's x position to the source time inside the trimmed range. Example:
                // trim start 10s, play 20s, width 200, x 100 gives 20s.
                var sourceSeconds = trimStart + (playDuration * (x / timelineWidth));
                // The peak index is proportional over the whole source, not just the trimmed
                // range.
                var index = (int)Math.Floor(sourceSeconds / sourceDurationSeconds * peaks.Length);
                index = Math.Clamp(index, 0, peaks.Length - 1);
                var peak = Math.Clamp(peaks[index], 0f, 1f);
                if (peak <= MinimumPeak)
                {
                    continue;
                }

                // Bars leave 3 pixels of margin above and below and are at least 1.5 pixels tall.
                var barHeight = Math.Max(1.5, peak * (ClipHeight - 6));
                var top = centerY - (barHeight / 2);
                context.BeginFigure(new Point(x, top), isFilled: true, isClosed: true);
                context.LineTo(new Point(x + BarWidth, top), false, false);
                context.LineTo(new Point(x + BarWidth, top + barHeight), false, false);
                context.LineTo(new Point(x, top + barHeight), false, false);
                hasBars = true;
            }
        }

        if (!hasBars)
        {
            return null;
        }

        // Frozen so the geometry can be shared between panels and threads.
        geometry.Freeze();
        return geometry;
    }
}
