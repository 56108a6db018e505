/*
 * Picks the audio input to record with a video capture device, from a stored audio id and the list
 * of available audio device names. Resolve returns "none" as empty and a concrete id as given.
 * Only the automatic id starts matching: first against the video device name, then falling back to
 * microphone-like names or the first candidate. Keyword tables drive both microphone detection and
 * the ranking when several devices qualify.
 */
namespace OblaVo.Desktop.Services;

internal static class CaptureAudioDeviceSelectionPolicy
{
    public const string AutomaticId = "auto";
    public const string NoneId = "none";
    public const string AutomaticDisplayName = "Automático — áudio da placa de captura";
    public const string NoneDisplayName = "Sem áudio (apenas vídeo)";

    /// <summary>
    /// Substrings that mark capture-card audio; they only lift a device to the top rank when a
    /// microphone is not preferred.
    /// </summary>
    private static readonly string[] CaptureCardAudioKeywords =
    [
        "hdmi",
        "line in",
        "line-in",
        "entrada de linha",
        "spdif",
    ];

    /// <summary>
    /// Matched case-insensitively as substrings; the space, parenthesis or dash after "mic" makes
    /// that short keyword need a following separator.
    /// </summary>
    private static readonly string[] MicrophoneKeywords =
    [
        "microfone",
        "microphone",
        "microphon",
        "mic ",
        "mic(",
        "mic-",
    ];

    public static bool IsAutomatic(string? audioDeviceId)
    {
        return string.Equals(
            (audioDeviceId ?? string.Empty).Trim(),
            AutomaticId,
            StringComparison.OrdinalIgnoreCase);
    }

    public static bool LooksLikeMicrophone(string? deviceName)
    {
        if (string.IsNullOrWhiteSpace(deviceName))
        {
            return false;
        }

        return IsLikelyMicrophone(deviceName.Trim());
    }

    public static bool IsNone(string? audioDeviceId)
    {
        var trimmed = (audioDeviceId ?? string.Empty).Trim();
        // A null, blank or whitespace id counts as none, so an unset setting yields no audio
        // rather than automatic selection.
        return trimmed.Length == 0 ||
               string.Equals(trimmed, NoneId, StringComparison.OrdinalIgnoreCase);
    }

    public static string Resolve(
        string? audioDeviceId,
        string? videoDeviceName,
        IReadOnlyList<string> availableAudioDevices)
    {
        var selected = (audioDeviceId ?? string.Empty).Trim();
        if (IsNone(selected))
        {
            return string.Empty;
        }

        // Any other id is treated as a concrete device name and returned trimmed, without checking
        // it against the available list.
        if (!IsAutomatic(selected))
        {
            return selected;
        }

        // Blank entries are dropped, and names differing only in case collapse to their first
        // occurrence, which fixes what candidates[0] is.
        var candidates = (availableAudioDevices ?? Array.Empty<string>())
            .Select(item => (item ?? string.Empty).Trim())
            .Where(item => item.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (candidates.Length == 0)
        {
            return string.Empty;
        }

        var nameMatches = MatchCaptureDevice(videoDeviceName, candidates);
        if (nameMatches.Count == 1)
        {
            return nameMatches[0];
        }

        if (nameMatches.Count > 1)
        {
            return OrderByPreference(nameMatches, preferMicrophone: false)[0];
        }

        // With no name match, for example when no video name is given, a microphone is chosen if
        // one exists; otherwise the first listed device is used.
        var microphones = candidates.Where(IsLikelyMicrophone).ToArray();
        if (microphones.Length == 0)
        {
            return candidates[0];
        }

        return OrderByPreference(microphones, preferMicrophone: true)[0];
    }

    private static List<string> MatchCaptureDevice(string? videoDeviceName, string[] devices)
    {
        var trimmed = (videoDeviceName ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            return new List<string>();
        }

        var stripped = StripIndexPrefix(trimmed);
        // For a video name "2-USB Capture", both "2-USB Capture" and "USB Capture" are tried as
        // substrings of each audio name.
        var candidates = stripped.Length > 0 ? new[] { trimmed, stripped } : new[] { trimmed };

        return devices
            .Where(device => candidates.Any(candidate => device.Contains(candidate, StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    private static string StripIndexPrefix(string deviceName)
    {
        var dash = deviceName.IndexOf('-');
        // A dash at position 0 or as the last character means there is no index prefix to strip.
        if (dash <= 0 || dash + 1 >= deviceName.Length)
        {
            return string.Empty;
        }

        var prefix = deviceName.Substring(0, dash).Trim();
        if (prefix.Length <= 0 || !prefix.All(char.IsDigit))
        {
            return string.Empty;
        }

        return deviceName.Substring(dash + 1).Trim();
    }

    private static bool IsLikelyMicrophone(string deviceName)
    {
        return MicrophoneKeywords.Any(keyword => deviceName.Contains(keyword, StringComparison.OrdinalIgnoreCase));
    }

    private static string[] OrderByPreference(IEnumerable<string> devices, bool preferMicrophone)
    {
        return devices
            .OrderBy(device => Priority(device, preferMicrophone))
            .ThenBy(device => device, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Lower ranks sort first. With preferMicrophone false, capture-card names rank 0, plain names
    /// 1 and microphones 2. With it true, microphones rank 0 and all others 1, and
    /// OrderByPreference breaks ties alphabetically.
    /// </summary>
    private static int Priority(string deviceName, bool preferMicrophone)
    {
        var looksLikeCaptureCard = CaptureCardAudioKeywords.Any(
            keyword => deviceName.Contains(keyword, StringComparison.OrdinalIgnoreCase));

        if (!preferMicrophone && looksLikeCaptureCard)
        {
            return 0;
        }

        if (IsLikelyMicrophone(deviceName))
        {
            return preferMicrophone ? 0 : 2;
        }

        return 1;
    }
}
