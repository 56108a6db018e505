/*
 * Holds the bindable state for the items on a video editor timeline: audio clips, text layers,
 * annotations and a live reaction camera preview. Each setter normalizes its input by clamping
 * seconds, pixels, sizes and angles. When SetProperty returns true, the setter also raises change
 * notifications for the derived properties that read the new value. Timeline geometry is always
 * seconds multiplied by TimelinePixelsPerSecond. ToClip and ToOverlay copy the normalized values
 * into VideoEditorAudioClip, VideoTextOverlay and VideoAnnotationOverlay, and CopyTo pushes the
 * preview's placement onto a reaction clip. Audio clips also keep their last waveform peaks and
 * rebuild the waveform geometry whenever trim, duration or zoom change.
 */
using System.IO;
using System.Windows.Media;
using OblaVo.Desktop.Infrastructure;

namespace OblaVo.Desktop.Models;


/// <summary>
/// Bindable audio clip placed on an audio track, with a trim window into its source file, a start
/// time on the timeline, a volume and an optional waveform drawing sized to the clip's pixel width.
/// </summary>
public sealed class VideoEditorAudioClipUiModel : ObservableObject
{
    /// <summary>
    /// AudioTrackIndex never goes below this value, because its setter raises anything smaller up
    /// to it.
    /// </summary>
    private const int MinimumAudioTrackIndex = 1;
    private const double TimelineClipTopMargin = 3d;
    /// <summary>
    /// A volume at or below this value counts as muted, and a muted clip also reports
    /// IsTimelineVisible as false.
    /// </summary>
    private const double MutedVolumeThreshold = 0.0005d;
    /// <summary>
    /// The last peaks are kept so RebuildWaveform can redraw when trim or zoom change without new
    /// data. The field is null when no peaks were given or the array was empty.
    /// </summary>
    private float[]? _waveformPeaks;
    /// <summary>
    /// Source length that matches _waveformPeaks. Any non-positive value passed to ApplyWaveform is
    /// stored as 0.
    /// </summary>
    private double _waveformSourceSeconds;
    private Geometry? _waveformGeometry;

    public VideoEditorAudioClipUiModel(
        int number,
        string sourcePath,
        VideoEditorAudioKind kind,
        DateTimeOffset? createdAt)
    {
        Number = number;
        SourcePath = sourcePath;
        Kind = kind;
        CreatedAt = createdAt;
        // The default name depends on the kind, but the Name setter falls back to the generic
        // "Áudio {n}" for every kind.
        _name = kind switch
        {
            VideoEditorAudioKind.Narration => $"Narração {number}",
            VideoEditorAudioKind.Music => $"Música {number}",
            _ => $"Áudio {number}"
        };
    }

    public int Number { get; }

    public string SourcePath { get; }

    public VideoEditorAudioKind Kind { get; }

    public DateTimeOffset? CreatedAt { get; }

    public string FileName => Path.GetFileName(SourcePath);

    public string TimelineTitle => !string.IsNullOrWhiteSpace(Name) ? Name : FileName;

    /// <summary>
    /// Shows the creation time in local time as day/month/year. A null CreatedAt gives placeholder
    /// text instead.
    /// </summary>
    public string DateText => CreatedAt?.LocalDateTime.ToString("dd/MM/yyyy HH:mm:ss") ?? "Data não informada";

    private string _name;
    public string Name
    {
        get => _name;
        set
        {
            // A blank value resets the name to the generic label, and any other value is trimmed.
            // TimelineTitle reads Name, so it is notified as well.
            if (SetProperty(ref _name, string.IsNullOrWhiteSpace(value) ? $"Áudio {Number}" : value.Trim()))
            {
                OnPropertyChanged(nameof(TimelineTitle));
            }
        }
    }

    private double _trimStartSeconds;
    public double TrimStartSeconds
    {
        get => _trimStartSeconds;
        set
        {
            // Clamped to 0..86400 seconds, and NaN or infinity become 0. The trim start changes
            // VisualDurationSeconds when only the source length is known, so every timeline value
            // is refreshed and the waveform is rebuilt.
            if (SetProperty(ref _trimStartSeconds, ClampSeconds(value, 0d, 86400d)))
            {
                NotifyTimelineProperties();
            }
        }
    }

