/*
 * Holds the bindable models behind a video editor's timeline: track header rows, thumbnail frames
 * and clip items. The clip model stores trim, transition, placement, framing and original-audio
 * settings, and it normalizes each incoming value in its setter. Whenever a stored value changes,
 * it raises notifications for the computed properties that depend on it, so bound views refresh.
 * Changes to trim, source duration or pixels-per-second all run through one helper, which also
 * rebuilds the waveform outline at the new width. Thumbnails, frames and waveform peaks are pushed
 * in from outside through Apply methods, and ToClip snapshots the current state into a
 * VideoEditorMediaClip.
 */
using System.Collections.ObjectModel;
using System.IO;
using OblaVo.Desktop.Infrastructure;
using OblaVo.Desktop.Views;

namespace OblaVo.Desktop.Models;

/// <summary>Resultado do cadastro/enfileiramento de um vídeo exportado no estúdio.</summary>
public sealed record EditedVideoRegistrationResult(long MediaRecordId, bool EnqueuedForCloud);

public sealed record VideoEditorTimelineTick(double Left, string Label, bool IsMajor);
/// <summary>
/// Row model for one timeline track, keyed by Kind; its icon, colours and visibility glyph are all
/// derived from Kind, and IsLocked is the only value that can change after construction.
/// </summary>
public sealed class VideoEditorTimelineTrackUiModel : ObservableObject
{
    private bool _isLocked;

    public VideoEditorTimelineTrackUiModel(VideoEditorTimelineTrackKind kind, int index, string name, double top, double height)
    {
        Kind = kind;
        Index = index;
        Name = name;
        Top = top;
        Height = height;
    }

    public VideoEditorTimelineTrackKind Kind { get; }
    public int Index { get; }
    public string Name { get; }
    public double Top { get; }
    public double Height { get; }
    /// <summary>
    /// Vertical midpoint of the row shifted up by 10; for example, Top 40 and Height 34 give 40 +
    /// 17 - 10 = 47.
    /// </summary>
    public double CenterTop => Top + (Height / 2d) - 10d;

    public string LockToolTip => IsLocked ? "Trilha bloqueada" : "Trilha liberada";

    /// <summary>
    /// Both audio kinds share one glyph, and every other kind, including unlisted ones, gets the
    /// other glyph.
    /// </summary>
    public string VisibilityGlyph => Kind is VideoEditorTimelineTrackKind.OriginalAudio or VideoEditorTimelineTrackKind.Audio
        ? "\uE767"
        : "\uE890";

    /// <summary>
    /// Kinds not listed here fall through to the default glyph, and the two colour switches below
    /// behave the same way.
    /// </summary>
    public string IconGlyph => Kind switch
    {
        VideoEditorTimelineTrackKind.Video => "\uE714",
        VideoEditorTimelineTrackKind.Reaction => "\uE722",
        VideoEditorTimelineTrackKind.OriginalAudio => "\uE720",
        VideoEditorTimelineTrackKind.Audio => "\uEC4F",
        VideoEditorTimelineTrackKind.Text => "T",
        VideoEditorTimelineTrackKind.Watermark => "\uEB9F",
        VideoEditorTimelineTrackKind.Element => "\uE8E4",
        VideoEditorTimelineTrackKind.Transition => "\uE7C3",
        _ => "\uE10F"
    };

    public string AccentBrush => Kind switch
    {
        VideoEditorTimelineTrackKind.Video => "#60A5FA",
        VideoEditorTimelineTrackKind.Reaction => "#FB923C",
        VideoEditorTimelineTrackKind.OriginalAudio => "#34D399",
        VideoEditorTimelineTrackKind.Audio => "#2DD4BF",
        VideoEditorTimelineTrackKind.Text => "#A78BFA",
        VideoEditorTimelineTrackKind.Watermark => "#FBBF24",
        VideoEditorTimelineTrackKind.Element => "#F472B6",
        VideoEditorTimelineTrackKind.Transition => "#93C5FD",
        _ => "#CBD5DB"
    };

