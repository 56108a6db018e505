using System.Globalization;
using OblaVo.Capture.Contracts;
using OblaVo.Core.Models;
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

/// <summary>Monta e normaliza os metadados enviados pelo executável de captura.</summary>
internal static class ProcedureMediaMetadataFactory
{
    /// <summary>
    /// Fixed pt-BR culture so the date text sent to the capture tool does not depend on the
    /// machine's regional settings.
    /// </summary>
    private static readonly CultureInfo BrazilianCulture = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>Cria os dados oficiais a partir do procedimento persistido.</summary>
    public static CaptureMediaMetadata FromProcedure(Procedimento procedure, string origin)
    {
        // Zero or negative ids become null so the capture side does not receive an id of an
        // unsaved procedure.
        ArgumentNullException.ThrowIfNull(procedure);
        return new CaptureMediaMetadata
        {
            ProcedureId = procedure.IdProcedimento > 0 ? procedure.IdProcedimento : null,
            PatientName = Clean(procedure.Nome),
            PatientCode = Clean(procedure.CPaciente),
            AttendanceCode = Clean(procedure.CAtendimento),
            ProcedureName = Clean(procedure.NomeProcedimento),
            ProcedureType = Clean(procedure.Tipo),
            ProcedureDate = Clean(procedure.Data),
            Crm = Clean(procedure.CRM),
            // Os dados atuais não possuem um médico separado do CRM; a prévia usa o CRM como
            // fallback explícito para evitar afirmar um nome inexistente.
            DoctorName = null,
            HealthPlan = Clean(procedure.Convenio),
            Location = Clean(procedure.Local),
            ReportCode = Clean(First(procedure.CodOblavo, procedure.RecCode)),
            Origin = Clean(origin),
            GeneratedUtc = DateTimeOffset.UtcNow
        };
    }

    /// <summary>Cria os dados oficiais a partir do DTO enriquecido usado pelos laudos.</summary>
    public static CaptureMediaMetadata FromDetails(ProcedureDetailsUiModel details, string origin)
    {
        ArgumentNullException.ThrowIfNull(details);
        return new CaptureMediaMetadata
        {
            ProcedureId = details.Id > 0 ? details.Id : null,
            PatientName = Clean(details.PatientName),
            PatientCode = Clean(details.PatientCode),
            AttendanceCode = Clean(details.AttendanceCode),
            ProcedureName = Clean(details.ProcedureName),
            ProcedureType = Clean(details.ProcedureType),
            ProcedureDate = details.ProcedureDate?.LocalDateTime.ToString("dd/MM/yyyy HH:mm:ss", BrazilianCulture),
            Crm = Clean(details.Crm),
            // Os dados atuais não possuem um médico separado do CRM; a prévia usa o CRM como
            // fallback explícito para evitar afirmar um nome inexistente.
            DoctorName = null,
            HealthPlan = Clean(details.HealthPlan),
            Location = Clean(details.Location),
            ReportCode = Clean(First(details.ReportCode, details.LegacyRecordingCode)),
            Origin = Clean(origin),
            GeneratedUtc = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Returns the first value with visible text; whitespace-only candidates are skipped, so the
    /// fallback code is used instead.
    /// </summary>
    private static string? First(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value)) return value;
        }
        return null;
    }

    /// <summary>
    /// Blank input becomes null; NUL characters are replaced by spaces before trimming, and the
    /// result is cut to 500 characters.
    /// </summary>
    private static string? Clean(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var clean = value.Replace('\0', ' ').Trim();
        const int maximum = 500;
        return clean.Length <= maximum ? clean : clean[..maximum];
    }
}