    private double? _trimDurationSeconds;
    public double? TrimDurationSeconds
    {
        get => _trimDurationSeconds;
        set
        {
            // Null stays null, and VisualDurationSeconds then falls back to the source length. Any
            // other value is kept within 0.1..86400 seconds, and a non-finite one becomes 0.1.
            double? normalized = value is double duration ? ClampSeconds(duration, 0.1d, 86400d) : null;
            if (SetProperty(ref _trimDurationSeconds, normalized))
            {
                NotifyTimelineProperties();
            }
        }
    }

    private double? _sourceDurationSeconds;
    public double? SourceDurationSeconds
    {
        get => _sourceDurationSeconds;
        set
        {
            // Null, zero, negative and NaN values all become null, since `is > 0d` fails for each
            // of them. Positive values are capped at 86400.
            double? normalized = value is > 0d ? ClampSeconds(value.Value, 0.1d, 86400d) : null;
            if (SetProperty(ref _sourceDurationSeconds, normalized))
            {
                NotifyTimelineProperties();
            }
        }
    }

    private double _timelinePixelsPerSecond = 18d;
    public double TimelinePixelsPerSecond
    {
        get => _timelinePixelsPerSecond;
        set
        {
            // A zoom that is not finite or not positive falls back to the default of 18 pixels per
            // second, which keeps left offsets and widths from being negative or undefined.
            double normalized = double.IsFinite(value) && value > 0d ? value : 18d;
            if (SetProperty(ref _timelinePixelsPerSecond, normalized))
            {
                NotifyTimelineProperties();
            }
        }
    }

    /// <summary>
    /// An explicit trim length wins. Otherwise the rest of the source after the trim start is used,
    /// with at least 0.1 s: a source of 30 s with a trim start of 4 gives 26 s. If neither length
    /// is known, a 10 s placeholder is used.
    /// </summary>
    public double VisualDurationSeconds => (TrimDurationSeconds, SourceDurationSeconds) switch
    {
        ({ } duration, _) when duration > 0d => duration,
        (_, { } sourceDuration) when sourceDuration > 0d => Math.Max(0.1d, sourceDuration - TrimStartSeconds),
        _ => 10d
    };

    private double _timelineStartSeconds;
    public double TimelineStartSeconds
    {
        get => _timelineStartSeconds;
        set
        {
            // A new start only moves the clip and leaves its width as it is, so the waveform is
            // not rebuilt and only the left offset and summary are raised.
            if (SetProperty(ref _timelineStartSeconds, ClampSeconds(value, 0d, 86400d)))
            {
                OnPropertyChanged(nameof(TimelineLeft));
                OnPropertyChanged(nameof(TimelineSummary));
            }
        }
    }

    private int _audioTrackIndex = MinimumAudioTrackIndex;
    public int AudioTrackIndex
    {
        get => _audioTrackIndex;
        set => SetProperty(ref _audioTrackIndex, Math.Max(MinimumAudioTrackIndex, value));
    }

    /// <summary>
    /// New clips start at the top margin of 3 pixels. Negative values are raised to 0.
    /// </summary>
    private double _timelineTrackTop = TimelineClipTopMargin;
    public double TimelineTrackTop
    {
        get => _timelineTrackTop;
        set => SetProperty(ref _timelineTrackTop, Math.Max(0d, value));
    }

    private double _volume = 1d;
    public double Volume
    {
        get => _volume;
        set
        {
            // The volume is clamped to 0..4 (0 % to 400 %), and a non-finite value resets it to 1.
            // The mute flag, the visibility and the state text all derive from it.
            double normalized = double.IsFinite(value) ? Math.Clamp(value, 0d, 4d) : 1d;
            if (SetProperty(ref _volume, normalized))
            {
                OnPropertyChanged(nameof(IsMuted));
                OnPropertyChanged(nameof(IsTimelineVisible));
                OnPropertyChanged(nameof(AudioStateText));
                OnPropertyChanged(nameof(TimelineSummary));
            }
        }
    }

