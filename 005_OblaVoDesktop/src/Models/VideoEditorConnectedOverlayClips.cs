/*
 * Immutable records describe overlays placed over the main timeline: trimmed reaction clips with
 * position, size, rotation and optional audio, and timed watermark images.
 */
namespace OblaVo.Desktop.Models;

/// <summary>Reaction clip placed over the main timeline, with optional audio.</summary>
public sealed record VideoEditorReactionClip(
    string SourcePath,
    string Name,
    double TrimStartSeconds,
    double? TrimDurationSeconds,
    double TimelineStartSeconds,
    int TrackIndex,
    int X,
    int Y,
    int Width,
    int Height,
    double Opacity,
    double RotationDegrees,
    bool IncludeAudio,
    double Volume);

/// <summary>Watermark image overlay.</summary>
public sealed record VideoEditorWatermarkOverlay(
    string SourcePath,
    string Name,
    double StartSeconds,
    double DurationSeconds,
    int TrackIndex,
    int X,
    int Y,
    int Width,
    int Height,
    double Opacity,
    double RotationDegrees,
    bool MultiplyBlend)
{
    /// <summary>
    /// This property sits outside the positional parameters, so only an object initializer or a
    /// with-expression sets it; otherwise it stays null. It still takes part in record equality.
    /// </summary>
    public string? OffsetExpressionX { get; init; }

    /// <summary>
    /// Set the same way as the X expression.
    /// </summary>
    public string? OffsetExpressionY { get; init; }
}