    public string LaneBackground => Kind switch
    {
        VideoEditorTimelineTrackKind.Video => "#111E2B",
        VideoEditorTimelineTrackKind.Reaction => "#1F1A16",
        VideoEditorTimelineTrackKind.OriginalAudio => "#10231D",
        VideoEditorTimelineTrackKind.Audio => "#0E2524",
        VideoEditorTimelineTrackKind.Text => "#171829",
        VideoEditorTimelineTrackKind.Watermark => "#211D11",
        VideoEditorTimelineTrackKind.Element => "#211522",
        VideoEditorTimelineTrackKind.Transition => "#121C2A",
        _ => "#121A20"
    };

    public bool IsLocked
    {
        get => _isLocked;
        set
        {
            // LockToolTip is computed from IsLocked, so its change is raised only when the lock
            // state actually flips.
            if (SetProperty(ref _isLocked, value))
            {
                OnPropertyChanged(nameof(LockToolTip));
            }
        }
    }
}

/// <summary>Frame real miniaturizado exibido dentro do bloco de vídeo.</summary>
public sealed class VideoEditorTimelineFrameUiModel
{
    /// <summary>
    /// Immutable pair of a decoded frame image and the position in seconds it was taken at.
    /// </summary>
    public VideoEditorTimelineFrameUiModel(System.Windows.Media.Imaging.BitmapSource image, double positionSeconds)
    {
        Image = image;
        PositionSeconds = positionSeconds;
    }

    public System.Windows.Media.Imaging.BitmapSource Image { get; }
    public double PositionSeconds { get; }
}

/// <summary>
/// Clip item on the timeline; every setter clamps or replaces invalid input before storing it, so
/// bindings never see NaN, infinity or out-of-range values.
/// </summary>
public sealed class VideoEditorClipUiModel : ObservableObject
{
    private const int MinimumVideoTrackIndex = 1;
    private const double TimelineVideoTrackHeight = 34d;
    private const double TimelineClipTopMargin = 3d;
    /// <summary>
    /// Volumes at or below this value count as muted for HasAudibleOriginalAudio.
    /// </summary>
    private const double MutedVolumeThreshold = 0.0005d;

    private string _name;
    private double _trimStartSeconds;
    private double? _trimDurationSeconds;
    private VideoEditorTransitionOption _transitionAfter;
    private bool _temClipeSeguinteNaTrilha;
    private double _transitionDurationSeconds = 1d;
    private double _timelineLeft;
    private double _timelineStartSeconds;
    private int _videoTrackIndex = MinimumVideoTrackIndex;
    private double _timelineTrackTop = TimelineClipTopMargin;
    /// <summary>
    /// Default audio lane top is the clip margin plus one video track height: 3 + 34 = 37.
    /// </summary>
    private double _timelineAudioTrackTop = TimelineClipTopMargin + TimelineVideoTrackHeight;
    /// <summary>
    /// Default transition lane top sits three video track heights below the margin: 3 + 102 = 105.
    /// </summary>
    private double _timelineTransitionTrackTop = TimelineClipTopMargin + (TimelineVideoTrackHeight * 3d);
    private double? _sourceDurationSeconds;
    /// <summary>
    /// 18 pixels per second is both the starting zoom and the fallback used when an invalid zoom is
    /// assigned.
    /// </summary>
    private double _timelinePixelsPerSecond = 18d;
    private double _frameScale = 1d;
    private int _frameX;
    private int _frameY;
    private bool _includeOriginalAudio = true;
    private double _originalAudioVolume = 1d;
    private System.Windows.Media.Imaging.BitmapSource? _thumbnail;
    private string _thumbnailStatus = "Miniatura ainda não carregada";
    private float[]? _waveformPeaks;
    private double _waveformSourceSeconds;
    private System.Windows.Media.Geometry? _waveformGeometry;
    /// <summary>
    /// Filled in place by ApplyTimelineFrames, so views bound to this collection keep the same
    /// instance.
    /// </summary>
    public ObservableCollection<VideoEditorTimelineFrameUiModel> TimelineFrames { get; } = new();
    /// <summary>
    /// Has no change notification in its setter; ApplyTimelineFrames raises it by hand after
    /// assigning.
    /// </summary>
    public string TimelineFramesStatus { get; private set; } = "Frames da trilha ainda não carregados";