    public bool IsMuted => Volume <= MutedVolumeThreshold;

    public bool IsTimelineVisible => !IsMuted;

    public string AudioStateText => IsMuted ? "Mudo" : "Ativo";

    public double EndSeconds => TimelineStartSeconds + VisualDurationSeconds;

    public double TimelineLeft => TimelineStartSeconds * TimelinePixelsPerSecond;

    /// <summary>
    /// The width is never less than one pixel. For example, 26 s at 18 px/s gives 468 px.
    /// </summary>
    public double TimelineWidth => Math.Max(1d, VisualDurationSeconds * TimelinePixelsPerSecond);

    /// <summary>
    /// A clip that starts at 4 s and lasts 26 s reads "00:04 → 00:30", followed by the volume
    /// formatted as a whole percentage.
    /// </summary>
    public string TimelineSummary => $"{FormatSeconds(TimelineStartSeconds)} → {FormatSeconds(EndSeconds)} · volume {Volume:P0}";

    /// <summary>
    /// Passes the stored trim length, which may be null, and not VisualDurationSeconds, so the 10 s
    /// placeholder never leaves this model.
    /// </summary>
    public VideoEditorAudioClip ToClip()
    {
        return new VideoEditorAudioClip(
            SourcePath,
            Name,
            Kind,
            TrimStartSeconds,
            TrimDurationSeconds,
            TimelineStartSeconds,
            AudioTrackIndex,
            Volume);
    }

    /// <summary>
    /// Only RebuildWaveform assigns this, and it notifies HasWaveform along with it.
    /// </summary>
    public Geometry? WaveformGeometry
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

    public bool HasWaveform => _waveformGeometry is not null;

    /// <summary>
    /// Stores the peaks and the source length, then draws at once with the current trim and width.
    /// Later changes redraw from these stored values.
    /// </summary>
    public void ApplyWaveform(float[]? peaks, double sourceDurationSeconds)
    {
        _waveformPeaks = peaks is { Length: > 0 } ? peaks : null;
        _waveformSourceSeconds = sourceDurationSeconds > 0d ? sourceDurationSeconds : 0d;
        RebuildWaveform();
    }

    /// <summary>
    /// Depends on the trim values and on TimelineWidth, which is why NotifyTimelineProperties calls
    /// it after each of those changes.
    /// </summary>
    private void RebuildWaveform()
    {
        WaveformGeometry = VideoEditorWaveformGeometry.Build(
            _waveformPeaks,
            _waveformSourceSeconds,
            TrimStartSeconds,
            TrimDurationSeconds,
            TimelineWidth);
    }

    /// <summary>
    /// Shared by the trim, source length and zoom setters. Each of them can change both the visual
    /// duration and the pixel width.
    /// </summary>
    private void NotifyTimelineProperties()
    {
        OnPropertyChanged(nameof(VisualDurationSeconds));
        OnPropertyChanged(nameof(EndSeconds));
        OnPropertyChanged(nameof(TimelineLeft));
        OnPropertyChanged(nameof(TimelineWidth));
        OnPropertyChanged(nameof(TimelineSummary));
        RebuildWaveform();
    }

    /// <summary>
    /// NaN and infinity map to the minimum, and finite values are clamped to the range.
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
        TimeSpan time = TimeSpan.FromSeconds(Math.Max(0d, seconds));
        // Hours are shown only from one hour up: 3725 s gives "01:02:05", while 75 s gives
        // "01:15".
        return time.TotalHours >= 1d ? time.ToString(@"hh\:mm\:ss") : time.ToString(@"mm\:ss");
    }
}

/// <summary>
/// Bindable text layer with a timeline window, a position and style within a frame of up to
/// 7680×4320, and a preview background brush.
/// </summary>
public sealed class VideoEditorLayerUiModel : ObservableObject
{
    private const int MinimumTrackIndex = 1;

    public VideoEditorLayerUiModel(int number)
    {
        Number = number;
        // The Name setter uses the same "Texto {n}" fallback for blank values.
        _name = $"Texto {number}";
    }

