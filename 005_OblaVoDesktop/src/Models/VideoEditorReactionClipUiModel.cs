/*
 * Holds the editable state of one reaction clip: a source video file, a trim window, a place on a
 * timeline track, a box in the preview, and opacity, rotation and audio settings. Each setter
 * normalizes its input by clamping, replacing non-finite values or falling back to a default, then
 * stores it through SetProperty. When a stored value that feeds the timeline changes, the setter
 * also raises change notices for the computed properties that read it, so bound views redraw.
 * Timeline pixels are seconds times TimelinePixelsPerSecond. ToClip copies the settings into a
 * VideoEditorReactionClip.
 */
using System;
using System.IO;
using System.Security;
using OblaVo.Desktop.Infrastructure;

namespace OblaVo.Desktop.Models;

/// <summary>
/// Estado visual editável de um comentário do médico dentro do editor de vídeo.
/// Esta camada guarda a configuração do usuário; a renderização definitiva fica
/// a cargo do serviço nativo de áudio/vídeo.
/// </summary>
public sealed class VideoEditorReactionClipUiModel : ObservableObject
{
    /// <summary>
    /// Lowest accepted track number; the TrackIndex setter raises anything smaller to this value.
    /// </summary>
    private const int MinimumTrackIndex = 1;
    /// <summary>
    /// Default vertical offset of the clip inside its track row, used as the starting
    /// TimelineTrackTop.
    /// </summary>
    private const double TimelineClipTopMargin = 3d;

    private string _name;
    private double _trimStartSeconds;
    private double? _trimDurationSeconds;
    private double _timelineStartSeconds;
    private double? _sourceDurationSeconds;
    private double _timelineTrackTop = TimelineClipTopMargin;
    private double _rotationDegrees;
    private bool _isSelected;
    private int _trackIndex = MinimumTrackIndex;
    /// <summary>
    /// Default timeline scale, also the fallback when an invalid scale is assigned.
    /// </summary>
    private double _timelinePixelsPerSecond = 18d;
    private int _x = 24;
    private int _y = 24;
    private int _width = 220;
    private int _height = 124;
    private double _opacity = 1d;
    private bool _includeAudio = true;
    private double _volume = 1d;
    private bool _isPreviewVisible = true;

    /// <summary>
    /// The path is made absolute before anything else reads it, so the size lookup and SourceUri do
    /// not depend on the current directory; the size is read once here and not refreshed later.
    /// </summary>
    public VideoEditorReactionClipUiModel(int number, string sourcePath, DateTimeOffset? createdAt)
    {
        Number = number;
        SourcePath = Path.GetFullPath(sourcePath);
        CreatedAt = createdAt;
        _name = "Comentário do médico " + number.ToString();
        SourceFileSizeBytes = ReadSourceFileSize(SourcePath);
    }

    public int Number { get; }

    public string SourcePath { get; }

    public DateTimeOffset? CreatedAt { get; }

    public string FileName => Path.GetFileName(SourcePath);

    public Uri SourceUri => new(SourcePath);

    public long? SourceFileSizeBytes { get; }

    public string SourceFileSizeText => FileSizeText.Format(SourceFileSizeBytes, "Tamanho não confirmado");

    public string DateText => CreatedAt?.LocalDateTime.ToString("dd/MM/yyyy HH:mm:ss") ?? "Data não informada";

    public string TimelineTitle => string.IsNullOrWhiteSpace(Name) ? FileName : Name;

    public string Name
    {
        get => _name;
        set
        {
            // Blank or whitespace input restores the numbered default name and other input is
            // trimmed, so the stored name is never blank; TimelineTitle is announced only when the
            // stored value actually changes.
            if (SetProperty(
                ref _name,
                string.IsNullOrWhiteSpace(value) ? "Comentário do médico " + Number : value.Trim()))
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
            if (SetProperty(ref _trimStartSeconds, ClampSeconds(value, 0, 86400d)))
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
            // Null keeps "no trim length"; a set value is clamped to 0.1–86400 seconds, and NaN or
            // infinity becomes 0.1.
            double? normalized = value.HasValue
                ? ClampSeconds(
                    value.Value,
                    0.1,
                    86400d)
                : null;

            if (SetProperty(ref _trimDurationSeconds, normalized))
            {
                NotifyTimelineProperties();
            }
        }
    }

