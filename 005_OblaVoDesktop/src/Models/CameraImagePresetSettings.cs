/*
 * Holds saved camera image adjustments for one device and resolution. DeviceKey is kept next to
 * the raw id and name, and SavedUtc is stamped in UTC when the object is constructed.
 */
using OblaVo.Capture.Contracts;

namespace OblaVo.Desktop.Models;

public sealed class CameraImagePresetSettings
{
    public string DeviceKey { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string Resolution { get; set; } = "Automático";
    public CameraImageAdjustmentValues Adjustments { get; set; } = new();
    public DateTimeOffset SavedUtc { get; set; } = DateTimeOffset.UtcNow;
}
