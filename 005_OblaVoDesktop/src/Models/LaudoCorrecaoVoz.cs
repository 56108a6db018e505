namespace OblaVo.Desktop.Models;

// Item da caixa de correções do ditado: "tal ditado vira tal correção automaticamente".
public sealed class LaudoCorrecaoVoz
{
    public long Id { get; set; }
    public string De { get; set; } = string.Empty;
    public string Para { get; set; } = string.Empty;
    /// <summary>
    /// New corrections start active.
    /// </summary>
    public bool Ativo { get; set; } = true;
    // Quantas vezes a correção foi aplicada.
    public int Aplicado { get; set; }
}
