/*
 * Checks a requested capture resolution and crop against fixed 7680x4320 limits, checks each
 * delivered frame against that request, and decides when a size change needs a new segment.
 * RecordingQualityPolicy turns a free-form quality preset name into one of three canonical
 * presets. It then combines that preset with a resolution tier, derived from the frame size, to
 * give a video bitrate, a CRF value, a storage estimate and UI text. Every preset-taking method
 * goes through Normalize, so unknown, empty or null names fall back to Low.
 */
using System.Globalization;
using System.Text;

namespace OblaVo.Capture.Contracts;

public static class CaptureResolutionPolicy
{
    /// <summary>
    /// Zero width and zero height together mean the source's own size is accepted. A single zero is
    /// not automatic and fails the range check in IsValidRequest.
    /// </summary>
    public static bool IsAutomatic(int preferredWidth, int preferredHeight) =>
        preferredWidth == 0 && preferredHeight == 0;

    public static bool IsValidRequest(int preferredWidth, int preferredHeight) =>
        IsAutomatic(preferredWidth, preferredHeight) ||
        (preferredWidth is >= 160 and <= 7680 && preferredHeight is >= 120 and <= 4320);

    /// <summary>
    /// Returns null when the frame is acceptable, otherwise an error code string. Source bounds are
    /// checked first, so a 0x0 frame reports invalid_source_dimensions even under an automatic
    /// request. A request of 1920x1080 that receives 1280x720 reports
    /// requested_resolution_unavailable.
    /// </summary>
    public static string? ValidateFrame(StartCaptureCommand configuration, int width, int height)
    {
        if (width <= 0 || height <= 0 || width > 7680 || height > 4320)
        {
            return "invalid_source_dimensions";
        }

        if (!IsAutomatic(configuration.PreferredWidth, configuration.PreferredHeight) &&
            (configuration.PreferredWidth != width || configuration.PreferredHeight != height))
        {
            return "requested_resolution_unavailable";
        }

        return null;
    }

    /// <summary>
    /// Cropping is off only when all four values are zero. Any nonzero field turns it on and
    /// subjects all four to validation.
    /// </summary>
    public static bool IsCropDisabled(StartCaptureCommand configuration) =>
        configuration.CropX == 0 &&
        configuration.CropY == 0 &&
        configuration.CropWidth == 0 &&
        configuration.CropHeight == 0;

    public static bool IsValidCropRequest(StartCaptureCommand configuration)
    {
        if (IsCropDisabled(configuration))
        {
            return true;
        }

        // Widening to long stops a huge CropX plus CropWidth from wrapping to a small value and
        // passing. Odd crop sizes are rejected, matching the even-size rule in
        // IsEncodableRecordingSize.
        if (configuration.CropX < 0 || configuration.CropY < 0 ||
            configuration.CropWidth <= 0 || configuration.CropHeight <= 0 ||
            configuration.CropWidth > 7680 ||
            configuration.CropHeight > 4320 ||
            (long)configuration.CropX + configuration.CropWidth > 7680 ||
            (long)configuration.CropY + configuration.CropHeight > 4320 ||
            (configuration.CropWidth & 1) != 0 ||
            (configuration.CropHeight & 1) != 0)
        {
            return false;
        }

        // Under an automatic resolution the frame size is not known yet, so only the absolute
        // limits apply here, and IsCropInsideFrame can check the crop once real dimensions arrive.
        return IsAutomatic(configuration.PreferredWidth, configuration.PreferredHeight) ||
            IsCropInsideFrame(configuration, configuration.PreferredWidth, configuration.PreferredHeight);
    }

    public static bool IsCropInsideFrame(StartCaptureCommand configuration, int width, int height) =>
        IsCropDisabled(configuration) ||
        (configuration.CropX >= 0 && configuration.CropY >= 0 &&
            configuration.CropWidth > 0 && configuration.CropHeight > 0 &&
            (long)configuration.CropX + configuration.CropWidth <= width &&
            (long)configuration.CropY + configuration.CropHeight <= height);

    /// <summary>
    /// Any change in either dimension counts, for example 1920x1080 to 1920x1088.
    /// </summary>
    public static bool RequiresNewSegment(
        int previousWidth,
        int previousHeight,
        int width,
        int height) =>
        previousWidth != width || previousHeight != height;

    public static bool IsEncodableRecordingSize(int width, int height) =>
        width >= 2 && height >= 2 &&
        width <= 7680 &&
        height <= 4320 &&
        (width & 1) == 0 &&
        (height & 1) == 0;
}

public static partial class RecordingQualityPolicy
{
    public const string Low = "Baixo";
    public const string Medium = "Médio";
    public const string High = "Alto";
    public const string Default = Low;

    public static IReadOnlyList<string> Presets { get; } = [Low, Medium, High];

    /// <summary>
    /// Trims, strips accents and lowercases before matching, so " MÉDIO " and "padrao" both give
    /// Medium.
    /// </summary>
    public static string Normalize(string? preset)
    {
        var normalized = RemoveDiacritics(preset?.Trim() ?? string.Empty).ToLowerInvariant();
        return normalized switch
        {
            "baixo" or "low" => Low,
            "medio" or "medium" or "padrao" or "normal" or "standard" => Medium,
            "alto" or "high" => High,
            _ => Default
        };
    }

