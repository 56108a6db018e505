/*
 * Holds the editable state of one watermark image: when it shows on the timeline, which track it
 * is on, where it sits in the preview, and its opacity, rotation and blend choice. The image is
 * decoded once when the object is constructed so the preview can show it. The setters follow the
 * same normalize-then-SetProperty pattern as the reaction clip, with a stored duration instead of
 * a derived one. ToOverlay copies the settings into a VideoEditorWatermarkOverlay.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;
using OblaVo.Desktop.Infrastructure;

namespace OblaVo.Desktop.Models;

/// <summary>
/// Configuração visual de uma marca d'água na timeline. O arquivo original
/// permanece intacto; o preview mostra como a overlay será posicionada.
/// </summary>
public sealed class VideoEditorWatermarkUiModel : ObservableObject
{
    /// <summary>
    /// Lowest accepted track number; the TrackIndex setter raises anything smaller to this value.
    /// </summary>
    private const int MinimumTrackIndex = 1;

    private string _name;
    private double _startSeconds;
    /// <summary>
    /// A new watermark covers 30 seconds until the user changes it.
    /// </summary>
    private double _durationSeconds = 30d;
    /// <summary>
    /// Unlike the reaction clip, the watermark starts flush with the top of its track row.
    /// </summary>
    private double _timelineTrackTop;
    private int _trackIndex = MinimumTrackIndex;
    private double _timelinePixelsPerSecond = 18d;
    private int _x = 24;
    private int _y = 24;
    private int _width = 180;
    private int _height = 80;
    /// <summary>
    /// Default semi-transparent opacity, also the fallback for non-finite input.
    /// </summary>
    private double _opacity = 0.35;
    private double _rotationDegrees;
    private bool _multiplyBlend = true;
    private bool _isPreviewVisible = true;
    private bool _isSelected;

    /// <summary>
    /// Resolves the path to an absolute one before loading, so the preview image and SourcePath
    /// refer to the same file.
    /// </summary>
    public VideoEditorWatermarkUiModel(int number, string sourcePath)
    {
        Number = number;
        SourcePath = Path.GetFullPath(sourcePath);
        _name = "Marca d'água " + number;
        PreviewImage = LoadImage(SourcePath);
    }

    public int Number { get; }

    public string SourcePath { get; }

    public string FileName => Path.GetFileName(SourcePath);

    /// <summary>
    /// Null when the file is missing or could not be decoded; the model stays usable without a
    /// preview.
    /// </summary>
    public BitmapSource? PreviewImage { get; }

    public string TimelineTitle => string.IsNullOrWhiteSpace(Name) ? FileName : Name;

    public string Name
    {
        get => _name;
        set
        {
            if (SetProperty(ref _name, string.IsNullOrWhiteSpace(value) ? "Marca d'água " + Number : value.Trim()))
            {
                OnPropertyChanged(nameof(TimelineTitle));
            }
        }
    }

    public double StartSeconds
    {
        get => _startSeconds;
        set
        {
            if (SetProperty(ref _startSeconds, ClampSeconds(value, 0, 86400d)))
            {
                NotifyTimelineProperties();
            }
        }
    }

    public double DurationSeconds
    {
        get => _durationSeconds;
        set
        {
            // The duration always holds a value from 0.1 to 86400 seconds, with NaN or infinity
            // becoming 0.1.
            if (SetProperty(
                ref _durationSeconds,
                ClampSeconds(value, 0.1, 86400d)))
            {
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
            // Zero, negative or non-finite scales fall back to 18 pixels per second.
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
            // The 16-pixel floor is smaller than the reaction clip's 24, allowing small logos.
            if (SetProperty(ref _width, Math.Clamp(value, 16, 7680)))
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
            if (SetProperty(ref _height, Math.Clamp(value, 16, 4320)))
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
        // The 0.02 floor keeps the mark faintly visible even at the lowest setting.
        set => SetProperty(
            ref _opacity,
            double.IsFinite(value)
                ? Math.Clamp(value, 0.02, 1d)
                : 0.35);
    }

    public double RotationDegrees
    {
        get => _rotationDegrees;
        set => SetProperty(ref _rotationDegrees, NormalizeDegrees(value));
    }

    public bool MultiplyBlend
    {
        get => _multiplyBlend;
        set => SetProperty(ref _multiplyBlend, value);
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

    public double EndSeconds => StartSeconds + DurationSeconds;

    public double TimelineLeft => StartSeconds * TimelinePixelsPerSecond;

    public double TimelineWidth => Math.Max(1, DurationSeconds * TimelinePixelsPerSecond);

    /// <summary>
    /// Example: start 5 s, duration 30 s, opacity 0.35 shows "00:05 → 00:35" followed by 35 as a
    /// percentage formatted by the current culture.
    /// </summary>
    public string TimelineSummary => $"{FormatSeconds(StartSeconds)} → {FormatSeconds(EndSeconds)} · {Opacity:P0}";

    /// <summary>
    /// The output rectangle comes from the arguments, not from X, Y, Width or Height.
    /// </summary>
    public VideoEditorWatermarkOverlay ToOverlay(int x, int y, int width, int height)
    {
        return new VideoEditorWatermarkOverlay(
            SourcePath,
            Name,
            StartSeconds,
            DurationSeconds,
            TrackIndex,
            x,
            y,
            width,
            height,
            Opacity,
            RotationDegrees,
            MultiplyBlend);
    }

    public void ResizeBy(double factor)
    {
        if (!double.IsFinite(factor) || factor <= 0)
        {
            return;
        }

        // The checked cast throws OverflowException on an out-of-range product before clamping;
        // otherwise the setters clamp the result to 16–7680 by 16–4320.
        Width = checked((int)Math.Round(Width * factor));
        Height = checked((int)Math.Round(Height * factor));
    }

    /// <summary>
    /// No VisualDurationSeconds notice here, because the duration is stored rather than derived.
    /// </summary>
    private void NotifyTimelineProperties()
    {
        OnPropertyChanged(nameof(EndSeconds));
        OnPropertyChanged(nameof(TimelineLeft));
        OnPropertyChanged(nameof(TimelineWidth));
        OnPropertyChanged(nameof(TimelineSummary));
    }

    /// <summary>
    /// Returns null for a missing file or any of the listed load and decode exceptions.
    /// </summary>
    private static BitmapSource? LoadImage(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            BitmapImage image = new();
            image.BeginInit();
            // OnLoad decodes the whole image during EndInit, so the file is not held open
            // afterwards.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(path);
            image.EndInit();
            // Freezing makes the bitmap read-only, which lets other threads use it.
            image.Freeze();
            return image;
        }
        catch (Exception exception) when (
            exception is IOException
            or UnauthorizedAccessException
            or NotSupportedException
            or ArgumentException
            or InvalidOperationException
            or System.Security.SecurityException)
        {
            return null;
        }
    }

    /// <summary>
    /// Non-finite values collapse to the minimum.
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
    /// Brings an angle into −180..180; for example 270 becomes −90 and −190 becomes 170.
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
    /// Uses hours only from one hour up; 75 s gives "01:15".
    /// </summary>
    private static string FormatSeconds(double seconds)
    {
        TimeSpan value = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return value.TotalHours >= 1 ? value.ToString(@"hh\:mm\:ss") : value.ToString(@"mm\:ss");
    }
}
