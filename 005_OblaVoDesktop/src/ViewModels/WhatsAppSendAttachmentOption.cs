namespace OblaVo.Desktop.ViewModels;

/// <summary>
/// Anexo opcional para o atendente escolher, no envio pelo WhatsApp, o que
/// acompanha o laudo principal.
/// </summary>
public sealed class WhatsAppSendAttachmentOption : Infrastructure.ObservableObject
{
    private bool _incluir;
    private string _detalhe = string.Empty;

    public required string Rotulo { get; init; }

    public required string Descricao { get; init; }

    /// <summary>
    /// Initial choice only; the live selection is held in Incluir.
    /// </summary>
    public bool Marcado { get; init; }

    /// <summary>Arquivos já existentes desta opção.</summary>
    public IReadOnlyList<string> Arquivos { get; init; } = Array.Empty<string>();

    /// <summary>Gerador opcional dos arquivos desta opção (ex.: laudo em PDF).</summary>
    public Func<Task<IReadOnlyList<string>>>? GerarAsync { get; set; }

    /// <summary>Caminhos efetivamente prontos para anexar (gerados ou pré-existentes).</summary>
    public List<string> Incluidos { get; } = [];

    /// <summary>
    /// An option is available when it already has files or can produce them, even if it produces
    /// none later.
    /// </summary>
    public bool Disponivel => Arquivos.Count > 0 || GerarAsync is not null;

    public bool Incluir
    {
        get => _incluir;
        set => SetProperty(ref _incluir, value);
    }

    /// <summary>
    /// Free text per option for the attendant, raised through change notification so the view
    /// follows updates.
    /// </summary>
    public string Detalhe
    {
        get => _detalhe;
        set => SetProperty(ref _detalhe, value);
    }
}
