/*
 * Estimates how the picture under a hand-drawn stroke drifts over a clip, then turns that drift
 * into an FFmpeg expression. TrackAsync has FFmpeg decode the span into small grayscale frames and
 * sizes a search region around the stroke with ResolveRegion. It passes both to TrackFrames, which
 * block-matches every frame against the first and keeps samples only where the offset changes
 * noticeably. EstimateShift searches whole cells around the previous offset, then refines in
 * quarter-cell steps with bilinear interpolation. BuildOffsetExpression later renders the samples
 * as a piecewise-linear function of time t.
 */
using System.IO;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using OblaVo.Desktop.Models;
using OblaVo.Desktop.ViewModels;

namespace OblaVo.Desktop.Services;

/// <summary>
/// Tracks how the area around a pen stroke moves across sampled video frames
/// and builds FFmpeg offset expressions from the resulting track.
/// </summary>
public static class VideoEditorPenStrokeTracker
{
    /// <summary>
    /// Used both as the fps FFmpeg emits and as the divisor that turns frame indices into sample
    /// times, so the two stay in step.
    /// </summary>
    public const int SamplesPerSecond = 8;
    /// <summary>
    /// Each frame is a row-major array of GridWidth*GridHeight gray bytes.
    /// </summary>
    public const int GridWidth = 160;
    public const int GridHeight = 90;
    /// <summary>
    /// Search reach in cells around the predicted shift; regions are kept this far from the grid
    /// edges so no candidate reads outside a frame.
    /// </summary>
    private const int SearchRadius = 6;
    /// <summary>
    /// In normalized units: about 0.24 cells horizontally and 0.135 cells vertically on the grid.
    /// </summary>
    private const double MinimumMeaningfulOffset = 0.0015;

    public static async Task<IReadOnlyList<VideoEditorPenTrackSample>?> TrackAsync(
        string ffmpegPath,
        string sourcePath,
        double trimStartSeconds,
        double frameScale,
        int frameWidth,
        int frameHeight,
        double startSeconds,
        double durationSeconds,
        IReadOnlyList<Point> normalizedStrokePoints,
        CancellationToken cancellationToken)
    {
        // Clips of 0.2 s or less are not tracked; null means no track was attempted or enough
        // frames were not read.
        if (string.IsNullOrWhiteSpace(ffmpegPath) || string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath) || frameWidth <= 0 || frameHeight <= 0 || durationSeconds <= 0.2)
        {
            return null;
        }

        var frames = await ReadGridFramesAsync(ffmpegPath, sourcePath, trimStartSeconds, frameScale, frameWidth, frameHeight, startSeconds, durationSeconds, cancellationToken).ConfigureAwait(false);
        if (frames.Count < 2)
        {
            return null;
        }

