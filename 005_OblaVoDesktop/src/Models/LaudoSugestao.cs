namespace OblaVo.Desktop.Models;

/// <summary>
/// Texto da biblioteca oferecido enquanto o medico escreve ou dita.
/// Id &lt;= 0 quando o texto nao veio da biblioteca (o uso nao e contado).
/// </summary>
public sealed class LaudoSugestao
{
    public long Id { get; init; }
    public string Nome { get; init; } = string.Empty;
    /// <summary>Secao onde o texto entra (indicacao, tecnica, achados...).</summary>
    public string Secao { get; init; } = string.Empty;
    public string Texto { get; init; } = string.Empty;
    public string Categoria { get; init; } = string.Empty;
}
