/*
 * Chooses the codec, bitrate, CRF and resolution tier for a recording. Select takes the tier from
 * the frame size and the quality values from RecordingQualityPolicy. It returns an H.264 profile
 * only when the OpenH264 library file sits in the app base directory; otherwise, or when "mp4v" is
 * requested, it returns an MP4V profile. LegacyFallback turns a failed profile into MP4V with the
 * same tier and quality numbers. The availability check also prepends the app directory to the
 * process PATH once, under a lock.
 */
using System.Globalization;
using OblaVo.Capture.Contracts;
using OpenCvSharp;

namespace OblaVo.CaptureHost;

internal sealed record RecordingCompressionProfile(
    string Tier,
    string QualityPreset,
    int BitrateKbps,
    int Crf,
    string FourCc,
    string CodecName,
    string DisplayName,
    bool IsFallback)
{
    /// <summary>
    /// The peak rate equals the target bitrate and the buffer is twice that, so 8000 kbps gives
    /// maxrate 8000 and bufsize 16000.
    /// </summary>
    public int MaxRateKbps => BitrateKbps;

    public int BufferSizeKbps => BitrateKbps * 2;

    /// <summary>
    /// Invariant culture keeps the numbers in this trace text the same under any system locale.
    /// </summary>
    public string TraceDetail => string.Create(
        CultureInfo.InvariantCulture,
        $"tier={Tier}; preset={QualityPreset}; crf={Crf}; maxrateKbps={MaxRateKbps}; bufsizeKbps={BufferSizeKbps}; fourcc={FourCc}; codec={CodecName}; fallback={IsFallback}");
}

internal static class RecordingCompressionPolicy
{
    public const string AutomaticCodec = "auto";
    public const string LegacyMp4vCodec = "mp4v";
    public const string H264FourCc = "avc1";
    private const string OpenH264FileName = "openh264-1.8.0-win64.dll";
    private static readonly object NativePathGate = new();
    /// <summary>
    /// Guarded by NativePathGate and set once per process after the PATH check has run.
    /// </summary>
    private static bool _nativePathConfigured;

    /// <summary>
    /// After trimming and lowercasing, only "auto" and "mp4v" are accepted, so " MP4V " passes.
    /// Null or blank input normalizes to empty and is rejected.
    /// </summary>
    public static bool IsSupportedCodecMode(string? codec)
    {
        string normalized = NormalizeCodecMode(codec);
        return string.Equals(normalized, AutomaticCodec, StringComparison.Ordinal)
            || string.Equals(normalized, LegacyMp4vCodec, StringComparison.Ordinal);
    }

    public static string NormalizeCodecMode(string? codec) =>
        string.IsNullOrWhiteSpace(codec) ? string.Empty : codec.Trim().ToLowerInvariant();

    public static RecordingCompressionProfile Select(
        string? codecMode,
        int width,
        int height,
        string? qualityPreset)
    {
        string tier = SelectTier(width, height);
        string quality = RecordingQualityPolicy.Normalize(qualityPreset);
        int bitrate = RecordingQualityPolicy.SelectVideoBitrateKbps(quality, width, height);
        int crf = RecordingQualityPolicy.SelectVideoCrf(quality);
        // This is an exact ordinal match, so only lowercase "mp4v" selects MP4V here; any other
        // value, including "auto", goes on to the H.264 check.
        if (string.Equals(codecMode, LegacyMp4vCodec, StringComparison.Ordinal))
        {
            return Legacy(tier, quality, bitrate, crf, isFallback: false);
        }

        if (!IsOpenH264Available())
        {
            // isFallback marks that H.264 was the target but the library file was not found.
            return Legacy(tier, quality, bitrate, crf, isFallback: true);
        }

        return new RecordingCompressionProfile(
            Tier: tier,
            QualityPreset: quality,
            BitrateKbps: bitrate,
            Crf: crf,
            FourCc: H264FourCc,
            CodecName: "H.264",
            DisplayName: $"{tier} - H.264 {quality} (qualidade inteligente)",
            IsFallback: false);
    }

    /// <summary>
    /// Keeps the failed profile's tier, preset, bitrate and CRF and swaps only the codec, marking
    /// the result as a fallback.
    /// </summary>
    public static RecordingCompressionProfile LegacyFallback(RecordingCompressionProfile failed) =>
        Legacy(
            failed.Tier,
            failed.QualityPreset,
            failed.BitrateKbps,
            failed.Crf,
            isFallback: true);

    private static RecordingCompressionProfile Legacy(
        string tier,
        string qualityPreset,
        int bitrateKbps,
        int crf,
        bool isFallback) =>
        new(
            tier,
            qualityPreset,
            bitrateKbps,
            crf,
            LegacyMp4vCodec,
            "MP4V",
            $"{tier} - MP4V compatibilidade ({qualityPreset})",
            isFallback);

    /// <summary>
    /// Uses the long and short sides, so orientation does not matter: 1920x1080 and 1080x1920 are
    /// both "Full HD". Either side alone can qualify, so 2560x1080 is "2K".
    /// </summary>
    private static string SelectTier(int width, int height)
    {
        int longSide = Math.Max(width, height);
        int shortSide = Math.Min(width, height);
        if (longSide >= 3840 || shortSide >= 2160) return "4K";
        if (longSide >= 2560 || shortSide >= 1440) return "2K";
        if (longSide >= 1920 || shortSide >= 1080) return "Full HD";
        if (longSide >= 1280 || shortSide >= 720) return "HD";
        return "SD";
    }

    private static bool IsOpenH264Available()
    {
        string directory = AppContext.BaseDirectory;
        // Only the file's existence is checked; the library itself is not loaded here.
        if (!File.Exists(Path.Combine(directory, OpenH264FileName))) return false;
        EnsureNativeSearchPath(directory);
        return true;
    }

    private static void EnsureNativeSearchPath(string directory)
    {
        lock (NativePathGate)
        {
            if (_nativePathConfigured) return;
            // Full paths without trailing separators let the entry match PATH items written with
            // or without a trailing slash.
            string fullDirectory = Path.GetFullPath(directory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string existing = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            bool alreadyPresent = existing.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                .Select(item => Path.GetFullPath(item).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                .Any(item => string.Equals(item, fullDirectory, StringComparison.OrdinalIgnoreCase));
            if (!alreadyPresent)
            {
                // Prepending puts the app directory ahead of every other PATH entry in the search
                // order.
                Environment.SetEnvironmentVariable(
                    "PATH",
                    fullDirectory + Path.PathSeparator + existing);
            }
            // Set even when the directory was already present, so later calls skip the scan.
            _nativePathConfigured = true;
        }
    }
}
