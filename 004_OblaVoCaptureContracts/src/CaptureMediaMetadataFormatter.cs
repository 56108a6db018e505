using System.Text;

namespace OblaVo.Capture.Contracts;

/// <summary>
/// Centraliza comentários de foto/vídeo e metadados de vídeo.
/// O comentário genérico em JPEG não é campo oficial de EXIF: aparece em COM.
/// Em MP4/MOV, os dados seguem o formato de metadados do FFmpeg.
/// </summary>
public static partial class CaptureMediaMetadataFormatter
{
    public const string Signature = "OblaVo Metadata";

    public static string CreateOblaVoComment(CaptureMediaMetadata metadata)
    {
        ArgumentNullException.ThrowIfNull(metadata);

        var sb = new StringBuilder(Signature);
        foreach (var (key, value) in EnumerateFields(metadata))
        {
            sb.AppendLine();
            sb.Append(key);
            sb.Append(": ");
            sb.Append(value);
        }

        return sb.ToString();
    }

    public static string CreateFfmpegMetadataText(CaptureMediaMetadata metadata)
    {
        ArgumentNullException.ThrowIfNull(metadata);

        var sb = new StringBuilder(";FFMETADATA1");
        sb.AppendLine();

        Add(sb, "title", BuildTitle(metadata));
        Add(sb, "artist", First(metadata.DoctorName, metadata.Crm));
        Add(sb, "comment", CreateSingleLineComment(metadata));
        Add(sb, "description", CreateSingleLineDescription(metadata));
        Add(sb, "encoder", "OblaVo");

        if (metadata.GeneratedUtc is { } generatedUtc)
        {
            Add(sb, "creation_time", generatedUtc.UtcDateTime.ToString("O"));
            Add(sb, "date", generatedUtc.UtcDateTime.ToString("yyyy-MM-dd"));
        }

        Add(sb, "oblavo_signature", Signature);
        Add(sb, "oblavo_procedure_id", metadata.ProcedureId?.ToString());
        Add(sb, "oblavo_patient", metadata.PatientName);
        Add(sb, "oblavo_patient_code", metadata.PatientCode);
        Add(sb, "oblavo_attendance_code", metadata.AttendanceCode);
        Add(sb, "oblavo_procedure", metadata.ProcedureName);
        Add(sb, "oblavo_procedure_type", metadata.ProcedureType);
        Add(sb, "oblavo_procedure_date", metadata.ProcedureDate);
        Add(sb, "oblavo_crm", metadata.Crm);
        Add(sb, "oblavo_doctor", metadata.DoctorName);
        Add(sb, "oblavo_health_plan", metadata.HealthPlan);
        Add(sb, "oblavo_location", metadata.Location);
        Add(sb, "oblavo_report_code", metadata.ReportCode);
        Add(sb, "oblavo_origin", metadata.Origin);

        return sb.ToString();
    }

    /// <summary>
    /// Injeta um segmento JPEG COM com um comentário textual UTF-8.
    /// Não altera EXIF/TIFF e devolve o array original quando não há o que escrever.
    /// </summary>
    public static byte[] AddJpegCommentSegment(byte[] jpeg, CaptureMediaMetadata metadata, out bool written)
    {
        ArgumentNullException.ThrowIfNull(jpeg);

        written = false;

        if (!HasAnyValue(metadata) || jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8)
        {
            return jpeg;
        }

        if (ContainsSignature(jpeg))
        {
            return jpeg;
        }

        var comment = Encoding.UTF8.GetBytes(CreateOblaVoComment(metadata));
        if (comment.Length > 65000)
        {
            Array.Resize(ref comment, 65000);
        }

        var segmentLength = comment.Length + 2;
        var output = new byte[jpeg.Length + comment.Length + 4];

        output[0] = 0xFF;
        output[1] = 0xD8;

        output[2] = 0xFF;
        output[3] = 0xFE;

        output[4] = (byte)((segmentLength >> 8) & 0xFF);
        output[5] = (byte)(segmentLength & 0xFF);

        Buffer.BlockCopy(comment, 0, output, 6, comment.Length);
        Buffer.BlockCopy(jpeg, 2, output, 6 + comment.Length, jpeg.Length - 2);

        written = true;
        return output;
    }

