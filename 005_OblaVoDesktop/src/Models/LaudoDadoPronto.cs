namespace OblaVo.Desktop.Models;

// Dado já disponível na montagem do laudo, para que ele saia preenchido.
public sealed class LaudoDadoPronto
{
    public string Rotulo { get; init; } = string.Empty;
    public string Chave { get; init; } = string.Empty;
    public string Valor { get; init; } = string.Empty;
    /// <summary>
    /// Label and value shown on one line, e.g. "Rotulo: Valor", even when Valor is empty.
    /// </summary>
    public string Descricao => $"{Rotulo}: {Valor}";
}
