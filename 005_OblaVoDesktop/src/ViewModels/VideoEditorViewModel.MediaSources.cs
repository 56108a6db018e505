/*
 * Adds videos, audio, library music, watermarks and reaction clips to the editor's timeline
 * collections. Each addition numbers the item one past its collection's count, subscribes to its
 * PropertyChanged, adds it and lays out the timeline again. The picker and library additions save
 * an undo snapshot first and mark the project changed. Webcam reaction frames arrive on a reader
 * thread; only the newest is kept and shown through the dispatcher, and OpenCV can analyse that
 * frame to derive camera enhancement settings.
 */
using System.IO;
using System.Threading;
using System.Windows.Media.Imaging;
using OblaVo.Desktop.Models;
using OblaVo.Desktop.Services;
using OpenCvSharp;

namespace OblaVo.Desktop.ViewModels;

/// <summary>
/// Adding media to the timeline, the output choice and the webcam preview frames.
/// </summary>
public sealed partial class VideoEditorViewModel
{
    public bool HasProcedureContext => _procedureId.HasValue;

    private void ChooseOutput()
    {
        // The picker starts in the folder of the current output file, then the procedure folder,
        // and otherwise gets null and uses its own default.
        var folder = !string.IsNullOrWhiteSpace(OutputPath) ? Path.GetDirectoryName(OutputPath) : HasProcedureContext ? _procedureFolder : null;
        var path = _filePickerService.SelectSaveVideo("Salvar vídeo editado como", OutputFileName, folder);
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // The extension is forced, so "aula.mov" is saved as "aula.mp4".
        OutputPath = Path.ChangeExtension(path, ".mp4");
    }

    private VideoEditorClipUiModel AddVideoClip(string path, DateTimeOffset? createdAt, string? name)
    {
        var number = VideoClips.Count + 1;
        // The clip is appended after the existing timeline content with no transition. Its
        // duration is null when the MP4 reader cannot read the file.
        var clip = new VideoEditorClipUiModel(number, path, createdAt, FindTransition(VideoEditorTransitionKind.None))
        {
            Name = NormalizeClipDisplayName(name, path, number),
            TimelineStartSeconds = GetNextAppendTimelineStartSeconds(),
            SourceDurationSeconds = VideoEditorMp4DurationReader.TryReadDuration(path)?.TotalSeconds,
            TimelinePixelsPerSecond = TimelinePixelsPerSecond
        };
        // This handler is how later edits to the clip reach the view model.
        clip.PropertyChanged += OnClipPropertyChanged;
        VideoClips.Add(clip);
        RefreshTimelineLayout();
        return clip;
    }

    private VideoEditorAudioClipUiModel AddAudioClip(string path, VideoEditorAudioKind kind, DateTimeOffset? createdAt, int trackIndex)
    {
        // Audio starts at the playhead. A trackIndex of 0 or less picks the next free audio track,
        // and the index is never below 1.
        var clip = new VideoEditorAudioClipUiModel(AudioClips.Count + 1, path, kind, createdAt)
        {
            TimelineStartSeconds = TimelinePositionSeconds,
            AudioTrackIndex = trackIndex > 0 ? trackIndex : Math.Max(1, NextFreeOverlayTrackIndex(VideoEditorTimelineTrackKind.Audio)),
            SourceDurationSeconds = VideoEditorMp4DurationReader.TryReadDuration(path)?.TotalSeconds,
            TimelinePixelsPerSecond = TimelinePixelsPerSecond
        };
        clip.PropertyChanged += OnAudioPropertyChanged;
        AudioClips.Add(clip);
        if (clip.SourceDurationSeconds is null)
        {
            // Files the MP4 reader cannot measure get a background ffmpeg probe, and the add
            // returns without waiting for it.
            _ = ProbeAudioDurationAsync(clip);
        }

        RefreshTimelineLayout();
        OnPropertyChanged(nameof(LayerCountText));
        return clip;
    }

    // MP3 and WAV are not MP4: their length comes from ffmpeg.
    private async Task ProbeAudioDurationAsync(VideoEditorAudioClipUiModel clip)
    {
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, where the clip and the layout may be
            // changed.
            var (duration, _) = await FfmpegVideoEditorExportService.ProbeAsync(clip.SourcePath).ConfigureAwait(true);
            // The null check keeps any duration set in the meantime. AddLibraryMusic sets the
            // catalogue duration right after AddAudioClip returns, and a later probe result does
            // not replace it.
            if (duration is > 0 && clip.SourceDurationSeconds is null)
            {
                clip.SourceDurationSeconds = duration;
                RefreshTimelineLayout();
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or System.ComponentModel.Win32Exception)
        {
        }
    }

