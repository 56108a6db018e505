/*
 * Holds one pen annotation drawn on the video. Its points are stored normalized to 0–1 of the
 * frame and scaled into PreviewPoints pixels whenever the points or the preview frame size change.
 * The timing setters clamp their input and raise notifications for the derived timeline position,
 * width and title. When FollowMotion is on, OffsetAt interpolates the track samples so the stroke
 * can shift with the image. No preview points appear until SetPreviewFrameSize is given a positive
 * size.
 */
using System.Windows;
using System.Windows.Media;
using OblaVo.Desktop.Infrastructure;

namespace OblaVo.Desktop.Models;

public sealed class VideoEditorPenStrokeUiModel : ObservableObject
{
    private readonly List<Point> _normalizedPoints = [];
    private string _name;
    private string _color = "#FFFF3B30";
    private double _thickness = 5;
    private double _startSeconds;
    private double _durationSeconds = 4;
    private int _trackIndex = 1;
    private double _timelinePixelsPerSecond = 18;
    private double _timelineTrackTop;
    private bool _isSelected;
    private bool _isPreviewVisible = true;
    private bool _followMotion = true;
    private IReadOnlyList<VideoEditorPenTrackSample> _trackSamples = [];
    private double _previewOffsetX;
    private double _previewOffsetY;
    private double _previewFrameWidth;
    private double _previewFrameHeight;

    public VideoEditorPenStrokeUiModel(int number)
    {
        Number = number;
        _name = "Caneta " + number;
    }

    public int Number { get; }

    public string Name
    {
        get => _name;
        // A blank name falls back to the numbered default instead of being stored empty; any other
        // name is trimmed.
        set => SetProperty(ref _name, string.IsNullOrWhiteSpace(value) ? "Caneta " + Number : value.Trim());
    }

    public string Color
    {
        get => _color;
        set
        {
            // Blank input restores the default red; the brush is parsed again only when the stored
            // text actually changed.
            if (SetProperty(ref _color, string.IsNullOrWhiteSpace(value) ? "#FFFF3B30" : value.Trim()))
            {
                OnPropertyChanged(nameof(PreviewStrokeBrush));
            }
        }
    }

    public double Thickness
    {
        get => _thickness;
        // A non-finite thickness resets to 5; any other value is kept within 1 to 40.
        set => SetProperty(ref _thickness, double.IsFinite(value) ? Math.Clamp(value, 1, 40) : 5);
    }

    public double StartSeconds
    {
        get => _startSeconds;
        set
        {
            // Start is held between 0 and one day in seconds, and NaN or infinity becomes 0
            // through the local Clamp.
            if (SetProperty(ref _startSeconds, Clamp(value, 0, 86400)))
            {
                NotifyTimeline();
            }
        }
    }

    public double DurationSeconds
    {
        get => _durationSeconds;
        set
        {
            // A 0.2-second floor keeps the stroke from shrinking to nothing, and NaN becomes 0.2.
            if (SetProperty(ref _durationSeconds, Clamp(value, 0.2, 86400)))
            {
                NotifyTimeline();
            }
        }
    }

    public PointCollection PreviewPoints { get; } = [];

    public bool FollowMotion
    {
        get => _followMotion;
        set
        {
            if (SetProperty(ref _followMotion, value))
            {
                OnPropertyChanged(nameof(FollowMotionHint));
                // Turning tracking off zeroes the live offset, so the stroke returns to where it
                // was drawn.
                if (!value)
                {
                    PreviewOffsetX = 0;
                    PreviewOffsetY = 0;
                }
            }
        }
    }

    public string FollowMotionHint => _followMotion
        ? HasTrack ? "Marcação acompanhando o movimento da imagem (medido neste vídeo)." : "Ainda medindo o movimento da imagem neste trecho..."
        : "Marcação parada no quadro em que você desenhou.";

    public IReadOnlyList<VideoEditorPenTrackSample> TrackSamples
    {
        get => _trackSamples;
        set
        {
            // Null is stored as an empty list, so HasTrack and OffsetAt never see null.
            if (SetProperty(ref _trackSamples, value ?? []))
            {
                OnPropertyChanged(nameof(HasTrack));
                OnPropertyChanged(nameof(FollowMotionHint));
            }
        }
    }

    public bool HasTrack => _trackSamples.Count > 0;

    public double PreviewOffsetX
    {
        get => _previewOffsetX;
        set => SetProperty(ref _previewOffsetX, value);
    }

    public double PreviewOffsetY
    {
        get => _previewOffsetY;
        set => SetProperty(ref _previewOffsetY, value);
    }

    /// <summary>
    /// Linearly interpolates the tracking shift from samples whose Seconds are relative to
    /// StartSeconds and expected in ascending order; before the first sample or after the last,
    /// that end value is held. Example: start 10 with samples at 0 s (0,0) and 2 s (4,−2); at 11 s
    /// the local time is 1, the ratio is 0.5 and the result is (2,−1).
    /// </summary>
    public (double X, double Y) OffsetAt(double seconds)
    {
        var samples = _trackSamples;
        if (!_followMotion || samples.Count == 0)
        {
            return (0, 0);
        }

        var localTime = seconds - StartSeconds;
        if (localTime <= samples[0].Seconds)
        {
            return (samples[0].OffsetX, samples[0].OffsetY);
        }

        for (var index = 1; index < samples.Count; index++)
        {
            var previous = samples[index - 1];
            var current = samples[index];
            if (localTime <= current.Seconds)
            {
                var span = current.Seconds - previous.Seconds;
                // Samples at nearly the same time would divide by almost zero, so the later sample
                // is used directly.
                if (span <= 0.0001)
                {
                    return (current.OffsetX, current.OffsetY);
                }
                var ratio = (localTime - previous.Seconds) / span;
                return (
                    previous.OffsetX + ((current.OffsetX - previous.OffsetX) * ratio),
                    previous.OffsetY + ((current.OffsetY - previous.OffsetY) * ratio));
            }
        }

        return (samples[^1].OffsetX, samples[^1].OffsetY);
    }

