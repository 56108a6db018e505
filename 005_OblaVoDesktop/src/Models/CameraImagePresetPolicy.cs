/*
 * Builds a text key that identifies a camera image preset from a device id, device name and
 * resolution. Each part is trimmed and upper-cased, so matching ignores case and surrounding
 * spaces.
 */
namespace OblaVo.Desktop.Models;

public static class CameraImagePresetPolicy
{
    public static string BuildKey(CaptureDeviceOption device, string resolution)
    {
        ArgumentNullException.ThrowIfNull(device);
        return BuildKey(device.Id, device.Name, resolution);
    }

    public static string BuildKey(string deviceId, string deviceName, string resolution)
    {
        var id = NormalizePart(deviceId);
        var name = NormalizePart(deviceName);
        // A blank resolution becomes "Automático". For example, (" cam1 ", "Webcam", "") gives
        // "CAM1|WEBCAM|AUTOMÁTICO".
        var resolucaoNormalizada = NormalizePart(string.IsNullOrWhiteSpace(resolution) ? "Automático" : resolution);
        return string.Join('|', id, name, resolucaoNormalizada);
    }

    private static string NormalizePart(string value)
    {
        // Blank parts become "-", so an empty part still keeps its own slot between the
        // separators.
        return string.IsNullOrWhiteSpace(value) ? "-" : value.Trim().ToUpperInvariant();
    }
}
