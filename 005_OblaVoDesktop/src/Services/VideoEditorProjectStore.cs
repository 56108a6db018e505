/*
 * Keeps an editor snapshot as a compact JSON sidecar whose name depends only on the set of source
 * videos. ResolvePath chooses the folder and file name; TrySave, TryLoad and Delete then act on
 * that path. For the I/O and JSON errors they handle, they report failure by returning false or
 * null, or by doing nothing, instead of throwing.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using OblaVo.Desktop.ViewModels;

namespace OblaVo.Desktop.Services;

/// <summary>
/// Stores editor sidecars beside the captured video, named after a short hash of the
/// normalized source paths so the same set of sources maps to the same file.
/// </summary>
public sealed class VideoEditorProjectStore
{
    public const string FilePrefix = "edicao-";
    public const string FileSuffix = "-oblavo.json";

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false
    };

    private static readonly UTF8Encoding Utf8NoBom = new(false);

    /// <summary>
    /// Uses procedureFolder when it exists, otherwise the first source directory that exists, and
    /// null if neither does. The hash covers normalized, ordinally sorted paths joined with '|', so
    /// the same sources in any order or letter case give the same file. With no non-blank source,
    /// the fixed "sem-video" part is used.
    /// </summary>
    public string? ResolvePath(string? procedureFolder, IReadOnlyList<string?> sourcePaths)
    {
        var folder = !string.IsNullOrWhiteSpace(procedureFolder) && Directory.Exists(procedureFolder)
            ? procedureFolder
            : sourcePaths.Select(Path.GetDirectoryName).FirstOrDefault(directory => !string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory));
        if (string.IsNullOrWhiteSpace(folder))
        {
            return null;
        }

        var sources = sourcePaths.Where(path => !string.IsNullOrWhiteSpace(path)).Select(path => Normalize(path!)).OrderBy(path => path, StringComparer.Ordinal).ToArray();
        var hash = sources.Length == 0 ? "sem-video" : ShortHash(string.Join('|', sources));
        return Path.Combine(folder, FilePrefix + hash + FileSuffix);
    }

    private static string Normalize(string path)
    {
        try
        {
            // Full, lower-cased paths make relative and differently cased spellings of one file
            // hash alike; a path that cannot be resolved is only lower-cased.
            return Path.GetFullPath(path).ToLowerInvariant();
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return path.ToLowerInvariant();
        }
    }

    /// <summary>
    /// Keeps the first 8 hex characters (32 bits) of the SHA-256 digest, lower-cased.
    /// </summary>
    private static string ShortHash(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).Substring(0, 8).ToLowerInvariant();

    public bool Exists(string? path) => !string.IsNullOrWhiteSpace(path) && File.Exists(path);

    public bool TrySave(string? path, VideoEditorViewModel.VideoEditorSnapshot? snapshot)
    {
        if (string.IsNullOrWhiteSpace(path) || snapshot is null)
        {
            return false;
        }

        try
        {
            var json = JsonSerializer.Serialize(snapshot, SerializerOptions);
            var temp = path + ".tmp";
            // Writes a .tmp file and moves it over the target, so an existing sidecar is replaced
            // only after the new text is fully written.
            File.WriteAllText(temp, json, Utf8NoBom);
            File.Move(temp, path, true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException or JsonException)
        {
            return false;
        }
    }

    public VideoEditorViewModel.VideoEditorSnapshot? TryLoad(string? path)
    {
        if (!Exists(path))
        {
            return null;
        }

        try
        {
            var json = File.ReadAllText(path!, Utf8NoBom);
            // An empty or whitespace-only file counts as no snapshot.
            return string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<VideoEditorViewModel.VideoEditorSnapshot>(json, SerializerOptions);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException or JsonException)
        {
            return null;
        }
    }

    public void Delete(string? path)
    {
        try
        {
            if (Exists(path))
            {
                // A failed delete is ignored.
                File.Delete(path!);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