        var region = ResolveRegion(normalizedStrokePoints);
        return TrackFrames(frames, region, SamplesPerSecond);
    }

    /// <summary>
    /// Every frame is matched against frames[0], not its predecessor, so errors do not build up;
    /// the previous result only seeds the search centre. The output starts with a zero sample at
    /// time 0. It gains a sample whenever either normalized offset moves at least
    /// MinimumMeaningfulOffset from the last kept sample. It ends with the last offset repeated at
    /// the final frame's time. If nothing moved enough, it is empty.
    /// </summary>
    public static IReadOnlyList<VideoEditorPenTrackSample> TrackFrames(IReadOnlyList<byte[]> frames, Rect region, int samplesPerSecond)
    {
        var result = new List<VideoEditorPenTrackSample>(frames.Count) { new(0, 0, 0) };
        if (frames.Count < 2)
        {
            return result;
        }

        double previousX = 0;
        double previousY = 0;
        for (var index = 1; index < frames.Count; index++)
        {
            var shift = EstimateShift(frames[0], frames[index], region, previousX, previousY);
            previousX = shift.X;
            previousY = shift.Y;
            // At 8 samples per second, frame index 12 maps to 1.5 s; Math.Max keeps a zero rate
            // from dividing by zero.
            var seconds = index / (double)Math.Max(1, samplesPerSecond);
            // Offsets are stored as fractions of the grid: a 4-cell horizontal shift becomes
            // 0.025.
            var normalizedX = previousX / GridWidth;
            var normalizedY = previousY / GridHeight;
            var previous = result[^1];
            if (Math.Abs(normalizedX - previous.OffsetX) >= MinimumMeaningfulOffset || Math.Abs(normalizedY - previous.OffsetY) >= MinimumMeaningfulOffset)
            {
                result.Add(new VideoEditorPenTrackSample(seconds, normalizedX, normalizedY));
            }
        }

        if (result.Count == 1)
        {
            return Array.Empty<VideoEditorPenTrackSample>();
        }

        // Holds the last offset until the last frame, so the expression covers the whole tracked
        // span.
        result.Add(new VideoEditorPenTrackSample((frames.Count - 1) / (double)Math.Max(1, samplesPerSecond), result[^1].OffsetX, result[^1].OffsetY));
        return result;
    }

    /// <summary>
    /// Returns the shift in cells that best maps the reference region onto the current frame. The
    /// region is rounded, kept SearchRadius from the edges and made at least 8 cells each way. The
    /// hint is clamped so that the region moved by any candidate within SearchRadius stays inside
    /// the grid.
    /// </summary>
    private static (double X, double Y) EstimateShift(byte[] reference, byte[] current, Rect region, double hintX, double hintY)
    {
        var left = (int)Math.Round(region.Left);
        var top = (int)Math.Round(region.Top);
        var width = (int)Math.Round(region.Width);
        var height = (int)Math.Round(region.Height);
        left = Math.Clamp(left, SearchRadius, Math.Max(SearchRadius, GridWidth - width - SearchRadius));
        top = Math.Clamp(top, SearchRadius, Math.Max(SearchRadius, GridHeight - height - SearchRadius));
        width = Math.Clamp(width, 8, GridWidth - left - SearchRadius);
        height = Math.Clamp(height, 8, GridHeight - top - SearchRadius);
        // With left 6 and width 40, predictedX lies in [0, 108]. Candidates then span -6 to 114,
        // and the moved region stays between columns 0 and 159.
        var predictedX = Math.Clamp((int)Math.Round(hintX), SearchRadius - left, GridWidth - left - width - SearchRadius);
        var predictedY = Math.Clamp((int)Math.Round(hintY), SearchRadius - top, GridHeight - top - height - SearchRadius);
        var bestDeltaX = predictedX;
        var bestDeltaY = predictedY;
        var bestScore = SumOfAbsoluteDifferences(reference, current, left, top, width, height, predictedX, predictedY);
        // Score at the predicted shift, compared below to see whether any whole-cell candidate
        // improved on it.
        var zeroScore = bestScore;
        // Exhaustive 13×13 search; a strict less-than means ties never replace the current best,
        // so the predicted shift wins ties.
        for (var deltaY = predictedY - SearchRadius; deltaY <= predictedY + SearchRadius; deltaY++)
        {
            for (var deltaX = predictedX - SearchRadius; deltaX <= predictedX + SearchRadius; deltaX++)
            {
                var score = SumOfAbsoluteDifferences(reference, current, left, top, width, height, deltaX, deltaY);
                if (score < bestScore)
                {
                    bestScore = score;
                    bestDeltaX = deltaX;
                    bestDeltaY = deltaY;
                }
            }
        }

        // If the prediction is already best, the hint is returned as it was, keeping any
        // fractional part from earlier refinement and skipping the sub-cell search.
        if (bestDeltaX == predictedX && bestDeltaY == predictedY && zeroScore == bestScore)
        {
            return (hintX, hintY);
        }

        double subpixelX = bestDeltaX;
        double subpixelY = bestDeltaY;
        var subpixelScore = bestScore;
        // Tries the 48 quarter-cell offsets within ±0.75 of the whole-cell winner, whose integer
        // score is the baseline to beat.
        for (var quarterY = -3; quarterY <= 3; quarterY++)
        {
            for (var quarterX = -3; quarterX <= 3; quarterX++)
            {
                if (quarterY == 0 && quarterX == 0)
                {
                    continue;
                }

                var deltaX = bestDeltaX + quarterX * 0.25;
                var deltaY = bestDeltaY + quarterY * 0.25;
                var score = SumOfAbsoluteDifferencesInterpolated(reference, current, left, top, width, height, deltaX, deltaY);
                if (score < subpixelScore)
                {
                    subpixelScore = score;
                    subpixelX = deltaX;
                    subpixelY = deltaY;
                }
            }
        }

        return (subpixelX, subpixelY);
    }

    /// <summary>
    /// Bilinear-samples the current frame at a fractional shift: the floor gives the top-left
    /// source cell and the remainder gives the weights. For example, deltaX -0.5 gives sourceX -1
    /// and weightX 0.5, blending columns left+x-1 and left+x. Pixels whose 2×2 neighbourhood would
    /// leave the grid are skipped and add nothing to the score.
    /// </summary>
    private static long SumOfAbsoluteDifferencesInterpolated(byte[] reference, byte[] current, int left, int top, int width, int height, double deltaX, double deltaY)
    {
        var sourceX = (int)Math.Floor(deltaX);
        var sourceY = (int)Math.Floor(deltaY);
        var weightX = deltaX - sourceX;
        var weightY = deltaY - sourceY;
        long score = 0;
        for (var y = 0; y < height; y++)
        {
            var referenceRow = (top + y) * GridWidth + left;
            var sourceYalpha = top + y + sourceY;
            var sourceYbeta = sourceYalpha + 1;
            if (sourceYalpha < 0 || sourceYbeta >= GridHeight)
            {
                continue;
            }

            for (var x = 0; x < width; x++)
            {
                var sourceXalpha = left + x + sourceX;
                var sourceXbeta = sourceXalpha + 1;
                if (sourceXalpha < 0 || sourceXbeta >= GridWidth)
                {
                    continue;
                }

                var upper = current[sourceYalpha * GridWidth + sourceXalpha] + (current[sourceYalpha * GridWidth + sourceXbeta] - current[sourceYalpha * GridWidth + sourceXalpha]) * weightX;
                var lower = current[sourceYbeta * GridWidth + sourceXalpha] + (current[sourceYbeta * GridWidth + sourceXbeta] - current[sourceYbeta * GridWidth + sourceXalpha]) * weightX;
                var interpolated = upper + (lower - upper) * weightY;
                score += (long)Math.Abs(reference[referenceRow + x] - interpolated);
            }
        }

        return score;
    }

    /// <summary>
    /// Sum of absolute gray differences between the region in reference and the same region moved
    /// by deltaX, deltaY in current; no bounds are checked here, so callers keep the moved region
    /// inside the grid.
    /// </summary>
    private static long SumOfAbsoluteDifferences(byte[] reference, byte[] current, int left, int top, int width, int height, int deltaX, int deltaY)
    {
        long score = 0;
        for (var y = 0; y < height; y++)
        {
            var referenceRow = (top + y) * GridWidth + left;
            var currentRow = (top + y + deltaY) * GridWidth + left + deltaX;
            for (var x = 0; x < width; x++)
            {
                score += Math.Abs(reference[referenceRow + x] - current[currentRow + x]);
            }
        }

        return score;
    }

    /// <summary>
    /// Converts stroke points given as 0–1 fractions of the frame into a region in grid cells. The
    /// bounding box, at least 16 cells each way, grows on every side by half its size plus
    /// SearchRadius. It is then capped to the grid minus the margins and moved inside them.
    /// Example: x from 0.4 to 0.5 spans cells 64–80 (width 16); expandX is 14, giving left 50 and
    /// width 44. With no points, the whole grid is returned and EstimateShift clamps it.
    /// </summary>
    public static Rect ResolveRegion(IReadOnlyList<Point> normalizedStrokePoints)
    {
        if (normalizedStrokePoints.Count == 0)
        {
            return new Rect(0, 0, GridWidth, GridHeight);
        }

        var left = double.MaxValue;
        var top = double.MaxValue;
        var right = double.MinValue;
        var bottom = double.MinValue;
        foreach (var point in normalizedStrokePoints)
        {
            left = Math.Min(left, point.X);
            top = Math.Min(top, point.Y);
            right = Math.Max(right, point.X);
            bottom = Math.Max(bottom, point.Y);
        }

        const double cellWidth = GridWidth;
        const double cellHeight = GridHeight;
        var cellLeft = left * cellWidth;
        var cellTop = top * cellHeight;
        var cellWidthActual = Math.Max(16, (right - left) * cellWidth);
        var cellHeightActual = Math.Max(16, (bottom - top) * cellHeight);
        var expandX = cellWidthActual * 0.5 + SearchRadius;
        var expandY = cellHeightActual * 0.5 + SearchRadius;
        cellLeft -= expandX;
        cellTop -= expandY;
        cellWidthActual += expandX * 2;
        cellHeightActual += expandY * 2;
        cellWidthActual = Math.Min(cellWidthActual, GridWidth - SearchRadius * 2);
        cellHeightActual = Math.Min(cellHeightActual, GridHeight - SearchRadius * 2);
        cellLeft = Math.Clamp(cellLeft, SearchRadius, GridWidth - cellWidthActual - SearchRadius);
        cellTop = Math.Clamp(cellTop, SearchRadius, GridHeight - cellHeightActual - SearchRadius);
        return new Rect(cellLeft, cellTop, cellWidthActual, cellHeightActual);
    }

    /// <summary>
    /// Builds nested if(lt(t,…)) terms that interpolate linearly, in pixels, between consecutive
    /// samples, with times shifted by startSeconds. It is built from the last sample backwards, so
    /// the innermost branch is the final constant. Samples (0 s, 0) and (1 s, 0.1) with
    /// pixelsPerUnit 100, start 2 and horizontal give if(lt(t,3),0+(10)*(t-2)/1,10) before
    /// escaping. No samples or an invalid scale give the constant 0.
    /// </summary>
    public static string BuildOffsetExpression(IReadOnlyList<VideoEditorPenTrackSample> samples, double startSeconds, double pixelsPerUnit, bool vertical)
    {
        if (samples.Count == 0 || !double.IsFinite(pixelsPerUnit) || pixelsPerUnit <= 0)
        {
            return "0";
        }

        var times = new double[samples.Count];
        var values = new double[samples.Count];
        for (var index = 0; index < samples.Count; index++)
        {
            times[index] = startSeconds + Math.Max(0, samples[index].Seconds);
            // Rounded to hundredths of a pixel; invariant-culture formatting keeps a dot as the
            // decimal separator inside the expression.
            values[index] = Math.Round((vertical ? samples[index].OffsetY : samples[index].OffsetX) * pixelsPerUnit, 2);
        }

        var expression = values[^1].ToString("0.##", CultureInfo.InvariantCulture);
        for (var index = samples.Count - 2; index >= 0; index--)
        {
            var timeFrom = times[index].ToString("0.###", CultureInfo.InvariantCulture);
            var timeTo = times[index + 1].ToString("0.###", CultureInfo.InvariantCulture);
            var valueFrom = values[index].ToString("0.##", CultureInfo.InvariantCulture);
            var delta = (values[index + 1] - values[index]).ToString("0.##", CultureInfo.InvariantCulture);
            // The 1 ms floor keeps duplicate sample times from dividing by zero.
            var duration = Math.Max(0.001, times[index + 1] - times[index]).ToString("0.###", CultureInfo.InvariantCulture);
            expression = $"if(lt(t,{timeTo}),{valueFrom}+({delta})*(t-{timeFrom})/{duration},{expression})";
        }

        return EscapeFilterExpression(expression);
    }

    /// <summary>
    /// Backslash-escapes commas so FFmpeg does not read them as separators between filters.
    /// </summary>
    public static string EscapeFilterExpression(string expression) =>
        expression.Replace(",", "\\,", StringComparison.Ordinal);

    /// <summary>
    /// Runs FFmpeg to write raw gray frames of GridWidth×GridHeight at SamplesPerSecond to standard
    /// output, collecting one array per frame. The filter scales the video to fit
    /// frameWidth×frameHeight times frameScale, rounded to an even size plus 2. It then crops the
    /// centre to at most frameWidth×frameHeight and scales that crop down to the grid.
    /// </summary>
    private static async Task<List<byte[]>> ReadGridFramesAsync(string ffmpegPath, string sourcePath, double trimStartSeconds, double frameScale, int frameWidth, int frameHeight, double startSeconds, double durationSeconds, CancellationToken cancellationToken)
    {
        // A non-finite scale falls back to 1; others are limited to 0.05–20.
        var safeFrameScale = double.IsFinite(frameScale) ? Math.Clamp(frameScale, 0.05, 20) : 1;
        var resolvedFrameScale = "min(" + frameWidth.ToString(CultureInfo.InvariantCulture) + "/iw\\," + frameHeight.ToString(CultureInfo.InvariantCulture) + "/ih)*" + safeFrameScale.ToString("0.#####", CultureInfo.InvariantCulture);
        var filter = "scale=w='trunc(iw*" + resolvedFrameScale + "/2)*2+2':h='trunc(ih*" + resolvedFrameScale + "/2)*2+2':flags=bilinear,crop=w='min(" + frameWidth.ToString(CultureInfo.InvariantCulture) + "\\,iw)':h='min(" + frameHeight.ToString(CultureInfo.InvariantCulture) + "\\,ih)':x='(iw-ow)/2':y='(ih-oh)/2',scale=" + GridWidth.ToString(CultureInfo.InvariantCulture) + ":" + GridHeight.ToString(CultureInfo.InvariantCulture) + ",format=gray";
        // The start is clamped at 0 and passed before -i, so FFmpeg seeks on the input.
        var startArgument = Math.Max(0, trimStartSeconds + startSeconds).ToString("0.###", CultureInfo.InvariantCulture);
        var durationArgument = (durationSeconds + 0.2).ToString("0.###", CultureInfo.InvariantCulture);
        var processStartInfo = new ProcessStartInfo(ffmpegPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (var argument in new[] { "-hide_banner", "-loglevel", "error", "-ss", startArgument, "-t", durationArgument, "-i", sourcePath, "-vf", filter + ",fps=" + SamplesPerSecond.ToString(CultureInfo.InvariantCulture), "-f", "rawvideo", "-pix_fmt", "gray", "-" })
        {
            processStartInfo.ArgumentList.Add(argument);
        }

        using var process = Process.Start(processStartInfo);
        if (process is null)
        {
            return new List<byte[]>();
        }

        // Drains standard error asynchronously so a full error pipe cannot stall FFmpeg while
        // standard output is read; the lines are discarded.
        process.BeginErrorReadLine();

        const int frameSize = GridWidth * GridHeight;
        var frames = new List<byte[]>();
        var buffer = new byte[frameSize];
        try
        {
            var output = process.StandardOutput.BaseStream;
            // Cancellation between frames returns what was read so far; cancellation during a read
            // throws and is rethrown.
            while (!cancellationToken.IsCancellationRequested)
            {
                var read = 0;
                // A frame can arrive over several reads; this loop fills exactly one frame or
                // stops at end of stream.
                while (read < frameSize)
                {
                    var current = await output.ReadAsync(buffer.AsMemory(read, frameSize - read), cancellationToken).ConfigureAwait(false);
                    if (current == 0)
                    {
                        break;
                    }

                    read += current;
                }

                // A trailing partial frame is dropped.
                if (read < frameSize)
                {
                    break;
                }

                // Cloned because buffer is reused for the next frame.
                frames.Add((byte[])buffer.Clone());
            }

            return frames;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        finally
        {
            // Kills the FFmpeg process tree if it is still running, as after cancellation; an
            // InvalidOperationException when there is no process to inspect is ignored.
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(true);
                }
            }
            catch (InvalidOperationException)
            {
            }
        }
    }
}
