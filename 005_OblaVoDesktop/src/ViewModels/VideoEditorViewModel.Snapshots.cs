/*
 * Declares immutable record types that capture the editable state of each kind of timeline item:
 * clips, reaction overlays, audio, text overlays and pen strokes. They hold data only; as C#
 * records they compare by value, and a changed copy is made with a with expression.
 */
using System;
using System.Buffers.Binary;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Effects;
using OblaVo.Desktop.Models;
using OblaVo.Desktop.Services;
using Microsoft.Win32;
using OpenCvSharp;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace OblaVo.Desktop.ViewModels;

public sealed partial class VideoEditorViewModel : PageViewModel
{
    /// <summary>
    /// State of a reaction overlay: a source file trimmed by a start and an optional duration,
    /// placed on a track at a timeline start, with a pixel position and size, opacity, rotation,
    /// and its own audio flag and volume.
    /// </summary>
    public sealed record ReactionSnapshot(
        string SourcePath,
        DateTimeOffset? CreatedAt,
        string Name,
        double TrimStartSeconds,
        double? TrimDurationSeconds,
        double? SourceDurationSeconds,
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

    /// <summary>
    /// Audio item state sits on its own audio track index and carries a Kind instead of a position
    /// on the frame.
    /// </summary>
    public sealed record AudioSnapshot(
        string SourcePath,
        DateTimeOffset? CreatedAt,
        string Name,
        VideoEditorAudioKind Kind,
        double TrimStartSeconds,
        double? TrimDurationSeconds,
        double? SourceDurationSeconds,
        double TimelineStartSeconds,
        int AudioTrackIndex,
        double Volume);

    public sealed partial record TextSnapshot(
        string Name,
        string Text,
        double StartSeconds,
        double DurationSeconds,
        int TrackIndex,
        int X,
        int Y,
        int FontSize,
        string FontColor,
        bool BoxEnabled,
        double Scale,
        double RotationDegrees,
        string BoxColor,
        double BoxPadding);

    /// <summary>
    /// Clip state adds a transition kind and length after the clip, frame scale and offset, and a
    /// pinned-position flag beside the trim and timeline fields.
    /// </summary>
    public sealed record ClipSnapshot(
        string SourcePath,
        DateTimeOffset? CreatedAt,
        string Name,
        double TrimStartSeconds,
        double? TrimDurationSeconds,
        double? SourceDurationSeconds,
        VideoEditorTransitionKind TransitionAfter,
        double TransitionDurationSeconds,
        double TimelineStartSeconds,
        int VideoTrackIndex,
        double FrameScale,
        int FrameX,
        int FrameY,
        bool IncludeOriginalAudio,
        bool IsTimelinePositionPinned,
        double OriginalAudioVolume);

    /// <summary>
    /// Pen stroke with its points normalized to the preview frame (0..1), so it survives a change of
    /// preview size.
    /// </summary>
    public sealed record PenStrokeSnapshot(
        string Name,
        string Color,
        double Thickness,
        double StartSeconds,
        double DurationSeconds,
        int TrackIndex,
        bool FollowMotion,
        IReadOnlyList<PenPointSnapshot> Points);

    /// <summary>
    /// The coordinates are fractions of the preview frame, so (0.5, 0.5) is its centre at any
    /// preview size.
    /// </summary>
    public sealed record PenPointSnapshot(double X, double Y);
}
