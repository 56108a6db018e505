/*
 * Immutable records holding capture and audio device choices, label-value detail rows, and a
 * procedure draft's form fields.
 */
namespace OblaVo.Desktop.Models;

public sealed record CaptureDeviceOption(string Id, string Name, string Description)
{
    /// <summary>
    /// Overriding ToString makes any display that calls it show only Name, not the record's
    /// generated member listing.
    /// </summary>
    public override string ToString() => Name;
}

public sealed record AudioDeviceOption(string Id, string Name)
{
    public override string ToString() => Name;
}

public sealed record CaptureProcedureDetailItem(string Label, string Value);

/// <summary>
/// Only ProcedureDate, PatientName and CaptureDeviceId are non-nullable. Numeric-looking fields
/// such as Height, Weight and Age are kept as strings.
/// </summary>
public sealed record ProcedureDraftUiModel(
    DateTimeOffset ProcedureDate,
    string PatientName,
    string? Email,
    string? Phone,
    DateTime? BirthDate,
    string? Sex,
    string? Height,
    string? Weight,
    string? Age,
    string? BloodPressure,
    string? BodyMassIndex,
    string? HealthPlan,
    string? PatientCode,
    string? ProcedureType,
    string? ProcedureName,
    string? Crm,
    string? Location,
    string? ReportCode,
    string? AttendanceCode,
    string? Observations,
    string CaptureDeviceId);
