/*
 * Records that carry requests to read or apply camera image settings, or to show a device's driver
 * settings, plus the adjustment values they exchange. An adjustment set holds twelve optional
 * integers addressed by string keys. GetValue and WithValue map a trimmed key onto the matching
 * property. Merge overlays another set's non-null values onto this one by walking the key list in
 * CameraImageAdjustmentKeys. A control-info record describes one setting's range, default, current
 * value and automatic or manual support.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace OblaVo.Capture.Contracts;

public sealed record GetCameraImageSettingsCommand : CaptureCommand
{
    public int DeviceIndex { get; init; }

    public string DeviceName { get; init; }
}

public sealed record ApplyCameraImageSettingsCommand : CaptureCommand
{
    public int DeviceIndex { get; init; }

    public string DeviceName { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to an empty set rather than null, so a command built without adjustments still
    /// carries an object.
    /// </summary>
    public CameraImageAdjustmentValues Adjustments { get; init; } = new();
}

public sealed record ShowCameraDriverSettingsCommand : CaptureCommand
{
    public int DeviceIndex { get; init; }

    public string DeviceName { get; init; }

    public long OwnerWindowHandle { get; init; }
}

public sealed record CameraImageAdjustmentValues
{
    /// <summary>
    /// A null value means the setting is unspecified; IsEmpty and Merge both treat null as absent
    /// rather than as a value to apply.
    /// </summary>
    public int? Brightness { get; init; }

    public int? Contrast { get; init; }

    public int? Hue { get; init; }

    public int? Saturation { get; init; }

    public int? Sharpness { get; init; }

    public int? Gamma { get; init; }

    public int? WhiteBalance { get; init; }

    public int? BacklightCompensation { get; init; }

    public int? Gain { get; init; }

    public int? Exposure { get; init; }

    public int? Focus { get; init; }

    public int? Zoom { get; init; }

    /// <summary>
    /// JsonIgnore keeps this derived flag out of serialized payloads. It is true only when all
    /// twelve settings are null.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty =>
        Brightness is null &&
        Contrast is null &&
        Hue is null &&
        Saturation is null &&
        Sharpness is null &&
        Gamma is null &&
        WhiteBalance is null &&
        BacklightCompensation is null &&
        Gain is null &&
        Exposure is null &&
        Focus is null &&
        Zoom is null;

    /// <summary>
    /// Keys are trimmed but matched case-sensitively, so " gain " finds Gain while "Gain" or an
    /// unknown key yields null. That null cannot be told apart from an unset value.
    /// </summary>
    public int? GetValue(string key) =>
        NormalizeKey(key) switch
        {
            "brightness" => Brightness,
            "contrast" => Contrast,
            "hue" => Hue,
            "saturation" => Saturation,
            "sharpness" => Sharpness,
            "gamma" => Gamma,
            "whiteBalance" => WhiteBalance,
            "backlightCompensation" => BacklightCompensation,
            "gain" => Gain,
            "exposure" => Exposure,
            "focus" => Focus,
            "zoom" => Zoom,
            _ => null
        };

    /// <summary>
    /// Returns a modified copy and leaves this record unchanged; an unknown key returns this
    /// instance as is. Passing a null value clears that setting.
    /// </summary>
    public CameraImageAdjustmentValues WithValue(string key, int? value) =>
        NormalizeKey(key) switch
        {
            "brightness" => this with { Brightness = value },
            "contrast" => this with { Contrast = value },
            "hue" => this with { Hue = value },
            "saturation" => this with { Saturation = value },
            "sharpness" => this with { Sharpness = value },
            "gamma" => this with { Gamma = value },
            "whiteBalance" => this with { WhiteBalance = value },
            "backlightCompensation" => this with { BacklightCompensation = value },
            "gain" => this with { Gain = value },
            "exposure" => this with { Exposure = value },
            "focus" => this with { Focus = value },
            "zoom" => this with { Zoom = value },
            _ => this
        };

    /// <summary>
    /// Values from other win wherever they are non-null, and nulls in other never clear values
    /// here. Example: this has Brightness 10 and Gain 5, other has Gain 7, so the result has
    /// Brightness 10 and Gain 7.
    /// </summary>
    public CameraImageAdjustmentValues Merge(CameraImageAdjustmentValues? other)
    {
        if (other is null || other.IsEmpty)
        {
            return this;
        }

        var result = this;
        // Only keys listed in All are merged, so a property missing from that list, or a key whose
        // string differs from the switch arms, would be silently skipped.
        foreach (var key in CameraImageAdjustmentKeys.All)
        {
            var value = other.GetValue(key);
            if (value is not null)
            {
                result = result.WithValue(key, value);
            }
        }

        return result;
    }

    /// <summary>
    /// A null key becomes an empty string, which falls through to the default arms in GetValue and
    /// WithValue.
    /// </summary>
    private static string NormalizeKey(string key) => key?.Trim() ?? string.Empty;
}

public static class CameraImageAdjustmentKeys
{
    public const string Brightness = "brightness";
    public const string Contrast = "contrast";
    public const string Hue = "hue";
    public const string Saturation = "saturation";
    public const string Sharpness = "sharpness";
    public const string Gamma = "gamma";
    public const string WhiteBalance = "whiteBalance";
    public const string BacklightCompensation = "backlightCompensation";
    public const string Gain = "gain";
    public const string Exposure = "exposure";
    public const string Focus = "focus";
    public const string Zoom = "zoom";

    public static IReadOnlyList<string> All { get; } =
    [
        Brightness,
        Contrast,
        Hue,
        Saturation,
        Sharpness,
        Gamma,
        WhiteBalance,
        BacklightCompensation,
        Gain,
        Exposure,
        Focus,
        Zoom
    ];
}

public sealed record CameraImageControlInfo
{
    public required string Key { get; init; }

    public required string Label { get; init; }

    public int Minimum { get; init; }

    public int Maximum { get; init; }

    /// <summary>
    /// Step starts at 1 while the other numeric fields start at 0 unless set.
    /// </summary>
    public int Step { get; init; } = 1;

    public int DefaultValue { get; init; }

    public int CurrentValue { get; init; }

    public bool SupportsAutomatic { get; init; }

    public bool SupportsManual { get; init; }

    public bool IsAutomatic { get; init; }
}
