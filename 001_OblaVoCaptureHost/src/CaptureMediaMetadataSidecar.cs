/*
 * Writes capture metadata to a temporary FFmpeg metadata file and later removes it. Creation
 * returns null when there is nothing to write, or when any of the listed file-system exceptions
 * occurs, so callers can go on without the file. The caller owns the returned path and is expected
 * to pass it to DeleteQuietly. Deletion and hiding are best-effort and ignore the same exception
 * types.
 */
using OblaVo.Capture.Contracts;

namespace OblaVo.CaptureHost;

internal static class CaptureMediaMetadataSidecar
{
    public static string? TryCreateFfmpegMetadataFile(CaptureMediaMetadata metadata, string outputDirectory)
    {
        // Returns null without touching the disk when the metadata holds no values.
        if (!CaptureMediaMetadataFormatter.HasAnyValue(metadata))
        {
            return null;
        }
        try
        {
            var directory = Path.Combine(Path.GetTempPath(), "OblaVoCaptureMetadata");
            Directory.CreateDirectory(directory);
            // A fresh GUID in "N" format (32 hex digits) gives each call its own file, so
            // concurrent captures never share a file.
            var path = Path.Combine(
                directory,
                $".oblavo-metadata-{Guid.NewGuid():N}.ffmetadata");
            // UTF8Encoding(false) writes no byte-order mark, so the file begins directly with the
            // formatter's text.
            File.WriteAllText(path, CaptureMediaMetadataFormatter.CreateFfmpegMetadataText(metadata), new System.Text.UTF8Encoding(false));
            TryHide(path);
            return path;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or System.Security.SecurityException
            or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Accepts null or blank paths, which is what a failed TryCreateFfmpegMetadataFile returns.
    /// </summary>
    public static void DeleteQuietly(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or System.Security.SecurityException
            or ArgumentException or NotSupportedException)
        {
        }
    }

    /// <summary>
    /// Adds the Hidden and Temporary attributes while keeping the attributes the file already has.
    /// </summary>
    private static void TryHide(string path)
    {
        try
        {
            File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden | FileAttributes.Temporary);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or System.Security.SecurityException
            or ArgumentException or NotSupportedException)
        {
        }
    }
}
