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

    // Positions, font sizes and paddings are in the editor's preview units (a 640×360 frame at start).
    public static IReadOnlyList<DemoTextLayerDefinition> TextLayers { get; } =
    [
        new("Título (exemplo)", "Exemplo: vídeo editado no OblaVo", 1, 0, 4, false, 15, "Branco", true, "#99000000", 5, 20, 20, 1d),
        new("Legenda (exemplo)", "Mude este texto, arraste-o na prévia ou apague-o", 2, 4, 6, false, 11, "Amarelo", true, "#66000000", 3, 20, 300, 1d),
        new("Assinatura (exemplo)", "Dr(a). Exemplo · CRM 00000", 1, 10, 0, true, 9, "Branco", false, "#59000000", 3, 20, 327, 1d)
    ];

    public static IReadOnlyList<DemoAnnotationDefinition> Annotations { get; } =
    [
        new("Seta (exemplo)", "➜", "Região de interesse", 5, 5, 273, 140, 12, 1d),
        new("Marcador (exemplo)", "●", "Detalhe", 15, 5, 367, 187, 11, 1d)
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
