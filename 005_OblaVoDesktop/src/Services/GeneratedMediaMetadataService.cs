using System.Text;
using OblaVo.Capture.Contracts;

namespace OblaVo.Desktop.Services;

/// <summary>
/// Writes the procedure's metadata into a media file the desktop produced (edited video, extracted
/// frame). Failures are swallowed: the file stays as it was and is still registered.
/// </summary>
internal static class GeneratedMediaMetadataService
{
    public static async Task<bool> TryWriteVideoMetadataAsync(string path, CaptureMediaMetadata metadata, CancellationToken cancellationToken)
    {
        if (!CaptureMediaMetadataFormatter.HasAnyValue(metadata) || !File.Exists(path)) return false;
        var folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        var metaFile = Path.Combine(Path.GetTempPath(), "oblavo-meta-" + Guid.NewGuid().ToString("N") + ".txt");
        var temp = Path.Combine(folder, "." + Guid.NewGuid().ToString("N") + Path.GetExtension(path));
        try
        {
            await File.WriteAllTextAsync(metaFile, CaptureMediaMetadataFormatter.CreateFfmpegMetadataText(metadata), new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
            var (code, _, _) = await FfmpegVideoEditorExportService.RunAsync(FfmpegVideoEditorExportService.ResolveFfmpegPath(),
                ["-hide_banner", "-y", "-loglevel", "error", "-i", path, "-f", "ffmetadata", "-i", metaFile,
                 "-map", "0", "-map_metadata", "1", "-c", "copy", "-movflags", "+faststart", temp], null, cancellationToken).ConfigureAwait(false);
            if (code != 0 || !File.Exists(temp) || new FileInfo(temp).Length == 0) return false;
            File.Move(temp, path, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
        finally
        {
            TryDelete(metaFile);
            TryDelete(temp);
        }
    }

    public static async Task<bool> TryWriteJpegMetadataAsync(string path, CaptureMediaMetadata metadata, CancellationToken cancellationToken)
    {
        try
        {
            var jpeg = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
            var updated = CaptureMediaMetadataFormatter.AddJpegCommentSegment(jpeg, metadata, out var written);
            if (written) await File.WriteAllBytesAsync(path, updated, cancellationToken).ConfigureAwait(false);
            return written;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidDataException)
        {
            return false;
        }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
