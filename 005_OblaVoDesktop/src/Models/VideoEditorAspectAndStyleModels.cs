/*
 * Immutable option records for the video editor: a frame aspect choice, a text overlay style whose
 * parameters have defaults, and camera enhancement settings with a neutral preset and a check for
 * whether any correction changes the picture.
 */
using OblaVo.Core.Models;

namespace OblaVo.Desktop.Models;

public sealed record VideoEditorFrameAspectOption(VideoEditorFrameAspect Aspect, string Name, string Description)
{
    /// <summary>
    /// Returning Name means anything that formats the option as text shows the display name, not
    /// the record's generated member listing.
    /// </summary>
    public override string ToString() => Name;
}

public sealed record VideoEditorTextStyleOption(
    string Id,
    string Name,
    string Description,
    int FontSize = 36,
    string FontColor = "Branco",
    bool BoxEnabled = true,
    double Scale = 1d,
    bool AppliesStyle = true,
    string BoxColor = "#59000000",
    double BoxPadding = 8,
    double? PlacementX = null,
    double? PlacementY = null)
{
    public override string ToString() => Name;
}

public sealed record VideoEditorCameraEnhancementSettings(
    bool Enabled,
    double Brightness,
    double Contrast,
    double Saturation,
    double Gamma,
    double RedBalance,
    double GreenBalance,
    double BlueBalance,
    double Sharpness,
    double MeanLuma,
    double LumaSpan,
    double MeanSaturation)
{
    /// <summary>
    /// Neutral preset: additive values are zero and multiplicative ones are one, so even enabled it
    /// would change nothing.
    /// </summary>
    public static VideoEditorCameraEnhancementSettings Disabled { get; } = new(
        Enabled: false,
        Brightness: 0,
        Contrast: 1,
        Saturation: 1,
        Gamma: 1,
        RedBalance: 0,
        GreenBalance: 0,
        BlueBalance: 0,
        Sharpness: 0,
        MeanLuma: 0,
        LumaSpan: 0,
        MeanSaturation: 0);

    /// <summary>
    /// Differences within 0.0001 of neutral count as none, so Contrast 1.00005 gives false; the
    /// three measured values are not checked.
    /// </summary>
    public bool HasVisibleEffect =>
        Enabled
        && (Math.Abs(Brightness) > 0.0001
            || Math.Abs(Contrast - 1) > 0.0001
            || Math.Abs(Saturation - 1) > 0.0001
            || Math.Abs(Gamma - 1) > 0.0001
            || Math.Abs(RedBalance) > 0.0001
            || Math.Abs(GreenBalance) > 0.0001
            || Math.Abs(BlueBalance) > 0.0001
            || Math.Abs(Sharpness) > 0.0001);
}
