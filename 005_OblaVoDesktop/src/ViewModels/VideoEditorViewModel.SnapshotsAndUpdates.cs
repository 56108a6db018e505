/*
 * Defines nested types used by the video editor view model: records that capture text, watermark
 * and annotation items, small objects that carry computed timeline frames or waveform data and
 * hand them over when Apply is called, and enums naming clipboard kinds and tool dock positions.
 * The update objects hold their inputs in public fields, so every field must be set before Apply
 * runs.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using OblaVo.Core.Models;
using OblaVo.Desktop.Models;
using OblaVo.Desktop.Services;
using OpenCvSharp;
using Path = System.IO.Path;
using WpfColor = System.Windows.Media.Color;

namespace OblaVo.Desktop.ViewModels;

public sealed partial class VideoEditorViewModel : PageViewModel
{
    public sealed partial record TextSnapshot
    {
        /// <summary>
        /// Lets a TextSnapshot be unpacked positionally into fourteen values, from Name through
        /// BoxPadding. Callers must list their variables in this same order.
        /// </summary>
        public void Deconstruct(out string Name, out string Text, out double StartSeconds, out double DurationSeconds, out int TrackIndex, out int X, out int Y, out int FontSize, out string FontColor, out bool BoxEnabled, out double Scale, out double RotationDegrees, out string BoxColor, out double BoxPadding)
        {
            Name = this.Name;
            Text = this.Text;
            StartSeconds = this.StartSeconds;
            DurationSeconds = this.DurationSeconds;
            TrackIndex = this.TrackIndex;
            X = this.X;
            Y = this.Y;
            FontSize = this.FontSize;
            FontColor = this.FontColor;
            BoxEnabled = this.BoxEnabled;
            Scale = this.Scale;
            RotationDegrees = this.RotationDegrees;
            BoxColor = this.BoxColor;
            BoxPadding = this.BoxPadding;
        }
    }
    public sealed record WatermarkSnapshot(string SourcePath, string Name, double StartSeconds, double DurationSeconds, int TrackIndex, int X, int Y, int Width, int Height, double Opacity, double RotationDegrees, bool MultiplyBlend);
    public sealed record AnnotationSnapshot(string Name, string Text, string Prefix, double StartSeconds, double DurationSeconds, int TrackIndex, int X, int Y, int FontSize, string FontColor, bool BoxEnabled, double Scale, double RotationDegrees);

    private sealed class ClipTimelineFramesUpdate
    {
        public VideoEditorViewModel owner;
        public OblaVo.Desktop.Models.VideoEditorClipUiModel clip;
        public System.Collections.Generic.List<OblaVo.Desktop.Models.VideoEditorTimelineFrameUiModel> prontos;
        public string status;
        public ClipTimelineFramesUpdate() { }
        internal void Apply()
        {
            // The frames and status are applied only while the clip is still in owner.VideoClips.
            // A clip removed after its frames were computed is left untouched.
            if (owner.VideoClips.Contains(clip)) { clip.ApplyTimelineFrames(prontos, status); }
        }
    }
    private sealed class WaveformUpdate
    {
        public System.Action<float[], double> aplicar;
        public OblaVo.Desktop.Services.VideoEditorWaveform onda;
        public WaveformUpdate() { }
        /// <summary>
        /// Passes the waveform's Peaks and DurationSeconds to the stored callback, so both aplicar
        /// and onda must be set first.
        /// </summary>
        internal void Apply() { aplicar.Invoke(onda.Peaks, onda.DurationSeconds); }
    }

    private enum TimelineClipboardKind
    {
        Video,
        Audio,
        Reaction,
        Text,
        Watermark,
        Annotation
    }

    private enum VideoEditorFocusedToolDock
    {
        None,
        Left,
        Top,
        Right
    }
}