    public int Number { get; }

    private string _name;
    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, string.IsNullOrWhiteSpace(value) ? $"Texto {Number}" : value.Trim());
    }

    private string _text = "Texto";
    public string Text
    {
        get => _text;
        // Null becomes empty. Unlike Name, this value is neither trimmed nor replaced when it is
        // blank.
        set => SetProperty(ref _text, value ?? string.Empty);
    }

    private double _startSeconds;
    public double StartSeconds
    {
        get => _startSeconds;
        set
        {
            // Clamped to 0..86400 seconds, and a non-finite value becomes 0.
            if (SetProperty(ref _startSeconds, ClampSeconds(value, 0d, 86400d)))
            {
                NotifyTimelineProperties();
            }
        }
    }

    private double _durationSeconds = 5d;
    public double DurationSeconds
    {
        get => _durationSeconds;
        set
        {
            // Durations are at least 0.1 s, so the layer always spans some time, and a non-finite
            // value becomes 0.1.
            if (SetProperty(ref _durationSeconds, ClampSeconds(value, 0.1d, 86400d)))
            {
                NotifyTimelineProperties();
            }
        }
    }

    private int _trackIndex = MinimumTrackIndex;
    public int TrackIndex
    {
        get => _trackIndex;
        set => SetProperty(ref _trackIndex, Math.Max(MinimumTrackIndex, value));
    }

    private double _timelineTrackTop;
    public double TimelineTrackTop
    {
        get => _timelineTrackTop;
        set => SetProperty(ref _timelineTrackTop, Math.Max(0d, value));
    }

    private double _timelinePixelsPerSecond = 18d;
    public double TimelinePixelsPerSecond
    {
        get => _timelinePixelsPerSecond;
        set
        {
            double normalized = double.IsFinite(value) && value > 0d ? value : 18d;
            if (SetProperty(ref _timelinePixelsPerSecond, normalized))
            {
                NotifyTimelineProperties();
            }
        }
    }

    private int _x = 80;
    public int X
    {
        get => _x;
        // X is kept within 0..7680 pixels and Y within 0..4320.
        set => SetProperty(ref _x, Math.Clamp(value, 0, 7680));
    }

    private int _y = 80;
    public int Y
    {
        get => _y;
        set => SetProperty(ref _y, Math.Clamp(value, 0, 4320));
    }

    private int _fontSize = 42;
    public int FontSize
    {
        get => _fontSize;
        // The base font size is clamped to 8..300. Scale is applied on top of it only in
        // ToOverlay.
        set => SetProperty(ref _fontSize, Math.Clamp(value, 8, 300));
    }

    private double _scale = 1d;
    public double Scale
    {
        get => _scale;
        // The scale is limited to 0.2..5, and a non-finite value resets it to 1.
        set => SetProperty(ref _scale, double.IsFinite(value) ? Math.Clamp(value, 0.2d, 5d) : 1d);
    }

    private double _rotationDegrees;
    public double RotationDegrees
    {
        get => _rotationDegrees;
        // The rotation is stored within -180..180 degrees, as NormalizeDegrees shows.
        set => SetProperty(ref _rotationDegrees, NormalizeDegrees(value));
    }

    private string _fontColor = "Branco";
    public string FontColor
    {
        get => _fontColor;
        set
        {
            // A blank color resets to "Branco". The mapped preview color follows every change.
            if (SetProperty(ref _fontColor, string.IsNullOrWhiteSpace(value) ? "Branco" : value.Trim()))
            {
                OnPropertyChanged(nameof(PreviewFontColor));
            }
        }
    }

    private bool _boxEnabled = true;
    public bool BoxEnabled
    {
        get => _boxEnabled;
        set
        {
            if (SetProperty(ref _boxEnabled, value))
            {
                OnPropertyChanged(nameof(PreviewBoxBrush));
            }
        }
    }

    private string _boxColor = "#59000000";
    public string BoxColor
    {
        get => _boxColor;
        set
        {
            // This text is parsed only by PreviewBoxBrush. A blank value resets to the default
            // ARGB hex string.
            if (SetProperty(ref _boxColor, string.IsNullOrWhiteSpace(value) ? "#59000000" : value.Trim()))
            {
                OnPropertyChanged(nameof(PreviewBoxBrush));
            }
        }
    }

    private double _boxPadding = 8d;
    public double BoxPadding
    {
        get => _boxPadding;
        // The padding is limited to 0..60, and a non-finite value resets it to 8. ToOverlay scales
        // it by 1.5.
        set => SetProperty(ref _boxPadding, double.IsFinite(value) ? Math.Clamp(value, 0d, 60d) : 8d);
    }

    /// <summary>
    /// Returns a transparent brush when the box is off. Otherwise it parses BoxColor with the WPF
    /// ColorConverter, and a result that fails to parse or is not a Color falls back to the same
    /// ARGB value as the default string. Each read creates a new brush.
    /// </summary>
    public System.Windows.Media.Brush PreviewBoxBrush
    {
        get
        {
            if (!BoxEnabled)
            {
                return System.Windows.Media.Brushes.Transparent;
            }

            try
            {
                object? converted = System.Windows.Media.ColorConverter.ConvertFromString(BoxColor);
                var color = converted is System.Windows.Media.Color parsed
                    ? parsed
                    : System.Windows.Media.Color.FromArgb(89, 0, 0, 0);
                return new System.Windows.Media.SolidColorBrush(color);
            }
            catch (FormatException)
            {
                return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(89, 0, 0, 0));
            }
        }
    }

    private bool _isPreviewVisible = true;
    public bool IsPreviewVisible
    {
        get => _isPreviewVisible;
        set => SetProperty(ref _isPreviewVisible, value);
    }

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public double EndSeconds => StartSeconds + DurationSeconds;

    public double TimelineLeft => StartSeconds * TimelinePixelsPerSecond;

    public double TimelineWidth => Math.Max(1d, DurationSeconds * TimelinePixelsPerSecond);

    /// <summary>
    /// A start of 65 s with a duration of 2.5 s reads "01:05 → 01:07 (2.5s)". The end is truncated
    /// to whole seconds by the TimeSpan format.
    /// </summary>
    public string TimelineSummary => $"{FormatSeconds(StartSeconds)} → {FormatSeconds(EndSeconds)} ({DurationSeconds:0.###}s)";

    /// <summary>
    /// Maps Portuguese or English color words to WPF color names, ignoring case and surrounding
    /// spaces, so "Verde" gives "Lime". Unknown words give "White".
    /// </summary>
    public string PreviewFontColor => FontColor.Trim().ToLowerInvariant() switch
    {
        "amarelo" or "yellow" => "Yellow",
        "vermelho" or "red" => "Red",
        "verde" or "green" => "Lime",
        "azul" or "blue" => "DeepSkyBlue",
        "ciano" or "cyan" => "Cyan",
        "preto" or "black" => "Black",
        _ => "White"
    };

    /// <summary>
    /// The scale is applied to the font size here: 42 × 1.5 = 63, clamped to 8..300 and rounded.
    /// The padding is multiplied by 1.5 and clamped to 0..90, so 8 gives 12. Both clamps keep the
    /// checked casts within int range.
    /// </summary>
    public VideoTextOverlay ToOverlay()
    {
        return new VideoTextOverlay(
            Text,
            StartSeconds,
            DurationSeconds,
            X,
            Y,
            checked((int)Math.Round(Math.Clamp(FontSize * Scale, 8d, 300d))),
            FontColor,
            BoxEnabled,
            RotationDegrees,
            BoxColor,
            checked((int)Math.Round(Math.Clamp(BoxPadding * 1.5d, 0d, 90d))));
    }

    /// <summary>
    /// Unlike audio clips, text layers have no waveform, so only the derived timeline values are
    /// raised.
    /// </summary>
    private void NotifyTimelineProperties()
    {
        OnPropertyChanged(nameof(EndSeconds));
        OnPropertyChanged(nameof(TimelineLeft));
        OnPropertyChanged(nameof(TimelineWidth));
        OnPropertyChanged(nameof(TimelineSummary));
    }

    private static double ClampSeconds(double value, double minimum, double maximum)
    {
        if (!double.IsFinite(value))
        {
            return minimum;
        }

        return Math.Clamp(value, minimum, maximum);
    }

    /// <summary>
    /// C#'s % keeps the sign of the dividend, so values are first reduced to -360..360 and then
    /// folded into -180..180. For example, 270 gives -90, -270 gives 90 and 540 gives 180. NaN or
    /// infinity gives 0.
    /// </summary>
    private static double NormalizeDegrees(double value)
    {
        if (!double.IsFinite(value))
        {
            return 0d;
        }

        double normalized = value % 360d;
        if (normalized < -180d)
        {
            return normalized + 360d;
        }

        if (normalized > 180d)
        {
            return normalized - 360d;
        }

        return normalized;
    }

    private static string FormatSeconds(double seconds)
    {
        TimeSpan time = TimeSpan.FromSeconds(Math.Max(0d, seconds));
        return time.TotalHours >= 1d ? time.ToString(@"hh\:mm\:ss") : time.ToString(@"mm\:ss");
    }
}

