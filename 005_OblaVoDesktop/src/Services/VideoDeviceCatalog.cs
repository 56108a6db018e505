/*
 * Turns DirectShow video devices into capture options for a picker. Devices with a negative index
 * are dropped. Likely capture cards come first, other devices next and likely integrated cameras
 * last, with the DirectShow index breaking ties. Each option's id is the index as an invariant
 * string. Its label is the trimmed friendly name or a numbered fallback, and its description says
 * whether the device looks USB-attached.
 */
using System.Globalization;
using System.Linq;
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

internal static class VideoDeviceCatalog
{
    public static IReadOnlyList<CaptureDeviceOption> Create(IEnumerable<DirectShowVideoDevice> devices)
    {
        ArgumentNullException.ThrowIfNull(devices);

        // Example: index 0 integrated camera, 1 capture card, 2 unknown orders as 1, 2, 0. An
        // unnamed index 2 is labelled "Fonte de vídeo 3", since the label numbers from one.
        return devices
            .Where(device => device.DirectShowIndex >= 0)
            .OrderBy(DeviceSelectionPriority)
            .ThenBy(device => device.DirectShowIndex)
            .Select(device => new CaptureDeviceOption(
                device.DirectShowIndex.ToString(CultureInfo.InvariantCulture),
                string.IsNullOrWhiteSpace(device.FriendlyName)
                    ? $"Fonte de vídeo {device.DirectShowIndex + 1}"
                    : device.FriendlyName.Trim(),
                BuildDescription(device)))
            .ToArray();
    }

    private static bool IsUsbIdentifier(string identifier)
    {
        if (string.IsNullOrWhiteSpace(identifier))
        {
            return false;
        }

        // Matches "usb" followed by '#', '\' or '/' anywhere in the identifier, ignoring case.
        return identifier.Contains("usb#", StringComparison.OrdinalIgnoreCase) ||
               identifier.Contains("usb\\", StringComparison.OrdinalIgnoreCase) ||
               identifier.Contains("usb/", StringComparison.OrdinalIgnoreCase);
    }

    private static string BuildDescription(DirectShowVideoDevice device)
    {
        var transport = IsUsbIdentifier(device.DevicePath) || IsUsbIdentifier(device.MonikerName)
            ? "Fonte USB conectada"
            : "Fonte de vídeo do Windows";

        return $"{transport} — índice DirectShow {device.DirectShowIndex}";
    }

    private static int DeviceSelectionPriority(DirectShowVideoDevice device)
    {
        // The temporary option exists only for the policy checks. Its description joins path and
        // moniker so both are inspected, and it uses the raw friendly name, not the trimmed or
        // fallback label.
        var option = new CaptureDeviceOption(
            device.DirectShowIndex.ToString(global::System.Globalization.CultureInfo.InvariantCulture),
            device.FriendlyName,
            device.DevicePath + " " + device.MonikerName
        );

        // The capture-card test is checked first, so a device matching both tests ranks as a
        // capture card.
        if (CaptureDeviceSelectionPolicy.IsLikelyCaptureCard(option)) return 0;
        if (CaptureDeviceSelectionPolicy.IsLikelyIntegratedCamera(option)) return 2;

        return 1;
    }
}