    /// <summary>
    /// Medium and every name that is neither Low nor High share the middle figure of each tier. For
    /// example, "high" at 1920x1080 falls in the FullHd tier and gives 6400 kbps.
    /// </summary>
    public static int SelectVideoBitrateKbps(string? preset, int width, int height)
    {
        var normalized = Normalize(preset);
        var tier = SelectResolutionTier(width, height);
        return tier switch
        {
            RecordingResolutionTier.UltraHd4K when normalized == Low => 11200,
            RecordingResolutionTier.UltraHd4K when normalized == High => 24000,
            RecordingResolutionTier.UltraHd4K => 17600,

            RecordingResolutionTier.QuadHd2K when normalized == Low => 5600,
            RecordingResolutionTier.QuadHd2K when normalized == High => 12800,
            RecordingResolutionTier.QuadHd2K => 8800,

            RecordingResolutionTier.FullHd when normalized == Low => 2400,
            RecordingResolutionTier.FullHd when normalized == High => 6400,
            RecordingResolutionTier.FullHd => 4800,

            RecordingResolutionTier.Hd when normalized == Low => 1600,
            RecordingResolutionTier.Hd when normalized == High => 4000,
            RecordingResolutionTier.Hd => 2800,

            _ when normalized == Low => 720,
            _ when normalized == High => 2000,
            _ => 1200
        };
    }

    public static int SelectVideoCrf(string? preset) => Normalize(preset) switch
    {
        Low => 26,
        High => 22,
        _ => 24
    };

    /// <summary>
    /// Treats 1 Mbps for one hour as 0.45 GB, with the bitrate floored at 1 kbps and the result
    /// rounded to two decimals. For example, 4800 kbps gives 4.8 × 0.45 = 2.16.
    /// </summary>
    public static double EstimateGigabytesPerHour(int bitrateKbps)
        => Math.Round(Math.Max(1, bitrateKbps) / 1000.0 * 0.45d, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The pt-BR culture groups thousands with a dot, so 11200 is shown as "11.200 kbps".
    /// </summary>
    public static string FormatBitrate(int bitrateKbps)
        => bitrateKbps.ToString("N0", CultureInfo.GetCultureInfo("pt-BR")) + " kbps";

    public static string Describe(string? preset) => Normalize(preset) switch
    {
        Low => "Baixo: prioriza arquivo menor para caber mais vídeos na nuvem.",
        High => "Alto: prioriza imagem, gerando arquivos maiores.",
        _ => "Médio: equilíbrio recomendado entre imagem boa e arquivo controlado."
    };

    public static string BuildUiSummary(string? preset) =>
        Describe(Normalize(preset)) +
        " O OblaVo ajusta automaticamente qualidade e tamanho conforme a resolução real para preservar imagem e controlar o espaço local e da nuvem.";

    private enum RecordingResolutionTier
    {
        StandardDefinition,
        Hd,
        FullHd,
        QuadHd2K,
        UltraHd4K
    }

    /// <summary>
    /// Tiers are tried from highest to lowest, and reaching any one threshold (long side, short
    /// side or pixel count) is enough. Because long and short sides are used, orientation does not
    /// matter: 1080x1920 has a long side of 1920 and lands in FullHd.
    /// </summary>
    private static RecordingResolutionTier SelectResolutionTier(int width, int height)
    {
        var longSide = Math.Max(width, height);
        var shortSide = Math.Min(width, height);
        // Negative inputs are clamped to zero, so they add no pixels.
        var pixels = Math.Max(0, width) * Math.Max(0, height);

        if (longSide >= 3840 || shortSide >= 2160 || pixels >= 7_000_000)
        {
            return RecordingResolutionTier.UltraHd4K;
        }

        if (longSide >= 2560 || shortSide >= 1440 || pixels >= 3_200_000)
        {
            return RecordingResolutionTier.QuadHd2K;
        }

        if (longSide >= 1920 || shortSide >= 1080 || pixels >= 1_800_000)
        {
            return RecordingResolutionTier.FullHd;
        }

        if (longSide >= 1280 || shortSide >= 720 || pixels >= 800_000)
        {
            return RecordingResolutionTier.Hd;
        }

        return RecordingResolutionTier.StandardDefinition;
    }

    /// <summary>
    /// FormD splits accented letters into a base letter plus a combining mark. The marks are
    /// dropped and the rest recomposed, so "Médio" becomes "Medio".
    /// </summary>
    public static string RemoveDiacritics(string value)
    {
        var decomposed = value.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        foreach (var c in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                builder.Append(c);
            }
        }

        return builder.ToString().Normalize(NormalizationForm.FormC);
    }
}

/// <summary>
/// Automatic is the zero value, so an unset format field means automatic selection.
/// </summary>
public enum CapturePixelFormat
{
    Automatic = 0,
    Mjpg = 1,
    Yuy2 = 2,
    Nv12 = 3
}

public enum CaptureState
{
    Idle = 0,
    Opening = 1,
    Running = 2,
    Reconnecting = 3,
    Stopping = 4,
    Faulted = 5
}

/// <summary>
/// Each recording segment is reported as started, then as either completed or failed.
/// </summary>
public enum RecordingSegmentState
{
    Started = 0,
    Completed = 1,
    Failed = 2
}

public enum RecordingStorageState
{
    Unknown = 0,
    Normal = 1,
    Warning = 2,
    Critical = 3,
    Unavailable = 4
}
