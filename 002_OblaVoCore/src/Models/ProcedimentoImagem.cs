/*
 * Holds one ProcedimentoImagem row as a mutable sealed class. Only the key is non-nullable. Data
 * is a string, while QVideo, OrdemImpressao and Imprimir are nullable longs.
 */
namespace OblaVo.Core.Models;

public sealed class ProcedimentoImagem
{
    public long IdProcedimentoImagem { get; set; }

    public long? IdProcedimento { get; set; }

    public string? CRM { get; set; }

    public string? Cod { get; set; }

    public long? Deletado { get; set; }

    public long? Upload { get; set; }

    public string? Data { get; set; }

    public long? QVideo { get; set; }

    public long? TipoStream { get; set; }

    public string? Nome { get; set; }

    public long? OrdemImpressao { get; set; }

    public long? Imprimir { get; set; }

    public string? Legenda { get; set; }
}
