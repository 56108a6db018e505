/*
 * Holds one tracking entry for material sent from a report, tied to it by IdLaudo, and builds
 * display text from it: the Tipo and Status codes pass through the Rotulo lookups, and Resumo
 * joins type, place, vial count and status.
 */
using OblaVo.Core.Models;

namespace OblaVo.Desktop.Models;

// Rastreio do material encaminhado, subordinado ao laudo, para acompanhar a remessa
// a partir do laudo selecionado.
public sealed class LaudoRastreio
{
    public long Id { get; set; }
    public long IdLaudo { get; set; }
    /// <summary>
    /// Stored as a code; TipoRotulo turns it into display text.
    /// </summary>
    public string Tipo { get; set; } = "biopsia";
    public string Local { get; set; } = string.Empty;
    public int? Frascos { get; set; }
    public DateTimeOffset? DataColetaUtc { get; set; }
    public DateTimeOffset? DataEnvioUtc { get; set; }
    public string Status { get; set; } = "solicitado";
    public DateTimeOffset? DataResultadoUtc { get; set; }
    public string Resultado { get; set; } = string.Empty;
    public string Observacao { get; set; } = string.Empty;

    public string TipoRotulo => LaudoRastreioTipo.Rotulo(Tipo);
    public string StatusRotulo => LaudoRastreioStatus.Rotulo(Status);
    public string Resumo
    {
        get
        {
            var partes = new List<string> { TipoRotulo };
            if (!string.IsNullOrWhiteSpace(Local)) partes.Add(Local.Trim());
            // The pattern skips both null and zero, so with Local "  arm " and Frascos 2 the
            // summary reads "type · arm · 2 frasco(s) · status".
            if (Frascos is > 0) partes.Add($"{Frascos} frasco(s)");
            partes.Add(StatusRotulo);
            return string.Join(" · ", partes);
        }
    }
}