    public double? SourceDurationSeconds
    {
        get => _sourceDurationSeconds;
        set
        {
            // Null, zero, negative and NaN all fail the "> 0" test and become null (length
            // unknown); positive infinity passes it and ClampSeconds turns it into 0.1.
            double? normalized = value is > 0
                ? ClampSeconds(value.Value, 0.1, 86400d)
                : null;

            if (SetProperty(ref _sourceDurationSeconds, normalized))
            {
                NotifyTimelineProperties();
            }
        }
    }

    /// <summary>
    /// Picks the first usable source: trim length, then what remains of the source after the trim
    /// start, then 10 seconds. Example: no trim length, source 12 s, trim start 3 s gives 9 s;
    /// source 2 s with trim start 5 s gives the 0.1 s floor.
    /// </summary>
    public double VisualDurationSeconds =>
        TrimDurationSeconds is > 0
            ? TrimDurationSeconds.Value
            : SourceDurationSeconds is > 0
                ? Math.Max(
                    0.1,
                    SourceDurationSeconds.Value - TrimStartSeconds)
                : 10d;

    public double TimelineStartSeconds
    {
        get => _timelineStartSeconds;
        set
        {
            if (SetProperty(ref _timelineStartSeconds, ClampSeconds(value, 0, 86400d)))
            {
                OnPropertyChanged(nameof(TimelineLeft));
                OnPropertyChanged(nameof(TimelineSummary));
                NotifyTimelineProperties();
            }
        }
    }

    public int TrackIndex
    {
        get => _trackIndex;
        set => SetProperty(ref _trackIndex, Math.Max(MinimumTrackIndex, value));
    }


    public double TimelineTrackTop
    {
        get => _timelineTrackTop;
        set => SetProperty(ref _timelineTrackTop, Math.Max(0, value));
    }

