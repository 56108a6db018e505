/*
 * Immutable records describe a video editor export: the request names source and output paths,
 * encoder mode and text overlays, with further clip, overlay and audio lists set by initializer;
 * the result reports the written file, its size and the encoder used.
 */
using OblaVo.Capture.Contracts;
using System;
using System.Collections.Generic;

namespace OblaVo.Desktop.Models;

public sealed record VideoEditorExportRequest(
    string SourcePath,
    string OutputPath,
    VideoEditorEncoderMode EncoderMode,
    IReadOnlyList<VideoTextOverlay> TextOverlays)
{
    /// <summary>
    /// When not set in the initializer, each list is an empty array rather than null.
    /// </summary>
    public IReadOnlyList<VideoEditorMediaClip> MediaClips { get; init; } = Array.Empty<VideoEditorMediaClip>();
    public IReadOnlyList<VideoEditorReactionClip> ReactionClips { get; init; } = Array.Empty<VideoEditorReactionClip>();
    public IReadOnlyList<VideoEditorWatermarkOverlay> WatermarkOverlays { get; init; } = Array.Empty<VideoEditorWatermarkOverlay>();
    public IReadOnlyList<VideoAnnotationOverlay> AnnotationOverlays { get; init; } = Array.Empty<VideoAnnotationOverlay>();
    public IReadOnlyList<VideoEditorAudioClip> AudioClips { get; init; } = Array.Empty<VideoEditorAudioClip>();
    /// <summary>
    /// Left unset, FrameAspect takes the enum's zero value.
    /// </summary>
    public VideoEditorFrameAspect FrameAspect { get; init; }
    /// <summary>
    /// Width and height default to 1920 by 1080 unless set.
    /// </summary>
    public int FrameWidth { get; init; } = 1920;
    public int FrameHeight { get; init; } = 1080;
    public CaptureMediaMetadata? Metadata { get; init; }
}
public sealed record VideoEditorExportResult(
    string OutputPath,
    long ByteLength,
    VideoEditorEncoderMode EncoderUsed,
    string EncoderName,
    string Diagnostics);

/// <summary>
/// Rotation defaults to zero degrees, the box colour to "#59000000" and the box border width to 12.
/// </summary>
public sealed record VideoTextOverlay(
    string Text,
    double StartSeconds,
    double DurationSeconds,
    int X,
    int Y,
    int FontSize,
    string FontColor,
    bool BoxEnabled,
    double RotationDegrees = 0,
    string BoxColor = "#59000000",
    int BoxBorderWidth = 12);