    public int TrackIndex
    {
        get => _trackIndex;
        set => SetProperty(ref _trackIndex, Math.Max(1, value));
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
            // A non-finite or non-positive scale falls back to 18 pixels per second, which keeps
            // the timeline geometry finite.
            if (SetProperty(ref _timelinePixelsPerSecond, double.IsFinite(value) && value > 0 ? value : 18))
            {
                NotifyTimeline();
            }
        }
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public bool IsPreviewVisible
    {
        get => _isPreviewVisible;
        set => SetProperty(ref _isPreviewVisible, value);
    }

    public double EndSeconds => StartSeconds + DurationSeconds;
    public double TimelineLeft => StartSeconds * TimelinePixelsPerSecond;
    /// <summary>
    /// Width has a 6-pixel floor, so short strokes stay visible; 0.2 s at 18 px/s is 3.6 px and is
    /// drawn as 6.
    /// </summary>
    public double TimelineWidth => Math.Max(6, DurationSeconds * TimelinePixelsPerSecond);
    /// <summary>
    /// Formats with the current culture, so the decimal separator follows the user's locale, for
    /// example 2.5 or 2,5.
    /// </summary>
    public string TimelineTitle => Name + " — " + DurationSeconds.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) + "s";
    public Brush PreviewStrokeBrush => ParseBrush(Color);
    public double PreviewThickness => Thickness;

    public int PointCount => _normalizedPoints.Count;

    public IReadOnlyList<Point> NormalizedPoints => _normalizedPoints;

    public void Reset(Point firstNormalizedPoint)
    {
        _normalizedPoints.Clear();
        _normalizedPoints.Add(ClampPoint(firstNormalizedPoint));
        RebuildPreviewPoints();
    }

    /// <summary>
    /// A point closer than 0.0008 to the previous point in both X and Y is dropped to avoid
    /// near-duplicates. The first point is always kept.
    /// </summary>
    public void Append(Point normalizedPoint)
    {
        var point = ClampPoint(normalizedPoint);
        if (_normalizedPoints.Count > 0)
        {
            var last = _normalizedPoints[^1];
            if (Math.Abs(last.X - point.X) < 0.0008 && Math.Abs(last.Y - point.Y) < 0.0008)
            {
                return;
            }
        }

        _normalizedPoints.Add(point);
        RebuildPreviewPoints();
    }

    public void SetNormalizedPoints(IEnumerable<Point> points)
    {
        _normalizedPoints.Clear();
        foreach (var point in points)
        {
            _normalizedPoints.Add(ClampPoint(point));
        }

        RebuildPreviewPoints();
    }

    /// <summary>
    /// Maps each normalized point to pixels by multiplying by the frame size; (0.5, 0.25) in a
    /// 640×360 frame becomes (320, 90). With no positive frame size, the collection is left empty.
    /// </summary>
    public void RebuildPreviewPoints()
    {
        PreviewPoints.Clear();
        if (_previewFrameWidth <= 0 || _previewFrameHeight <= 0)
        {
            OnPropertyChanged(nameof(PreviewPoints));
            return;
        }

        foreach (var point in _normalizedPoints)
        {
            PreviewPoints.Add(new Point(point.X * _previewFrameWidth, point.Y * _previewFrameHeight));
        }

        OnPropertyChanged(nameof(PreviewPoints));
        OnPropertyChanged(nameof(PointCount));
    }

    public void SetPreviewFrameSize(double width, double height)
    {
        _previewFrameWidth = width;
        _previewFrameHeight = height;
        RebuildPreviewPoints();
    }

    /// <summary>
    /// Raises every property that depends on start, duration or scale, so bindings to the derived
    /// timeline values refresh together.
    /// </summary>
    private void NotifyTimeline()
    {
        OnPropertyChanged(nameof(EndSeconds));
        OnPropertyChanged(nameof(TimelineLeft));
        OnPropertyChanged(nameof(TimelineWidth));
        OnPropertyChanged(nameof(TimelineTitle));
    }

    private static Point ClampPoint(Point point)
    {
        return new Point(
            double.IsFinite(point.X) ? Math.Clamp(point.X, 0, 1) : 0,
            double.IsFinite(point.Y) ? Math.Clamp(point.Y, 0, 1) : 0);
    }

    private static double Clamp(double value, double minimum, double maximum)
    {
        if (!double.IsFinite(value))
        {
            return minimum;
        }

        return Math.Clamp(value, minimum, maximum);
    }

    /// <summary>
    /// Accepts strings that WPF's ColorConverter understands, such as #AARRGGBB or a named color,
    /// and freezes the brush so it can be shared. When conversion throws FormatException or yields
    /// no Color, OrangeRed is returned.
    /// </summary>
    private static Brush ParseBrush(string value)
    {
        try
        {
            var converted = ColorConverter.ConvertFromString(value);
            if (converted is System.Windows.Media.Color color)
            {
                var brush = new SolidColorBrush(color);
                brush.Freeze();
                return brush;
            }
        }
        catch (FormatException)
        {
            // Usa a cor padrão abaixo.
        }

        return Brushes.OrangeRed;
    }
}
