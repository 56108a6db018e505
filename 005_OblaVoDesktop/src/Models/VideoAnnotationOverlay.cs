/*
 * Immutable record describing one timed, positioned and styled text overlay, with rotation
 * defaulting to zero degrees.
 */
namespace OblaVo.Desktop.Models;

public sealed record VideoAnnotationOverlay(
    string Text,
    string Prefix,
    double StartSeconds,
    double DurationSeconds,
    int X,
    int Y,
    int FontSize,
    string FontColor,
    bool BoxEnabled,
    double RotationDegrees = 0d);