    private static IEnumerable<(string Key, string Value)> EnumerateFields(CaptureMediaMetadata metadata)
    {
        if (metadata.ProcedureId is > 0)
        {
            yield return ("Procedimento local", metadata.ProcedureId.Value.ToString());
        }

        foreach (var (key, raw) in new[]
        {
            ("Paciente", metadata.PatientName),
            ("Código do paciente", metadata.PatientCode),
            ("Código do atendimento", metadata.AttendanceCode),
            ("Procedimento", metadata.ProcedureName),
            ("Tipo do procedimento", metadata.ProcedureType),
            ("Data do procedimento", metadata.ProcedureDate),
            ("Médico", metadata.DoctorName),
            ("CRM", metadata.Crm),
            ("Convênio", metadata.HealthPlan),
            ("Local", metadata.Location),
            ("Código do relatório", metadata.ReportCode),
            ("Origem", metadata.Origin)
        })
        {
            var value = Clean(raw);
            if (!string.IsNullOrWhiteSpace(value))
            {
                yield return (key, value);
            }
        }

        if (metadata.GeneratedUtc is { } generatedUtc)
        {
            yield return ("Gerado em UTC", generatedUtc.UtcDateTime.ToString("O"));
        }
    }

    private static string BuildTitle(CaptureMediaMetadata metadata)
    {
        var label = First(metadata.ProcedureName, metadata.PatientName, metadata.ProcedureType);
        return string.IsNullOrWhiteSpace(label)
            ? "OblaVo"
            : $"OblaVo - {label}";
    }

    private static string CreateSingleLineComment(CaptureMediaMetadata metadata)
        => string.Join(
            " | ",
            EnumerateFields(metadata)
                .Select(field => $"{field.Key}: {field.Value}")
                .Prepend(Signature));

    private static string CreateSingleLineDescription(CaptureMediaMetadata metadata)
    {
        var patient = First(metadata.PatientName, "Paciente não informado");
        var procedure = First(metadata.ProcedureName, metadata.ProcedureType, "Procedimento não informado");
        var doctor = First(metadata.DoctorName, metadata.Crm, "Médico/CRM não informado");

        return $"Arquivo gerado pelo OblaVo. Paciente: {patient}. Procedimento: {procedure}. Médico/CRM: {doctor}.";
    }

    private static void Add(StringBuilder builder, string key, string? value)
    {
        value = Clean(value);
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        builder.Append(key);
        builder.Append('=');
        builder.Append(EscapeFfmpegValue(value));
        builder.AppendLine();
    }

    private static string EscapeFfmpegValue(string value)
    {
        var sb = new StringBuilder(value.Length);
        var sanitized = value.Replace('\r', ' ').Replace('\n', ' ');

        foreach (var c in sanitized)
        {
            if (c is '\\' or '=' or ';' or '#')
            {
                sb.Append('\\');
            }

            sb.Append(c);
        }

        return sb.ToString();
    }

    private static string First(params string?[] values)
    {
        foreach (var value in values)
        {
            var cleaned = Clean(value);
            if (!string.IsNullOrWhiteSpace(cleaned))
            {
                return cleaned;
            }
        }

        return string.Empty;
    }

    private static string Clean(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var cleaned = value.Replace('\0', ' ').Trim();
        return cleaned.Length <= 500 ? cleaned : cleaned[..500];
    }

    public static bool HasAnyValue(CaptureMediaMetadata? metadata)
        => metadata is not null &&
           (metadata.ProcedureId > 0 ||
            HasText(metadata.PatientName) ||
            HasText(metadata.PatientCode) ||
            HasText(metadata.AttendanceCode) ||
            HasText(metadata.ProcedureName) ||
            HasText(metadata.ProcedureType) ||
            HasText(metadata.ProcedureDate) ||
            HasText(metadata.Crm) ||
            HasText(metadata.DoctorName) ||
            HasText(metadata.HealthPlan) ||
            HasText(metadata.Location) ||
            HasText(metadata.ReportCode) ||
            HasText(metadata.Origin));

    private static bool HasText(string? value)
        => !string.IsNullOrWhiteSpace(value);

    private static bool ContainsSignature(byte[] bytes)
    {
        var signature = Encoding.UTF8.GetBytes(Signature);

        for (var i = 0; i <= bytes.Length - signature.Length; i++)
        {
            var matched = true;

            for (var j = 0; j < signature.Length; j++)
            {
                if (bytes[i + j] != signature[j])
                {
                    matched = false;
                    break;
                }
            }

            if (matched)
            {
                return true;
            }
        }

        return false;
    }
}
