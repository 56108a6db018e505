using System.Globalization;

namespace OblaVo.Desktop.Models;

/// <summary>
/// Faixa da música de fundo do editor de vídeo (biblioteca original OblaVo).
/// </summary>
public sealed record VideoEditorMusicTrack(
    string Title,
    string Description,
    double DurationSeconds,
    string FilePath,
    string Category = "Piano OblaVo",
    string Attribution = "Piano: Salamander Grand Piano V3, Tomas Verel, CC BY 3.0 (https://creativecommons.org/licenses/by/3.0/). Fonte: https://github.com/sfzinstruments/SalamanderGrandPiano. Composição e mixagem: OblaVo.")
{
    public string DisplayTitle => Title + " · " + DurationText;

    /// <summary>
    /// The m:ss format drops hours, so tracks of an hour or more show only minutes and seconds
    /// within the hour.
    /// </summary>
    public string DurationText => TimeSpan.FromSeconds(DurationSeconds)
        .ToString(@"m\:ss", CultureInfo.InvariantCulture);
}
