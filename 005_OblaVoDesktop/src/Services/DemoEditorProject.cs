using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

public sealed record DemoTextLayerDefinition(
    string Name,
    string Text,
    int TrackIndex,
    double StartSeconds,
    double DurationSeconds,
    bool UntilEnd,
    int FontSize,
    string FontColor,
    bool BoxEnabled,
    string BoxColor,
    double BoxPadding,
    int X,
    int Y,
    double Scale);

public sealed record DemoAnnotationDefinition(
    string Name,
    string Prefix,
    string Text,
    double StartSeconds,
    double DurationSeconds,
    int X,
    int Y,
    int FontSize,
    double Scale);

/// <summary>
/// The "Como funciona" example: a fictitious procedure with the sample video, already edited in the
/// editor (cuts, texts, logo, music and annotations) so the user sees what each tool does.
/// </summary>
public static class DemoEditorProject
{
    public const string PatientName = "Paciente de demonstração (fictício)";
    public const string ProcedureName = "Como funciona o editor (exemplo)";
    public const string SampleVideoFileName = "VIDEO-EXEMPLO-35SEGUNDOS.mp4";

    public static bool IsDemoProcedure(ProcedureDetailsUiModel details) =>
        details is not null &&
        string.Equals(details.PatientName?.Trim(), PatientName, StringComparison.Ordinal) &&
        string.Equals(details.ProcedureName?.Trim(), ProcedureName, StringComparison.Ordinal);

    public static IEnumerable<double> VideoSplitSeconds { get; } = [8d, 14d];

    public static IReadOnlyList<DemoTextLayerDefinition> TextLayers { get; } =
    [
        new("Título (exemplo)", "Exemplo: vídeo editado no OblaVo", 1, 0, 4, false, 44, "Branco", true, "#99000000", 14, 60, 60, 1d),
        new("Legenda (exemplo)", "Mude este texto, arraste-o na prévia ou apague-o", 2, 4, 6, false, 32, "Amarelo", true, "#66000000", 10, 60, 900, 1d),
        new("Assinatura (exemplo)", "Dr(a). Exemplo · CRM 00000", 1, 10, 0, true, 28, "Branco", false, "#59000000", 8, 60, 980, 1d)
    ];

    public static IReadOnlyList<DemoAnnotationDefinition> Annotations { get; } =
    [
        new("Seta (exemplo)", "➜", "Região de interesse", 5, 5, 820, 420, 36, 1d),
        new("Marcador (exemplo)", "●", "Detalhe", 15, 5, 1100, 560, 32, 1d)
    ];

    /// <summary>The example logo shipped beside the sample video, or null when it is not installed.</summary>
    public static string? ResolveClinicLogoPath()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "Demo", "logo-clinica-exemplo.png");
        return File.Exists(path) ? path : null;
    }

    /// <summary>The capture host's sample video, copied beside the desktop.</summary>
    public static string? ResolveSampleVideoPath()
    {
        foreach (var candidate in new[]
        {
            Path.Combine(AppContext.BaseDirectory, "Assets", "Demo", SampleVideoFileName),
            Path.Combine(AppContext.BaseDirectory, SampleVideoFileName)
        })
        {
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }
}
