using OblaVo.Capture.Contracts;
using OblaVo.Desktop.Infrastructure;
using OblaVo.Desktop.Models;
using OblaVo.Desktop.Services;
using OpenCvSharp;

namespace OblaVo.Desktop.ViewModels;

/// <summary>
/// Imagem dentro do fluxo de laudo. Mantém as propriedades do registro original e adiciona
/// os campos editáveis de legenda, inclusão e ordem de impressão.
/// </summary>
public sealed class LaudoImagemViewModel : ObservableObject
{
    private string _legenda;
    private bool _incluir;
    private int _ordem;

    public LaudoImagemViewModel(MediaAssetUiModel midia, int indice)
    {
        Midia = midia;
        _legenda = midia.Caption ?? string.Empty;
        _incluir = midia.IncludeInReport;
        // Without a saved print order, the position passed by the caller is used as the starting
        // order.
        _ordem = midia.PrintOrder ?? indice;
    }

    public MediaAssetUiModel Midia { get; set; }

    public string Nome => Midia.Name;

    public string Caminho => Midia.FilePath;

    public string Legenda
    {
        get => _legenda;
        // Null is stored as empty, so Legenda is never null.
        set => SetProperty(ref _legenda, value ?? string.Empty);
    }

    public bool Incluir
    {
        get => _incluir;
        set => SetProperty(ref _incluir, value);
    }

    public int Ordem
    {
        get => _ordem;
        // Values below 1 are raised to 1, e.g. 0 or -3 become 1; the order is never zero or
        // negative.
        set => SetProperty(ref _ordem, Math.Max(1, value));
    }
}