    private void AddAudioFromPicker(VideoEditorAudioKind kind, string title)
    {
        // The picker opens in the procedure folder only when that folder exists on disk.
        var initialDirectory = HasProcedureContext && Directory.Exists(_procedureFolder) ? _procedureFolder : null;
        var path = _filePickerService.SelectAudio(title, initialDirectory);
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // The snapshot is taken before the change, so undo restores the timeline without the new
        // clip.
        SaveUndoSnapshot();
        SelectedAudioClip = AddAudioClip(path, kind, DateTimeOffset.Now, 0);
        StatusMessage = kind == VideoEditorAudioKind.Music ? "Música adicionada à linha do tempo." : "Áudio adicionado à linha do tempo.";
        OnProjectChanged();
        RefreshCommands();
    }

    /// <summary>
    /// Requires a chosen and available track, a video on the timeline, no export in progress and an
    /// unlocked audio track.
    /// </summary>
    private bool CanAddLibraryMusic() =>
        SelectedMusicTrack is { } track && VideoEditorMusicCatalog.IsTrackAvailable(track) && HasVideo && !IsExporting && !AudioTrackLocked;

    private void AddLibraryMusic()
    {
        // The same test is repeated here, so a direct call cannot add music in a state the command
        // would refuse.
        if (!CanAddLibraryMusic())
        {
            return;
        }

        var track = SelectedMusicTrack!;
        SaveUndoSnapshot();
        var clip = AddAudioClip(track.FilePath, VideoEditorAudioKind.Music, DateTimeOffset.Now, 0);
        clip.Name = track.Title;
        clip.SourceDurationSeconds = track.DurationSeconds;
        SelectedAudioClip = clip;
        StatusMessage = $"Música \"{track.Title}\" adicionada. Ao publicar, copie os créditos: {track.Attribution}";
        OnProjectChanged();
        RefreshCommands();
    }

    private void AddWatermarkFromPicker()
    {
        var path = _filePickerService.SelectImage("Selecione o logo ou marca d'água");
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        SaveUndoSnapshot();
        // Same layout as the demo logo: bottom-right corner, a fifth of the frame wide.
        var frameWidth = PreviewFrameWidth > 1 ? PreviewFrameWidth : 640d;
        var frameHeight = PreviewFrameHeight > 1 ? PreviewFrameHeight : 360d;
        var margin = (int)Math.Max(8, Math.Round(frameWidth * 0.02));
        // Example for 1280×720: margin max(8, 26) = 26, width 256, height max(12, 256 / 3 = 85) =
        // 85, so X = 1280 − 256 − 26 = 998 and Y = 720 − 85 − 26 = 609.
        var width = (int)Math.Round(frameWidth * 0.2);
        var height = Math.Max(12, width / 3);
        // The logo starts at 0 and lasts the whole project, at least 5 seconds, on the next free
        // watermark track; its coordinates are clamped to be non-negative.
        var watermark = new VideoEditorWatermarkUiModel(WatermarkLayers.Count + 1, path)
        {
            Name = Path.GetFileNameWithoutExtension(path),
            StartSeconds = 0,
            DurationSeconds = Math.Max(5, GetProjectDurationSeconds()),
            TrackIndex = Math.Max(1, NextFreeOverlayTrackIndex(VideoEditorTimelineTrackKind.Watermark)),
            X = Math.Max(0, (int)Math.Round(frameWidth) - width - margin),
            Y = Math.Max(0, (int)Math.Round(frameHeight) - height - margin),
            Width = width,
            Height = height,
            Opacity = 0.9,
            TimelinePixelsPerSecond = TimelinePixelsPerSecond
        };
        watermark.PropertyChanged += OnVisualOverlayPropertyChanged;
        WatermarkLayers.Add(watermark);
        SelectedWatermark = watermark;
        RefreshTimelineLayout();
        OnPropertyChanged(nameof(LayerCountText));
        StatusMessage = "Logo adicionado ao vídeo. Arraste-o na prévia para posicionar.";
        OnProjectChanged();
        RefreshCommands();
    }

