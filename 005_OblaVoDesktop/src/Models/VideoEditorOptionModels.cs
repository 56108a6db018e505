using OblaVo.Desktop.Services;

namespace OblaVo.Desktop.Models;

/// <summary>
/// Preset de exportação em proporção fixa (paridade: exibir proporção da imagem).
/// </summary>
public sealed record VideoEditorExportPreset(
    string Id,
    string Name,
    string Description,
    VideoEditorFrameAspect Aspect,
    string FileSuffix)
{
    /// <summary>
    /// Combo boxes show the record by its Name instead of the record's generated text.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// Resolução alvo de exportação (paridade: resolução da imagem).
/// </summary>
public sealed record VideoEditorExportResolutionOption(
    string Id,
    string Name,
    string Description,
    int MaxLongEdge)
{
    /// <summary>
    /// Combo boxes show the record by its Name instead of the record's generated text.
    /// </summary>
    public override string ToString() => Name;
}