    public VideoEditorClipUiModel(int number, string sourcePath, DateTimeOffset? createdAt, VideoEditorTransitionOption transitionAfter)
    {
        Number = number;
        SourcePath = sourcePath;
        CreatedAt = createdAt;
        _name = $"Vídeo {number}";
        _transitionAfter = transitionAfter;
        // The file size is read only once, here, so later changes to the file on disk are not
        // reflected.
        SourceFileSizeBytes = ReadSourceFileSize(sourcePath);
    }

    public int Number { get; }
    public string SourcePath { get; }
    public DateTimeOffset? CreatedAt { get; }

    public string FileName => Path.GetFileName(SourcePath);
    public long? SourceFileSizeBytes { get; }
    public string SourceFileSizeText => FileSizeText.Format(SourceFileSizeBytes, "Tamanho não confirmado");
    public string DateText => CreatedAt?.LocalDateTime.ToString("dd/MM/yyyy HH:mm:ss") ?? "Data não informada";
    public string TimelineTitle => string.IsNullOrWhiteSpace(Name) ? FileName : Name;

    public string Name
    {
        get => _name;
        set
        {
            // A blank name falls back to "Vídeo N", and other names are trimmed before comparing,
            // so assigning "  A " over "A" raises nothing.
            if (SetProperty(ref _name, string.IsNullOrWhiteSpace(value) ? $"Vídeo {Number}" : value.Trim()))
            {
                OnPropertyChanged(nameof(TimelineTitle));
            }
        }
    }

    public double TrimStartSeconds
    {
        get => _trimStartSeconds;
        set
        {
            // Limited to 0 through 86400 seconds (one day); NaN or infinity becomes 0 through
            // ClampSeconds.
            if (SetProperty(ref _trimStartSeconds, ClampSeconds(value, 0d, 86400d)))
            {
                NotifyTimelineProperties();
            }
        }
    }

    public double? TrimDurationSeconds
    {
        get => _trimDurationSeconds;
        set
        {
            // Null means the clip plays to the end of the source; any other value is kept between
            // 0.1 and 86400 seconds.
            double? normalizado = value is null ? null : ClampSeconds(value.Value, 0.1d, 86400d);
            if (SetProperty(ref _trimDurationSeconds, normalizado))
            {
                NotifyTimelineProperties();
            }
        }
    }

    public VideoEditorTransitionOption TransitionAfter
    {
        get => _transitionAfter;
        set
        {
            if (SetProperty(ref _transitionAfter, value))
            {
                OnPropertyChanged(nameof(TransitionSummary));
                OnPropertyChanged(nameof(HasTransition));
                OnPropertyChanged(nameof(TransitionTimelineWidth));
            }
        }
    }

    public bool TemClipeSeguinteNaTrilha
    {
        get => _temClipeSeguinteNaTrilha;
        set
        {
            if (SetProperty(ref _temClipeSeguinteNaTrilha, value))
            {
                OnPropertyChanged(nameof(HasTransition));
                OnPropertyChanged(nameof(TransitionTimelineWidth));
                OnPropertyChanged(nameof(TransitionSummary));
            }
        }
    }

    /// <summary>
    /// A transition exists only when a following clip is flagged and a non-None kind is chosen.
    /// </summary>
    public bool HasTransition => TemClipeSeguinteNaTrilha && TransitionAfter.Kind != VideoEditorTransitionKind.None;
    public double TransitionDurationSeconds
    {
        get => _transitionDurationSeconds;
        set
        {
            // Non-finite input resets to 1 second, while finite input is held between 0.1 and 30
            // seconds.
            double normalizado = double.IsFinite(value) ? Math.Clamp(value, 0.1d, 30d) : 1d;
            if (SetProperty(ref _transitionDurationSeconds, normalizado))
            {
                OnPropertyChanged(nameof(TransitionTimelineWidth));
                OnPropertyChanged(nameof(TransitionSummary));
            }
        }
    }