    private IReadOnlyList<MediaAssetUiModel> ResolveProcedureVideos(ProcedureDetailsUiModel details)
    {
        var videos = ResolveProvidedVideos(details.Videos);
        // Videos listed in the details take priority. The folder is scanned only when none of them
        // is usable and the folder exists.
        if (videos.Count > 0 || string.IsNullOrWhiteSpace(_procedureFolder) || !Directory.Exists(_procedureFolder))
        {
            return videos;
        }

        // Scanned files get number 0, the file's own timestamp and their file name.
        return EnumerateProcedureMp4Files(_procedureFolder)
            .Where(IsSupportedTimelineVideo)
            .Select(path => CreateVideoAsset(0, path, ResolveFileTimestamp(path), Path.GetFileName(path)))
            .ToArray();
    }

    private static IReadOnlyList<MediaAssetUiModel> ResolveProvidedVideos(IReadOnlyList<MediaAssetUiModel> videos) =>
        videos.Where(video => video.Exists && File.Exists(video.FilePath) && IsSupportedTimelineVideo(video.FilePath)).ToArray();

    private VideoEditorReactionClipUiModel AddReactionClipFromFile(string path, DateTimeOffset createdAt, double timelineStart, TimeSpan duration, bool includeAudio)
    {
        // A negative start is clamped to 0, a non-positive duration becomes unknown, and reaction
        // clips always go on track 1.
        var clip = new VideoEditorReactionClipUiModel(ReactionClips.Count + 1, path, createdAt)
        {
            TimelineStartSeconds = Math.Max(0, timelineStart),
            SourceDurationSeconds = duration.TotalSeconds > 0 ? duration.TotalSeconds : null,
            TrackIndex = 1,
            IncludeAudio = includeAudio,
            TimelinePixelsPerSecond = TimelinePixelsPerSecond
        };
        clip.PropertyChanged += OnVisualOverlayPropertyChanged;
        ReactionClips.Add(clip);
        RefreshTimelineLayout();
        OnPropertyChanged(nameof(LayerCountText));
        return clip;
    }

    private string ResolveReactionRecordingOutputDirectory() =>
        HasProcedureContext && Directory.Exists(_procedureFolder) ? _procedureFolder : string.Empty;

    private async Task CancelReactionCameraPreviewAsync()
    {
        // The session is read before the field is reset, so the stop below still has it.
        var session = _activeReactionPreviewSession;
        SetReactionPreviewSession(null!);
        if (session is not null)
        {
            await _liveReactionService.StopPreviewAsync(session, CancellationToken.None).ConfigureAwait(true);
        }

        // After the stop, the preview is hidden and both the displayed frame and the pending frame
        // are dropped.
        LiveReactionPreview.IsVisible = false;
        LiveReactionPreview.IsSelected = false;
        LiveReactionPreviewFrame = null;
        _latestReactionPreviewFrame = null;
        OnPropertyChanged(nameof(IsLiveReactionPreviewVisible));
        RefreshCommands();
    }

