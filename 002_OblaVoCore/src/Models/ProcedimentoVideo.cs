/*
 * Mirrors ProcedimentoImagem member for member under its own key, but lacks OrdemImpressao,
 * Imprimir and Legenda. Only the key is non-nullable.
 */
namespace OblaVo.Core.Models;

public sealed class ProcedimentoVideo
{
    public long IdProcedimentoVideo { get; set; }

    public long? IdProcedimento { get; set; }

    public string? CRM { get; set; }

    public string? Cod { get; set; }

    public long? Deletado { get; set; }

    public long? Upload { get; set; }

    public string? Data { get; set; }

    public long? QVideo { get; set; }

    public long? TipoStream { get; set; }

    public string? Nome { get; set; }
}
