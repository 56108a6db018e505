/*
 * Immutable init-only records describe a camera's image settings, the commands that start and stop
 * recording, and the metadata a start command carries.
 */
using System.Text.Json.Serialization;

namespace OblaVo.Capture.Contracts;

/// <summary>
/// Defaults keep the strings, control list and both value sets non-null when an initializer omits
/// them.
/// </summary>
public sealed record CameraImageSettingsSnapshot
{
    public int DeviceIndex { get; init; }

    public string DeviceName { get; init; } = string.Empty;

    public IReadOnlyList<CameraImageControlInfo> Controls { get; init; } = Array.Empty<CameraImageControlInfo>();

    public CameraImageAdjustmentValues CurrentValues { get; init; } = new();

    public CameraImageAdjustmentValues AppliedValues { get; init; } = new();

    public string Message { get; init; } = string.Empty;
}

public sealed record StartRecordingCommand : CaptureCommand
{
    public string RecordingSessionId { get; init; } = string.Empty;

    /// <summary>
    /// Being required, an initializer that omits this fails to compile.
    /// </summary>
    public required string OutputDirectory { get; init; }

    public string FileNamePrefix { get; init; } = "oblavo";

    /// <summary>
    /// 900 seconds gives 15-minute segments.
    /// </summary>
    public int SegmentDurationSeconds { get; init; } = 900;

    public string Codec { get; init; } = "auto";

    public string CompressionPreset { get; init; } = "Baixo";

    public CaptureMediaMetadata Metadata { get; init; } = new();
}

/// <summary>
/// Declares no members; all its data comes from CaptureCommand.
/// </summary>
public sealed record StopRecordingCommand : CaptureCommand
{
}

public sealed record CaptureMediaMetadata
{
    /// <summary>
    /// With no defaults, the empty instance StartRecordingCommand creates leaves every field null.
    /// </summary>
    public long? ProcedureId { get; init; }

    public string? PatientName { get; init; }

    public string? PatientCode { get; init; }

    public string? AttendanceCode { get; init; }

    public string? ProcedureName { get; init; }

    public string? ProcedureType { get; init; }

    public string? ProcedureDate { get; init; }

    public string? Crm { get; init; }

    public string? DoctorName { get; init; }

    public string? HealthPlan { get; init; }

    public string? Location { get; init; }

    public string? ReportCode { get; init; }

    public string? Origin { get; init; }

    public DateTimeOffset? GeneratedUtc { get; init; }
}