    // Raised on the reader thread: only the newest frame is kept and one dispatch is in flight.
    private void OnLiveReactionPreviewFrameReceived(object? sender, PreviewFrameEventArgs e)
    {
        if (e.JpegBytes.IsEmpty)
        {
            return;
        }

        // ToArray copies the bytes into a new array that the pending frame owns.
        Volatile.Write(ref _latestReactionPreviewFrame, new PendingReactionPreviewFrame(e.JpegBytes.ToArray()));
        // Exchange returns the previous flag, and 1 means a dispatch is already queued that will
        // read this newer frame. For example, three frames arriving before the UI thread runs
        // cause a single dispatch that shows the third.
        if (Interlocked.Exchange(ref _reactionPreviewDispatchPending, 1) == 1)
        {
            return;
        }

        _dispatcher.BeginInvoke(() =>
        {
            // The flag is cleared before the frame is read, so a frame stored after this point
            // queues a new dispatch instead of being missed.
            Interlocked.Exchange(ref _reactionPreviewDispatchPending, 0);
            var frame = Volatile.Read(ref _latestReactionPreviewFrame);
            // Frames that arrive while no recording, preparation or camera preview is active are
            // not shown.
            if (frame is null || !(IsRecordingReaction || IsPreparingReactionPreview || IsReactionCameraPreviewActive))
            {
                return;
            }

            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole stream at EndInit, and Freeze makes the bitmap
                // read-only and usable from other threads.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(frame.Bytes);
                image.EndInit();
                image.Freeze();
                LiveReactionPreviewFrame = image;
            }
            catch (Exception exception) when (exception is NotSupportedException or IOException or InvalidOperationException)
            {
            }
        });
    }

    private ReactionPreviewAnalysis? AnalyzeLiveReactionPreviewFrame()
    {
        // The newest pending frame is analysed, not the one on screen. The method returns null
        // when no frame is pending or OpenCV cannot decode the JPEG.
        var frame = Volatile.Read(ref _latestReactionPreviewFrame);
        if (frame is null)
        {
            return null;
        }

        using var image = Cv2.ImDecode(frame.Bytes, ImreadModes.Color);
        if (image.Empty())
        {
            return null;
        }

        using var gray = image.CvtColor(ColorConversionCodes.BGR2GRAY);
        using var hsv = image.CvtColor(ColorConversionCodes.BGR2HSV);
        // A 256-bin histogram of grey levels, counted pixel by pixel.
        var histogram = new long[256];
        for (var y = 0; y < gray.Rows; y++)
        {
            for (var x = 0; x < gray.Cols; x++)
            {
                histogram[gray.At<byte>(y, x)]++;
            }
        }

        var total = (double)gray.Rows * gray.Cols;
        // Returns the smallest grey level at which the running count reaches the given fraction of
        // all pixels. With 1,000 pixels, 0.05 returns the first level by which 50 pixels have been
        // counted.
        int Percentile(double fraction)
        {
            long seen = 0;
            for (var value = 0; value < 256; value++)
            {
                seen += histogram[value];
                if (seen >= fraction * total) return value;
            }
            return 255;
        }

        var low = Percentile(0.05);
        var high = Percentile(0.95);
        // OpenCV means follow channel order, so for BGR Val2 is red, Val1 green and Val0 blue. HSV
        // Val1 is saturation on 0–255, which is divided down to 0–1.
        var bgr = Cv2.Mean(image);
        // The last two values are the shares of pixels at grey levels 0–39 and 236–255.
        return new ReactionPreviewAnalysis(
            Cv2.Mean(gray).Val0,
            low,
            high,
            high - low,
            Cv2.Mean(hsv).Val1 / 255d,
            bgr.Val2,
            bgr.Val1,
            bgr.Val0,
            histogram.Take(40).Sum() / total,
            histogram.Skip(236).Sum() / total);
    }

    // Gentle corrections toward a mid-grey picture with a full tonal range, within the slider clamps.
    private static VideoEditorCameraEnhancementSettings BuildReactionCameraEnhancement(ReactionPreviewAnalysis analysis)
    {
        // The average of the three channels is the neutral target that each colour channel is
        // pulled toward.
        var grey = (analysis.MeanRed + analysis.MeanGreen + analysis.MeanBlue) / 3d;
        // Frames with over 30% of pixels in the lowest 40 levels get 1.15; otherwise, frames with
        // over 20% in the top 20 levels get 0.90.
        var gamma = analysis.ShadowRatio > 0.30 ? 1.15 : analysis.HighlightRatio > 0.20 ? 0.90 : 1d;
        // A mean luma of 68 gives (118 − 68) / 255 × 0.6 ≈ 0.118, while 250 gives −0.31, clamped
        // to −0.20. A span of 80 gives 170 / 100 = 1.7, clamped to 1.60. A red mean of 150 against
        // a grey of 120 gives ≈ −0.059, clamped to −0.05.
        return new VideoEditorCameraEnhancementSettings(
            true,
            Math.Round(Math.Clamp((118d - analysis.MeanLuma) / 255d * 0.6, -0.20, 0.20), 3),
            Math.Round(Math.Clamp(analysis.LumaSpan < 170 ? 170d / Math.Max(analysis.LumaSpan, 100) : 1d, 0.70, 1.60), 3),
            Math.Round(Math.Clamp(analysis.MeanSaturation < 0.25 ? 1.2 : analysis.MeanSaturation > 0.6 ? 0.9 : 1d, 0.50, 1.70), 3),
            Math.Clamp(gamma, 0.70, 1.40),
            Math.Round(Math.Clamp((grey - analysis.MeanRed) / 255d * 0.5, -0.05, 0.05), 3),
            Math.Round(Math.Clamp((grey - analysis.MeanGreen) / 255d * 0.5, -0.05, 0.05), 3),
            Math.Round(Math.Clamp((grey - analysis.MeanBlue) / 255d * 0.5, -0.05, 0.05), 3),
            0.25,
            analysis.MeanLuma,
            analysis.LumaSpan,
            analysis.MeanSaturation);
    }
}