/// <summary>
/// Bindable annotation that works like a text layer, but has a fixed prefix placed before its text
/// and no box color or padding.
/// </summary>
public sealed class VideoEditorAnnotationUiModel : ObservableObject
{
    private const int MinimumTrackIndex = 1;

    public VideoEditorAnnotationUiModel(int number, string prefix, string text)
    {
        Number = number;
        Prefix = prefix;
        _text = text;
        // The initial name depends on whether a prefix exists, while a blank name entered later
        // falls back to a third label, "Sinalização {n}".
        _name = string.IsNullOrWhiteSpace(prefix) ? $"Informação {number}" : $"Seta {number}";
    }

    public int Number { get; }

    public string Prefix { get; }

    private string _name;
    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, string.IsNullOrWhiteSpace(value) ? $"Sinalização {Number}" : value.Trim());
    }

    private string _text;
    public string Text
    {
        get => _text;
        set => SetProperty(ref _text, value ?? string.Empty);
    }

    private double _startSeconds;
    public double StartSeconds
    {
        get => _startSeconds;
        set
        {
            if (SetProperty(ref _startSeconds, ClampSeconds(value, 0d, 86400d)))
            {
                NotifyTimelineProperties();
            }
        }
    }

    private double _durationSeconds = 5d;
    public double DurationSeconds
    {
        get => _durationSeconds;
        set
        {
            if (SetProperty(ref _durationSeconds, ClampSeconds(value, 0.1d, 86400d)))
            {
                NotifyTimelineProperties();
            }
        }
    }

    private int _trackIndex = MinimumTrackIndex;
    public int TrackIndex
    {
        get => _trackIndex;
        set => SetProperty(ref _trackIndex, Math.Max(MinimumTrackIndex, value));
    }

    private double _timelineTrackTop;
    public double TimelineTrackTop
    {
        get => _timelineTrackTop;
        set => SetProperty(ref _timelineTrackTop, Math.Max(0d, value));
    }

    private double _timelinePixelsPerSecond = 18d;
    public double TimelinePixelsPerSecond
    {
        get => _timelinePixelsPerSecond;
        set
        {
            double normalized = double.IsFinite(value) && value > 0d ? value : 18d;
            if (SetProperty(ref _timelinePixelsPerSecond, normalized))
            {
                NotifyTimelineProperties();
            }
        }
    }

    /// <summary>
    /// Annotations start at 160,160, away from the 80,80 default used by text layers.
    /// </summary>
    private int _x = 160;
    public int X
    {
        get => _x;
        set => SetProperty(ref _x, Math.Clamp(value, 0, 7680));
    }

    private int _y = 160;
    public int Y
    {
        get => _y;
        set => SetProperty(ref _y, Math.Clamp(value, 0, 4320));
    }

    private int _fontSize = 42;
    public int FontSize
    {
        get => _fontSize;
        set => SetProperty(ref _fontSize, Math.Clamp(value, 8, 300));
    }

    private double _scale = 1d;
    public double Scale
    {
        get => _scale;
        set => SetProperty(ref _scale, double.IsFinite(value) ? Math.Clamp(value, 0.2d, 5d) : 1d);
    }

    private double _rotationDegrees;
    public double RotationDegrees
    {
        get => _rotationDegrees;
        set => SetProperty(ref _rotationDegrees, NormalizeDegrees(value));
    }

    /// <summary>
    /// Annotations default to yellow text, and a blank value resets to that same default.
    /// </summary>
    private string _fontColor = "Amarelo";
    public string FontColor
    {
        get => _fontColor;
        set
        {
            if (SetProperty(ref _fontColor, string.IsNullOrWhiteSpace(value) ? "Amarelo" : value.Trim()))
            {
                OnPropertyChanged(nameof(PreviewFontColor));
            }
        }
    }

    private bool _boxEnabled = true;
    public bool BoxEnabled
    {
        get => _boxEnabled;
        // This flag is passed to the overlay only. No preview brush is derived from it.
        set => SetProperty(ref _boxEnabled, value);
    }

    private bool _isPreviewVisible = true;
    public bool IsPreviewVisible
    {
        get => _isPreviewVisible;
        set => SetProperty(ref _isPreviewVisible, value);
    }

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
    
    public double EndSeconds => StartSeconds + DurationSeconds;

    public double TimelineLeft => StartSeconds * TimelinePixelsPerSecond;

    public double TimelineWidth => Math.Max(1d, DurationSeconds * TimelinePixelsPerSecond);

    public string TimelineSummary => $"{FormatSeconds(StartSeconds)} → {FormatSeconds(EndSeconds)} ({DurationSeconds:0.###}s)";

    /// <summary>
    /// The prefix and the text are joined by a single space, and a blank prefix leaves the text
    /// alone.
    /// </summary>
    public string PreviewText => string.IsNullOrWhiteSpace(Prefix) ? Text : $"{Prefix} {Text}";

    public string PreviewFontColor => FontColor.Trim().ToLowerInvariant() switch
    {
        "amarelo" or "yellow" => "Yellow",
        "vermelho" or "red" => "Red",
        "verde" or "green" => "Lime",
        "azul" or "blue" => "DeepSkyBlue",
        "ciano" or "cyan" => "Cyan",
        "preto" or "black" => "Black",
        _ => "White"
    };

    /// <summary>
    /// Text and Prefix are passed separately, not as PreviewText. The font size is scaled and
    /// clamped the same way as for text layers.
    /// </summary>
    public VideoAnnotationOverlay ToOverlay()
    {
        return new VideoAnnotationOverlay(
            Text,
            Prefix,
            StartSeconds,
            DurationSeconds,
            X,
            Y,
            checked((int)Math.Round(Math.Clamp(FontSize * Scale, 8d, 300d))),
            FontColor,
            BoxEnabled,
            RotationDegrees);
    }

    private void NotifyTimelineProperties()
    {
        OnPropertyChanged(nameof(EndSeconds));
        OnPropertyChanged(nameof(TimelineLeft));
        OnPropertyChanged(nameof(TimelineWidth));
        OnPropertyChanged(nameof(TimelineSummary));
    }

    private static double ClampSeconds(double value, double minimum, double maximum)
    {
        if (!double.IsFinite(value))
        {
            return minimum;
        }

        return Math.Clamp(value, minimum, maximum);
    }

    /// <summary>
    /// Same folding into -180..180 as the other models: -190 gives 170.
    /// </summary>
    private static double NormalizeDegrees(double value)
    {
        if (!double.IsFinite(value))
        {
            return 0d;
        }

        double normalized = value % 360d;
        if (normalized < -180d)
        {
            return normalized + 360d;
        }

        if (normalized > 180d)
        {
            return normalized - 360d;
        }

        return normalized;
    }
    private static string FormatSeconds(double seconds)
    {
        TimeSpan time = TimeSpan.FromSeconds(Math.Max(0d, seconds));
        return time.TotalHours >= 1d ? time.ToString(@"hh\:mm\:ss") : time.ToString(@"mm\:ss");
    }
}

