/*
 * Picks the video source for capture from the devices listed. Ids are trimmed and compared
 * ordinally against three fixed ids. Ranking comes from keywords in each device's name and
 * description: 0 for capture-card text, 1 for unknown devices and 2 for built-in camera text.
 * SelectPreferred and ShouldReplaceWithPreferred use that ranking, while SelectForLiveStreaming
 * only uses a saved id or the configured network model. No state is kept between calls.
 */
using System.Globalization;

namespace OblaVo.Desktop.Models;

internal static class CaptureDeviceSelectionPolicy
{
    /// <summary>
    /// Fixed ids for the two network camera models. SelectForLiveStreaming and OblaVoCameraModel
    /// both map POV and DENTALPRO to these, so all three must stay aligned.
    /// </summary>
    public const string OblaVoPovDeviceId = "20000";
    public const string OblaVoDentalProDeviceId = "20001";
    public const string TestCameraDeviceId = "10000";

    public static bool IsOblaVoCameraId(string? deviceId)
    {
        var normalized = (deviceId ?? string.Empty).Trim();
        return string.Equals(normalized, OblaVoPovDeviceId, StringComparison.Ordinal) ||
            string.Equals(normalized, OblaVoDentalProDeviceId, StringComparison.Ordinal);
    }

    /// <summary>
    /// A câmera de teste pertence ao caminho interno/USB com suporte nativo de exposição.
    /// Não representa o play externo OblaVo POV/DentalPro.
    /// </summary>
    public static bool IsTestCameraId(string? deviceId) =>
        string.Equals((deviceId ?? string.Empty).Trim(), TestCameraDeviceId, StringComparison.Ordinal);

    /// <summary>
    /// Returns an empty string for null or any other id.
    /// </summary>
    public static string OblaVoCameraModel(string? deviceId)
    {
        var normalized = (deviceId ?? string.Empty).Trim();
        if (string.Equals(normalized, OblaVoPovDeviceId, StringComparison.Ordinal))
            return "POV";

        return string.Equals(normalized, OblaVoDentalProDeviceId, StringComparison.Ordinal)
            ? "DENTALPRO"
            : string.Empty;
    }

    /// <summary>
    /// Checks in this order: the device whose id equals requestedId exactly, then the test camera,
    /// then the best-ranked device. It returns null only for an empty list, and an unmatched
    /// requestedId counts as no request.
    /// </summary>
    public static CaptureDeviceOption? SelectPreferred(
        IEnumerable<CaptureDeviceOption> devices,
        string? requestedId = null)
    {
        ArgumentNullException.ThrowIfNull(devices);

        var available = devices.ToArray();
        if (available.Length == 0)
            return null;

        var requested = string.IsNullOrWhiteSpace(requestedId)
            ? null
            : available.FirstOrDefault(device => string.Equals(device.Id, requestedId, StringComparison.Ordinal));
        // Ties on priority are broken by numeric id and then by name, ignoring case. For example,
        // a capture card with id "3" beats an unknown device with id "0", because priority 0 sorts
        // before 1.
        var fallback = available
            .OrderBy(DevicePriority)
            .ThenBy(DeviceIndex)
            .ThenBy(device => device.Name, StringComparer.OrdinalIgnoreCase)
            .First();
        // Without a matching request, the test camera wins even over a capture card.
        if (requested is null)
            return available.FirstOrDefault(device => string.Equals(device.Id, TestCameraDeviceId, StringComparison.Ordinal)) ?? fallback;

        return requested;
    }

    /// <summary>
    /// Não escolhe a placa apenas pelo primeiro item da enumeração. Sem referência salva, usa o
    /// modelo configurado na transmissão do aplicativo OblaVo Mobile.
    /// </summary>
    public static CaptureDeviceOption? SelectForLiveStreaming(
        IEnumerable<CaptureDeviceOption> sources,
        string? savedDeviceId,
        string? networkCameraModel,
        bool hasNetworkCameraUrl)
    {
        ArgumentNullException.ThrowIfNull(sources);

        var available = sources.ToArray();
        if (available.Length == 0)
            return null;

        // A saved id is final. If it is set but absent, the result is null instead of falling
        // through to the model lookup.
        var saved = (savedDeviceId ?? string.Empty).Trim();
        if (saved.Length > 0)
        {
            return available.FirstOrDefault(device => string.Equals(device.Id, saved, StringComparison.Ordinal));
        }

        if (!hasNetworkCameraUrl)
            return null;

        // Upper-casing makes the model match case-insensitive, so " pov " selects id 20000 and any
        // other model gives null.
        var cameraId = (networkCameraModel ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "POV" => OblaVoPovDeviceId,
            "DENTALPRO" => OblaVoDentalProDeviceId,
            _ => string.Empty
        };
        return cameraId.Length == 0
            ? null
            : available.FirstOrDefault(device => string.Equals(device.Id, cameraId, StringComparison.Ordinal));
    }

    /// <summary>
    /// Eleva uma fonte recém-detectada apenas quando ela é um dispositivo de captura
    /// sabidamente preferível e a fonte atual parece uma câmera integrada.
    /// </summary>
    public static bool ShouldReplaceWithPreferred(
        CaptureDeviceOption current,
        CaptureDeviceOption preferred)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(preferred);

        // Because DevicePriority tests capture-card keywords first, a current device matching both
        // keyword lists ranks 0 and is never replaced.
        return !string.Equals(current.Id, preferred.Id, StringComparison.Ordinal)
            && IsLikelyIntegratedCamera(current)
            && DevicePriority(preferred) < DevicePriority(current);
    }

    public static bool IsLikelyIntegratedCamera(CaptureDeviceOption device)
    {
        // The test camera id never counts as built-in, even if its name contains a listed word.
        return !IsTestCameraId(device.Id) &&
            ContainsAny(DeviceText(device), "webcam", "web cam", "hd webcam", "hd web cam",
                "integrated camera", "integrated webcam", "built-in camera", "built in camera",
                "internal camera", "camera integrada", "câmera integrada", "camera interna",
                "câmera interna", "facetime", "truevision", "wide vision");
    }

    public static bool IsLikelyCaptureCard(CaptureDeviceOption device)
    {
        return ContainsAny(DeviceText(device), "ezcap", "oblavo usb", "cam link", "hdmi",
            "capture", "captura", "usb video", "uvc video", "video capture", "video grabber",
            "grabber", "vid_534d&pid_2109", "vid_534d");
    }

    /// <summary>
    /// Lower is better. Capture-card text is tested first, so a name matching both lists gets 0.
    /// </summary>
    public static int DevicePriority(CaptureDeviceOption device)
    {
        if (IsLikelyCaptureCard(device))
            return 0;
        if (IsLikelyIntegratedCamera(device))
            return 2;

        return 1;
    }

    /// <summary>
    /// Sorts "2" before "10", unlike string order. Unparsable ids go last.
    /// </summary>
    private static int DeviceIndex(CaptureDeviceOption device) =>
        int.TryParse(device.Id, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index)
            ? index
            : int.MaxValue;

    private static string DeviceText(CaptureDeviceOption device) =>
        $"{device.Name} {device.Description}";

    private static bool ContainsAny(string text, params string[] needles)
    {
        foreach (var needle in needles)
        {
            if (text.Contains(needle, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }
}
