using System.Globalization;
using System.Windows.Media.Imaging;
using OblaVo.Core.Dicom;
using OblaVo.Desktop.Infrastructure;

namespace OblaVo.Desktop.Models;

/// <summary>Ponto clicado sobre um corte DICOM.</summary>
public readonly record struct DicomPoint(double X, double Y);

/// <summary>
/// Medicao de imagem marcada sobre um corte DICOM; guarda o indice do corte em que foi feita.
/// </summary>
public sealed class DicomMeasurement
{
    /// <summary>
    /// Required, so every measurement has a kind and Title can pick its label.
    /// </summary>
    public required DicomMeasurementKind Kind { get; init; }

    /// <summary>Pontos clicados.</summary>
    public List<DicomPoint> Points { get; } = new();

    /// <summary>Texto exibido com o resultado da medicao.</summary>
    public string Text { get; set; } = string.Empty;

    /// <summary>Indice do corte em que a medicao foi feita.</summary>
    public int SliceIndex { get; init; }

    /// <summary>
    /// Any kind not listed falls back to the generic "Anotacao" label.
    /// </summary>
    public string Title => Kind switch
    {
        DicomMeasurementKind.Length => "Distancia",
        DicomMeasurementKind.Angle => "Angulo",
        DicomMeasurementKind.Region => "Regiao",
        _ => "Anotacao"
    };

    /// <summary>Descricao legivel para colar no laudo.</summary>
    public string Describe() => Title + " - " + Text;
}

/// <summary>Uma linha do visualizador de tags DICOM (tag, nome por extenso, VR, valor e origem).</summary>
public sealed record DicomTagRow(string Tag, string Keyword, string Vr, string Value, string Source)
{
    /// <summary>
    /// Upper-cased with the invariant culture, so searches should compare against upper-cased
    /// input; Source is left out of the search.
    /// </summary>
    public string SearchText => (Tag + " " + Keyword + " " + Vr + " " + Value).ToUpperInvariant();
}

/// <summary>Serie aberta, com miniatura para a lista.</summary>
public sealed class DicomSeriesItem : ObservableObject
{
    /// <summary>
    /// Starts null and is raised through SetProperty, so the list shows the row before the
    /// miniature is set.
    /// </summary>
    private BitmapSource? _thumbnail;

    public DicomSeriesItem(DicomSeries serie)
    {
        Serie = serie;
    }

    public DicomSeries Serie { get; }
    public string Title => Serie.DisplayName;
    public string Subtitle => Serie.DescribePositioning() + (string.IsNullOrWhiteSpace(Serie.Institution()) ? string.Empty : " - " + Serie.Institution());

    public BitmapSource? Thumbnail
    {
        get => _thumbnail;
        set => SetProperty(ref _thumbnail, value);
    }

    public override string ToString() => Title;
}

/// <summary>Fatia pronta para ser colocada no visualizador.</summary>
public sealed class DicomSliceItem
{
    public DicomSliceItem(int index, DicomSlice fatia)
    {
        Index = index;
        Fatia = fatia;
    }

    public int Index { get; }
    public DicomSlice Fatia { get; }
    public string Label => Fatia.Label;
    /// <summary>
    /// Position in millimetres with at most two decimals and a dot separator in any culture; slices
    /// with no position show their file name.
    /// </summary>
    public string Tooltip => Fatia.HasPosition
        ? "Posicao " + Fatia.Position.ToString("0.##", CultureInfo.InvariantCulture) + " mm"
        : Fatia.File.FileName;
}

/// <summary>Utilitarios pequenos do item de serie, como a instituicao guardada no dataset.</summary>
public static class DicomSeriesItemExtensions
{
    public static string Institution(this DicomSeries serie)
    {
        ArgumentNullException.ThrowIfNull(serie);
        // An empty series or a missing institution gives an empty string, so Subtitle adds no " -
        // ".
        return serie.Slices.Count > 0 ? serie.Slices[0].File.Dataset.InstitutionName ?? string.Empty : string.Empty;
    }
}