    public double? SourceDurationSeconds
    {
        get => _sourceDurationSeconds;
        set
        {
            // Null, zero, negative or NaN durations are stored as null (unknown), and positive
            // infinity is stored as 0.1 by ClampSeconds.
            double? normalizado = value is > 0 ? ClampSeconds(value.Value, 0.1d, 86400d) : null;
            if (SetProperty(ref _sourceDurationSeconds, normalizado))
            {
                NotifyTimelineProperties();
            }
        }
    }

    public double TimelinePixelsPerSecond
    {
        get => _timelinePixelsPerSecond;
        set
        {
            double normalizado = double.IsFinite(value) && value > 0d ? value : 18d;
            if (SetProperty(ref _timelinePixelsPerSecond, normalizado))
            {
                NotifyTimelineProperties();
            }
        }
    }

    /// <summary>
    /// Uses the trim length when one is set, otherwise source length minus trim start, otherwise 10
    /// seconds; for example, source 30 and trim start 5 give 25 s, which is 450 px wide at 18 px/s.
    /// </summary>
    public double VisualDurationSeconds =>
        TrimDurationSeconds is > 0d ? TrimDurationSeconds.Value : SourceDurationSeconds is > 0d ? Math.Max(0.1d, SourceDurationSeconds.Value - TrimStartSeconds) : 10d;
    public double TimelineWidth => Math.Max(1d, VisualDurationSeconds * TimelinePixelsPerSecond);
    /// <summary>
    /// Never narrower than 12 px while a transition exists; a 0.5 s transition at 18 px/s would be
    /// 9 px, so it is drawn at 12.
    /// </summary>
    public double TransitionTimelineWidth => HasTransition ? Math.Max(12d, TransitionDurationSeconds * TimelinePixelsPerSecond) : 0d;
    public string TrimSummary => TrimDurationSeconds is null
        ? $"Início {FormatSeconds(TrimStartSeconds)} · até o fim"
        : $"Início {FormatSeconds(TrimStartSeconds)} · duração {FormatSeconds(TrimDurationSeconds.Value)}";

    /// <summary>
    /// Looks only at Kind, not HasTransition, so a chosen transition is still named here even when
    /// no clip follows.
    /// </summary>
    public string TransitionSummary => TransitionAfter.Kind == VideoEditorTransitionKind.None
        ? "Corte seco"
        : $"{TransitionAfter.Name} · {FormatSeconds(TransitionDurationSeconds)}";

    public double TimelineLeft
    {
        get => _timelineLeft;
        set
        {
            // Negative positions are stored as 0, and the transition block, which starts right
            // after the clip, moves with it.
            if (SetProperty(ref _timelineLeft, Math.Max(0d, value)))
            {
                OnPropertyChanged(nameof(TransitionLeft));
            }
        }
    }

    public double TimelineStartSeconds
    {
        get => _timelineStartSeconds;
        set
        {
            double normalizado = ClampSeconds(value, 0d, 86400d);
            if (SetProperty(ref _timelineStartSeconds, normalizado))
            {
                // Notifies TimelineLeft without assigning it, so the pixel position must be set
                // separately when the start time changes.
                OnPropertyChanged(nameof(TimelineLeft));
                OnPropertyChanged(nameof(TransitionLeft));
            }
        }
    }

    /// <summary>
    /// Plain auto-property that raises no change notification.
    /// </summary>
    public bool IsTimelinePositionPinned { get; set; }

    public int VideoTrackIndex
    {
        get => _videoTrackIndex;
        set
        {
            // Track indexes below 1 are raised to 1; TimelineTrackTop is only re-notified here,
            // and its stored value is set separately.
            int normalizado = Math.Max(MinimumVideoTrackIndex, value);
            if (SetProperty(ref _videoTrackIndex, normalizado))
            {
                OnPropertyChanged(nameof(TimelineTrackTop));
            }
        }
    }

    public double TimelineTrackTop
    {
        get => _timelineTrackTop;
        set => SetProperty(ref _timelineTrackTop, Math.Max(0d, value));
    }

    public double TimelineAudioTrackTop
    {
        get => _timelineAudioTrackTop;
        set => SetProperty(ref _timelineAudioTrackTop, Math.Max(0d, value));
    }

    public double TimelineTransitionTrackTop
    {
        get => _timelineTransitionTrackTop;
        set => SetProperty(ref _timelineTransitionTrackTop, Math.Max(0d, value));
    }

