namespace OblaVo.Desktop.Services;

/// <summary>
/// Envia uma sugestão de melhoria ao painel de suporte. Nunca lança por falha de rede: Enviado falso
/// faz a fila guardar o item e tentar no próximo ciclo.
/// </summary>
internal static class CloudSuggestionClient
{
    public sealed record Resultado(bool Enviado, string Mensagem);

    public static async Task<Resultado> EnviarAsync(
        string email,
        string codigo,
        string tela,
        string tipo,
        string texto,
        string origem,
        CancellationToken cancellationToken)
    {
        var (resposta, erro, _) = await CloudApi.PostarAsync<Resultado>(
            "sugestoes/enviar",
            new { email, codigo, tela, tipo, texto, origem },
            cancellationToken).ConfigureAwait(false);
        return resposta is null
            ? new Resultado(false, erro)
            : resposta with { Mensagem = resposta.Mensagem ?? string.Empty };
    }
}