/// <summary>
/// Placement and look of the live camera reaction overlay in the preview. The backing fields and
/// their defaults are declared below the properties. It starts hidden, because IsVisible defaults
/// to false.
/// </summary>
public sealed class VideoEditorLiveReactionPreviewUiModel : ObservableObject
{
    public string SourceName
    {
        get => _sourceName;
        // A blank name resets to the default camera label, and any other value is trimmed.
        set => SetProperty(ref _sourceName, string.IsNullOrWhiteSpace(value) ? "Câmera do médico" : value.Trim());
    }

    public int X
    {
        get => _x;
        set => SetProperty(ref _x, Math.Clamp(value, 0, 7680));
    }

    public int Y
    {
        get => _y;
        set => SetProperty(ref _y, Math.Clamp(value, 0, 4320));
    }

    public int Width
    {
        get => _width;
        set
        {
            // The width is kept within 48..7680 and the height within 48..4320. The Preview*
            // values mirror them as doubles and are notified on each change.
            int normalized = Math.Clamp(value, 48, 7680);
            if (SetProperty(ref _width, normalized))
            {
                OnPropertyChanged(nameof(PreviewWidth));
            }
        }
    }

    public int Height
    {
        get => _height;
        set
        {
            int normalized = Math.Clamp(value, 48, 4320);
            if (SetProperty(ref _height, normalized))
            {
                OnPropertyChanged(nameof(PreviewHeight));
            }
        }
    }