    /// <summary>
    /// Places the transition block 2 px after the clip's right edge.
    /// </summary>
    public double TransitionLeft => TimelineLeft + TimelineWidth + 2d;

    public double FrameScale
    {
        get => _frameScale;
        // Scale is held between 0.05 and 20, and non-finite input resets it to 1.
        set => SetProperty(ref _frameScale, double.IsFinite(value) ? Math.Clamp(value, 0.05, 20d) : 1d);
    }

    public int FrameX
    {
        get => _frameX;
        // Horizontal offset limited to ±7680, and FrameY below to ±4320.
        set => SetProperty(ref _frameX, Math.Clamp(value, -7680, 7680));
    }

    public int FrameY
    {
        get => _frameY;
        set => SetProperty(ref _frameY, Math.Clamp(value, -4320, 4320));
    }

    public bool IncludeOriginalAudio
    {
        get => _includeOriginalAudio;
        set
        {
            if (SetProperty(ref _includeOriginalAudio, value))
            {
                OnPropertyChanged(nameof(HasAudibleOriginalAudio));
                OnPropertyChanged(nameof(IsOriginalAudioTimelineVisible));
                OnPropertyChanged(nameof(OriginalAudioStateText));
            }
        }
    }

    public double OriginalAudioVolume
    {
        get => _originalAudioVolume;
        set
        {
            // Volume is held between 0 and 4, and non-finite input resets it to 1; the three
            // audio-state properties below depend on both this and IncludeOriginalAudio.
            double normalizado = double.IsFinite(value) ? Math.Clamp(value, 0d, 4d) : 1d;
            if (SetProperty(ref _originalAudioVolume, normalizado))
            {
                OnPropertyChanged(nameof(HasAudibleOriginalAudio));
                OnPropertyChanged(nameof(IsOriginalAudioTimelineVisible));
                OnPropertyChanged(nameof(OriginalAudioStateText));
            }
        }
    }

    /// <summary>
    /// Audible only when included and the volume is above 0.0005, so a volume of 0 counts as muted
    /// even while included.
    /// </summary>
    public bool HasAudibleOriginalAudio => IncludeOriginalAudio && OriginalAudioVolume > MutedVolumeThreshold;
    public bool IsOriginalAudioTimelineVisible => HasAudibleOriginalAudio;
    public string OriginalAudioStateText => HasAudibleOriginalAudio ? "Som original ativo" : "Som original mudo";

    public System.Windows.Media.Imaging.BitmapSource? Thumbnail
    {
        get => _thumbnail;
        private set
        {
            if (SetProperty(ref _thumbnail, value))
            {
                OnPropertyChanged(nameof(HasThumbnail));
            }
        }
    }

    public bool HasThumbnail => Thumbnail is not null;

    public string ThumbnailStatus
    {
        get => _thumbnailStatus;
        private set => SetProperty(ref _thumbnailStatus, string.IsNullOrWhiteSpace(value) ? "Miniatura indisponível" : value);
    }

    /// <summary>
    /// A blank status is stored as "Miniatura indisponível" by the ThumbnailStatus setter.
    /// </summary>
    public void ApplyThumbnail(System.Windows.Media.Imaging.BitmapSource thumbnail, string status)
    {
        Thumbnail = thumbnail;
        ThumbnailStatus = status;
    }

    public bool HasTimelineFrames => TimelineFrames.Count > 0;

    public void ApplyTimelineFrames(
        IReadOnlyList<VideoEditorTimelineFrameUiModel> frames,
        string status)
    {
        ArgumentNullException.ThrowIfNull(frames);
        // Clears and refills the existing collection instead of replacing it, which raises one
        // change per item.
        TimelineFrames.Clear();
        foreach (VideoEditorTimelineFrameUiModel frame in frames)
        {
            TimelineFrames.Add(frame);
        }
        // A blank status defaults to the loaded message, and both dependent properties are raised
        // after the collection is refilled.
        TimelineFramesStatus = string.IsNullOrWhiteSpace(status) ? "Frames da trilha carregados" : status;
        OnPropertyChanged(nameof(HasTimelineFrames));
        OnPropertyChanged(nameof(TimelineFramesStatus));
    }