    public double TimelinePixelsPerSecond
    {
        get => _timelinePixelsPerSecond;
        set
        {
            // Zero, negative or non-finite scales fall back to 18, keeping TimelineLeft and
            // TimelineWidth finite.
            double normalized = double.IsFinite(value) && value > 0
                ? value
                : 18d;
            if (SetProperty(ref _timelinePixelsPerSecond, normalized))
            {
                NotifyTimelineProperties();
            }
        }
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
            // The 24-pixel floor keeps the clip large enough to see and grab after shrinking.
            int normalized = Math.Clamp(value, 24, 7680);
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
            int normalized = Math.Clamp(value, 24, 4320);
            if (SetProperty(ref _height, normalized))
            {
                OnPropertyChanged(nameof(PreviewHeight));
            }
        }
    }

    public double PreviewWidth => Width;

    public double PreviewHeight => Height;

    public double Opacity
    {
        get => _opacity;
        // The 0.05 floor keeps the clip from vanishing entirely; non-finite input resets to fully
        // opaque.
        set => SetProperty(
            ref _opacity,
            double.IsFinite(value)
                ? Math.Clamp(value, 0.05, 1d)
                : 1d);
    }

    public double RotationDegrees
    {
        get => _rotationDegrees;
        set => SetProperty(ref _rotationDegrees, NormalizeDegrees(value));
    }

    public bool IncludeAudio
    {
        get => _includeAudio;
        set => SetProperty(ref _includeAudio, value);
    }

    public double Volume
    {
        get => _volume;
        // Volume is a gain from 0 (muted) to 4; non-finite input resets to 1.
        set => SetProperty(
            ref _volume,
            double.IsFinite(value)
                ? Math.Clamp(value, 0d, 4d)
                : 1d);
    }

    public bool IsPreviewVisible
    {
        get => _isPreviewVisible;
        set => SetProperty(ref _isPreviewVisible, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public double EndSeconds => TimelineStartSeconds + VisualDurationSeconds;

    /// <summary>
    /// Example: start 10 s at 18 px/s places the clip at 180 px.
    /// </summary>
    public double TimelineLeft => TimelineStartSeconds * TimelinePixelsPerSecond;

    /// <summary>
    /// At least 1 pixel wide, so a very short clip still has a visible block.
    /// </summary>
    public double TimelineWidth => Math.Max(1, VisualDurationSeconds * TimelinePixelsPerSecond);

    public string TimelineSummary => FormatSeconds(TimelineStartSeconds) + " → " + FormatSeconds(EndSeconds);

    /// <summary>
    /// Copies only the settings; the output rectangle comes from the arguments, not from X, Y,
    /// Width or Height.
    /// </summary>
    public VideoEditorReactionClip ToClip(int x, int y, int width, int height)
    {
        return new VideoEditorReactionClip(
            SourcePath,
            Name,
            TrimStartSeconds,
            TrimDurationSeconds,
            TimelineStartSeconds,
            TrackIndex,
            x,
            y,
            width,
            height,
            Opacity,
            RotationDegrees,
            IncludeAudio,
            Volume);
    }

    /// <summary>
    /// Non-finite, zero or negative factors leave the size unchanged.
    /// </summary>
    public void ResizeBy(double factor)
    {
        if (!double.IsFinite(factor) || factor <= 0)
        {
            return;
        }

        // Math.Round rounds halves to even; the checked cast throws OverflowException if the
        // product exceeds int range, before the setter can clamp it. Example: width 220 × 1.5 =
        // 330; 220 × 0.05 = 11 is raised to 24.
        Width = checked((int)Math.Round(Width * factor));
        Height = checked((int)Math.Round(Height * factor));
    }

    /// <summary>
    /// The listed properties are computed on read, so these notices are the only way bindings learn
    /// that they changed.
    /// </summary>
    private void NotifyTimelineProperties()
    {
        OnPropertyChanged(nameof(VisualDurationSeconds));
        OnPropertyChanged(nameof(EndSeconds));
        OnPropertyChanged(nameof(TimelineLeft));
        OnPropertyChanged(nameof(TimelineWidth));
        OnPropertyChanged(nameof(TimelineSummary));
    }

    /// <summary>
    /// Returns null for a missing file and for the listed path or access exceptions, so an
    /// unreadable file does not stop construction.
    /// </summary>
    private static long? ReadSourceFileSize(string path)
    {
        try
        {
            FileInfo file = new(path);
            return file.Exists ? file.Length : null;
        }
        catch (Exception exception) when (
            exception is ArgumentException
            or IOException
            or NotSupportedException
            or UnauthorizedAccessException
            or SecurityException)
        {
            return null;
        }
    }

    /// <summary>
    /// Non-finite values collapse to the minimum rather than to either bound.
    /// </summary>
    private static double ClampSeconds(double value, double minimum, double maximum)
    {
        if (!double.IsFinite(value))
        {
            return minimum;
        }

        return Math.Clamp(value, minimum, maximum);
    }

    /// <summary>
    /// Brings an angle into −180..180 using the sign-keeping remainder. Example: 270 gives 270 and
    /// then −90; −190 gives −190 and then 170; −450 gives −90 directly.
    /// </summary>
    private static double NormalizeDegrees(double value)
    {
        if (!double.IsFinite(value))
        {
            return 0;
        }

        double result = value % 360;
        if (result < -180)
        {
            result += 360;
        }
        else if (result > 180)
        {
            result -= 360;
        }

        return result;
    }

    /// <summary>
    /// Negative input shows as zero. Example: 75 s gives "01:15", and 3725 s gives "01:02:05"
    /// because it reaches an hour.
    /// </summary>
    private static string FormatSeconds(double seconds)
    {
        TimeSpan value = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return value.TotalHours >= 1 ? value.ToString(@"hh\:mm\:ss") : value.ToString(@"mm\:ss");
    }
}
