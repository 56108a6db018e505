/*
 * Picks window/level presets by modality and sets an initial window from header values or pixel
 * percentiles. It also computes a 256-bin histogram and statistics for a rectangle, all from a
 * frame's rescaled values.
 */
using System.Linq;

namespace OblaVo.Core.Dicom;

public static class DicomWindowLevelPresets
{
    public static readonly IReadOnlyList<DicomWindowPreset> ComputedTomography =
    [
        new("Abdome", 50, 400),
        new("Figado", 60, 160),
        new("Partes moles", 40, 400),
        new("Pulmao", -600, 1500),
        new("Mediastino", 40, 350),
        new("Osso", 500, 2000),
        new("Cerebro", 40, 80),
        new("Crânio", 500, 2500),
        new("Angio TC", 300, 600),
        new("Colonografia", -100, 1000)
    ];

    public static readonly IReadOnlyList<DicomWindowPreset> SoftTissue =
    [
        new("Normal", 128, 256),
        new("Contraste", 128, 128),
        new("Claro", 128, 200),
        new("Escuro", 128, 320)
    ];

    /// <summary>
    /// CT, in any letter case, gets the CT list. Every other modality gets SoftTissue, whatever the
    /// image info says.
    /// </summary>
    public static IReadOnlyList<DicomWindowPreset> For(string modality, DicomImageInfo? info)
    {
        if (string.Equals(modality, "CT", StringComparison.OrdinalIgnoreCase))
            return ComputedTomography;
        if (info is { IsColor: false, IsPalette: false })
            return SoftTissue;
        return SoftTissue;
    }

    public static DicomWindowLevel ResolveInitial(DicomImageInfo info, DicomFrame? frame)
    {
        ArgumentNullException.ThrowIfNull(info);
        // Only the first header window is used. A width outside (1, 100000] becomes 256, so center
        // 40 with width 0 gives (40, 256). A center outside ±100000 falls through to the automatic
        // window.
        if (info.WindowCenter.Count > 0 && info.WindowWidth.Count > 0)
        {
            var center = info.WindowCenter[0];
            var width = info.WindowWidth[0];
            if (width <= 1 || width > 100000)
                width = 256;
            if (center > -100000 && center < 100000)
                return new DicomWindowLevel(center, width);
        }

        // When the header gives no usable center and there is no frame, 128/256 is used.
        return frame is null ? new DicomWindowLevel(128, 256) : Automatic(frame);
    }

    /// <summary>
    /// Realce automático (percentis 1–99 dos valores rescalados do quadro).
    /// </summary>
    public static DicomWindowLevel Automatic(DicomFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        if (frame.IsColor)
            return new DicomWindowLevel(128, 256);

        var pixelCount = frame.Width * frame.Height;
        // Keeps about 200,000 samples. A 1000×1000 frame gives stride 5 and takes every fifth
        // pixel in row order; smaller frames use every pixel.
        var stride = Math.Max(1, pixelCount / 200_000);
        var sample = new List<double>(Math.Min(200_000, pixelCount));
        {
            var counter = 0;
            for (var y = 0; y < frame.Height; y++)
            {
                for (var x = 0; x < frame.Width; x++)
                {
                    if (counter++ % stride != 0) continue;
                    sample.Add(frame.RescaledAt(x, y));
                }
            }
        }

        if (sample.Count == 0)
            return new DicomWindowLevel(128, 256);

        sample.Sort();
        // Takes the 1st and 99th percentiles. With 200,000 samples, these are indices 2000 and
        // 198000.
        var low = sample[Math.Clamp((int)(sample.Count * 0.01), 0, sample.Count - 1)];
        var high = sample[Math.Clamp((int)(sample.Count * 0.99), 0, sample.Count - 1)];
        // When the percentiles are equal, it widens to the full range. When every sample is equal,
        // the width is forced to 1.
        if (high <= low)
        {
            low = sample[0];
            high = sample[^1];
        }

        if (high <= low)
            high = low + 1;

        var width = Math.Max(1.0, high - low);
        // Low -100 and high 300 give width 400 and center 100.
        var center = low + width / 2;
        return new DicomWindowLevel(center, width);
    }

    public static int[] Histogram256(DicomFrame frame, DicomWindowLevel janela)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(janela);
        var lower = janela.Lower;
        // The 1e-9 floor prevents division by zero.
        var width = Math.Max(1e-9, janela.Width);
        var bins = new int[256];
        for (var y = 0; y < frame.Height; y++)
        {
            for (var x = 0; x < frame.Width; x++)
            {
                var value = frame.RescaledAt(x, y);
                // Maps values linearly from the window's lower edge. With lower 0 and width 400,
                // value 200 goes to bin 127. Values outside the window are clamped into bin 0 or
                // 255, so the bins always add up to Width×Height.
                var gray = (int)((value - lower) / width * 255);
                bins[Math.Clamp(gray, 0, 255)]++;
            }
        }

        return bins;
    }

    public static DicomRegionStatistics Statistics(DicomFrame frame, int x0, int y0, int x1, int y1)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // Corners may be given in any order. The rectangle is inclusive and clamped into the
        // frame, so a rectangle fully outside the frame shrinks to edge pixels.
        var left = Math.Clamp(Math.Min(x0, x1), 0, Math.Max(0, frame.Width - 1));
        var right = Math.Clamp(Math.Max(x0, x1), 0, Math.Max(0, frame.Width - 1));
        var top = Math.Clamp(Math.Min(y0, y1), 0, Math.Max(0, frame.Height - 1));
        var bottom = Math.Clamp(Math.Max(y0, y1), 0, Math.Max(0, frame.Height - 1));

        double sum = 0;
        double sumSquare = 0;
        double minimum = double.MaxValue;
        double maximum = double.MinValue;
        var count = 0;
        for (var y = top; y <= bottom; y++)
        {
            for (var x = left; x <= right; x++)
            {
                var value = frame.RescaledAt(x, y);
                count++;
                sum += value;
                sumSquare += value * value;
                minimum = Math.Min(minimum, value);
                maximum = Math.Max(maximum, value);
            }
        }

        if (count == 0)
            return new DicomRegionStatistics(0, 0, 0, 0, 0, 0, 0);

        var mean = sum / count;
        // Population variance computed as E[x²]−mean². Clamping at zero stops rounding from giving
        // a negative value, which would make Sqrt return NaN.
        var variance = Math.Max(0, sumSquare / count - mean * mean);
        var (spacingX, spacingY) = frame.Info.Spacing;
        // Area is the pixel count times the pixel spacing, and cm² is mm²/100.
        var areaMm2 = count * spacingX * spacingY;
        return new DicomRegionStatistics(mean, Math.Sqrt(variance), minimum, maximum, count, areaMm2, areaMm2 / 100);
    }
}

public sealed record DicomRegionStatistics(
    double Mean,
    double StandardDeviation,
    double Minimum,
    double Maximum,
    int Pixels,
    double AreaSquareMillimeters,
    double AreaSquareCentimeters);
