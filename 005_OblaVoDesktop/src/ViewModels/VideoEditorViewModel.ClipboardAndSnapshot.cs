/*
 * Declares the nested state and record types the video editor view model uses for copying and
 * restoring its timeline. A clipboard item holds one copied element, tagged by kind. The public
 * snapshot holds every element list, the selected index in each list, the playhead, playback and
 * zoom values, the output path, the active panel and the frame aspect.
 */
using System.Collections.Generic;
using OblaVo.Desktop.Services;
using OblaVo.Desktop.Models;
using Wpf = System.Windows;
using Media = System.Windows.Media;
using Point = System.Windows.Point;

namespace OblaVo.Desktop.ViewModels;

public sealed partial class VideoEditorViewModel : PageViewModel
{
    private sealed partial record ReactionPreviewAnalysis;

    private sealed class WaveformState
    {
        /// <summary>
        /// Starts as an empty string, never null.
        /// </summary>
        public string Signature { get; set; } = string.Empty;
    }

    private sealed class TimelineFramesState
    {
        /// <summary>
        /// Null until a token source is assigned.
        /// </summary>
        public System.Threading.CancellationTokenSource? Cancellation { get; set; }

        public string Signature { get; set; } = string.Empty;
    }

    /// <summary>
    /// Each snapshot slot defaults to null, so an item built with only a Kind carries no element
    /// data.
    /// </summary>
    private sealed record VideoEditorClipboardItem(
        TimelineClipboardKind Kind,
        ClipSnapshot? Clip = null,
        AudioSnapshot? Audio = null,
        TextSnapshot? Text = null,
        AnnotationSnapshot? Annotation = null,
        ReactionSnapshot? Reaction = null,
        WatermarkSnapshot? Watermark = null);

    public sealed partial record VideoEditorSnapshot(
        IReadOnlyList<ClipSnapshot> Clips,
        IReadOnlyList<ReactionSnapshot> Reactions,
        IReadOnlyList<AudioSnapshot> AudioClips,
        IReadOnlyList<TextSnapshot> Texts,
        IReadOnlyList<WatermarkSnapshot> Watermarks,
        IReadOnlyList<AnnotationSnapshot> Annotations,
        IReadOnlyList<PenStrokeSnapshot> PenStrokes,
        int? SelectedClipIndex,
        int? SelectedReactionIndex,
        int? SelectedAudioIndex,
        int? SelectedTextIndex,
        int? SelectedWatermarkIndex,
        int? SelectedAnnotationIndex,
        double TimelinePlayheadSeconds,
        double PlaybackPositionSeconds,
        double TimelineZoomPercent,
        string OutputPath,
        string ActiveEditorPanel,
        VideoEditorFrameAspect FrameAspect);
}