    /// <summary>
    /// The transition kind is written as None unless HasTransition is true, so a clip with no
    /// follower never exports a transition.
    /// </summary>
    public VideoEditorMediaClip ToClip() => new(
        SourcePath,
        Name,
        TrimStartSeconds,
        TrimDurationSeconds,
        HasTransition ? TransitionAfter.Kind : VideoEditorTransitionKind.None,
        TimelineStartSeconds,
        VideoTrackIndex,
        TransitionDurationSeconds,
        FrameScale,
        FrameX,
        FrameY,
        IncludeOriginalAudio,
        OriginalAudioVolume);

    /// <summary>Geometria da silhueta do áudio pré-rasterizada da trilha (null até a silhueta ser gerada).</summary>
    public System.Windows.Media.Geometry? WaveformGeometry
    {
        get => _waveformGeometry;
        private set
        {
            if (SetProperty(ref _waveformGeometry, value))
            {
                OnPropertyChanged(nameof(HasWaveform));
            }
        }
    }

    /// <summary>
    /// Reads the backing field directly; it is true once RebuildWaveform has produced a non-null
    /// geometry.
    /// </summary>
    public bool HasWaveform => _waveformGeometry is not null;

    /// <summary>Aplica os picos analisados do áudio na mídia e (re)constrói a silhueta no enquadramento atual.</summary>
    public void ApplyWaveform(float[]? peaks, double sourceDurationSeconds)
    {
        // Empty peak arrays are stored as null, and non-positive durations as 0, before the
        // outline is rebuilt.
        _waveformPeaks = peaks is { Length: > 0 } ? peaks : null;
        _waveformSourceSeconds = sourceDurationSeconds > 0d ? sourceDurationSeconds : 0d;
        RebuildWaveform();
    }

    private void RebuildWaveform()
    {
        // Rebuilt from the stored peaks with the current trim and TimelineWidth, so the outline
        // follows every trim and zoom change.
        WaveformGeometry = VideoEditorWaveformGeometry.Build(
            _waveformPeaks,
            _waveformSourceSeconds,
            TrimStartSeconds,
            TrimDurationSeconds,
            TimelineWidth);
    }

    /// <summary>
    /// Called from the trim start, trim duration, source duration and zoom setters, which all
    /// change width-dependent values.
    /// </summary>
    private void NotifyTimelineProperties()
    {
        OnPropertyChanged(nameof(VisualDurationSeconds));
        OnPropertyChanged(nameof(TimelineWidth));
        OnPropertyChanged(nameof(TransitionTimelineWidth));
        OnPropertyChanged(nameof(TransitionLeft));
        OnPropertyChanged(nameof(TrimSummary));
        OnPropertyChanged(nameof(TransitionSummary));
        // A largura muda quando o trim ou a duração de origem são corrigidos/ajustados novamente.
        RebuildWaveform();
    }

    /// <summary>
    /// Non-finite input returns the minimum instead of throwing from Math.Clamp.
    /// </summary>
    private static double ClampSeconds(double value, double minimum, double maximum)
    {
        if (!double.IsFinite(value))
        {
            return minimum;
        }

        return Math.Clamp(value, minimum, maximum);
    }

    private static string FormatSeconds(double seconds)
    {
        TimeSpan tempo = TimeSpan.FromSeconds(Math.Max(0d, seconds));
        // Minutes and seconds below one hour, otherwise hours as well; for example, 75 s gives
        // "01:15" and 3700 s gives "01:01:40".
        return tempo.TotalHours >= 1d ? tempo.ToString(@"hh\:mm\:ss") : tempo.ToString(@"mm\:ss");
    }

    /// <summary>
    /// Returns null for a blank path, a missing file, or any listed path or access exception, so
    /// construction does not throw on a bad path.
    /// </summary>
    private static long? ReadSourceFileSize(string? path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            var info = new FileInfo(path);
            return info.Exists ? info.Length : null;
        }
        catch (Exception exception) when (
            exception is ArgumentException or IOException or NotSupportedException or
            UnauthorizedAccessException or System.Security.SecurityException)
        {
            return null;
        }
    }
}
