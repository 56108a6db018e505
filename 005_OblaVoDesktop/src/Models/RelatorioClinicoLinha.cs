using System.Globalization;

namespace OblaVo.Desktop.Models;

/// <summary>
/// Representa uma linha de contagem exibida na aba de relatórios clínicos.
/// </summary>
/// <param name="Rotulo">Texto principal da linha, como indicação ou procedimento.</param>
/// <param name="Quantidade">Quantidade de laudos vinculada ao rótulo.</param>
public sealed record RelatorioClinicoLinha(string Rotulo, int Quantidade)
{
    /// <summary>
    /// Obtém a quantidade como texto na cultura brasileira para exibição pela interface.
    /// </summary>
    public string QuantidadeTexto => Quantidade.ToString(CultureInfo.GetCultureInfo("pt-BR"));
}