    public double PreviewWidth => Width;

    public double PreviewHeight => Height;

    private double _opacity = 1d;
    public double Opacity
    {
        get => _opacity;
        // The opacity is at least 0.05, so the overlay never becomes fully transparent. A
        // non-finite value resets it to 1.
        set => SetProperty(ref _opacity, double.IsFinite(value) ? Math.Clamp(value, 0.05d, 1d) : 1d);
    }

    private double _rotationDegrees;
    public double RotationDegrees
    {
        get => _rotationDegrees;
        set => SetProperty(ref _rotationDegrees, NormalizeDegrees(value));
    }

    private bool _isVisible;
    public bool IsVisible
    {
        get => _isVisible;
        set => SetProperty(ref _isVisible, value);
    }

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
    private string _sourceName = "Câmera do médico";
    private int _x = 24;
    private int _y = 24;
    private int _width = 220;
    private int _height = 124;

    /// <summary>
    /// Scales both sides by the same factor through their setters, so each side is rounded and
    /// clamped on its own. For example, 220×124 at 1.25 gives 275×155, and at 0.1 gives 22→48 and
    /// 12→48. A factor that is not finite or not positive is ignored.
    /// </summary>
    public void ResizeBy(double factor)
    {
        if (!double.IsFinite(factor) || factor <= 0d)
        {
            return;
        }

        Width = checked((int)Math.Round(Width * factor));
        Height = checked((int)Math.Round(Height * factor));
    }

    /// <summary>
    /// Copies only the geometry, opacity and rotation. The source name, visibility and selection
    /// stay on this model. A null target throws ArgumentNullException.
    /// </summary>
    public void CopyTo(VideoEditorReactionClipUiModel reaction)
    {
        ArgumentNullException.ThrowIfNull(reaction);

        reaction.X = X;
        reaction.Y = Y;
        reaction.Width = Width;
        reaction.Height = Height;
        reaction.Opacity = Opacity;
        reaction.RotationDegrees = RotationDegrees;
    }

    /// <summary>
    /// Folds angles into -180..180 in the same way as the text and annotation models.
    /// </summary>
    private static double NormalizeDegrees(double value)
    {
        if (!double.IsFinite(value))
        {
            return 0d;
        }

        double normalized = value % 360d;
        if (normalized < -180d)
        {
            return normalized + 360d;
        }

        if (normalized > 180d)
        {
            return normalized - 360d;
        }

        return normalized;
    }
}
