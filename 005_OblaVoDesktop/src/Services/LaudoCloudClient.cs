/*
 * Talks to the cloud API for reports. EnviarLaudoAsync posts one report with its tracking entries
 * to laudos/enviar and turns the reply into a ResultadoEnvio. BaixarBibliotecaAsync posts the
 * installation's credentials to laudos/biblioteca and reshapes the returned package. Models and
 * phrases arrive in separate lists and are merged into one list, with Tipo telling them apart,
 * while voice corrections are filtered along the way. Every call goes through
 * CloudApi.PostarAsync, which returns the parsed answer, an error text and the HTTP code.
 */
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

/// <summary>
/// Sincroniza laudos com a nuvem e baixa a biblioteca de modelos, frases e correções de voz no mesmo
/// formato do arquivo que ImportarBibliotecaDeArquivoAsync lê (versao, modelos, frases, correcoesVoz).
/// </summary>
internal static class LaudoCloudClient
{
    /// <summary>
    /// One library item as downloaded; when the cloud leaves Tipo blank, Validos fills it with "M"
    /// or "F" according to the list the item came from.
    /// </summary>
    public sealed record ModeloRemoto(
        string Nome,
        string Tipo,
        string Categoria,
        string TipoExame,
        string Secao,
        string Conteudo,
        string Indicacao,
        string Tecnica,
        string Achados,
        string Conclusao,
        string Recomendacoes);

    /// <summary>
    /// A voice-correction pair; BaixarBibliotecaAsync drops pairs with either side blank.
    /// </summary>
    public sealed record CorrecaoRemota(string De, string Para);

    /// <summary>
    /// Library after filtering: models and phrases share one list, told apart by Tipo.
    /// </summary>
    public sealed record BibliotecaRemota(string? Versao, IReadOnlyList<ModeloRemoto> Modelos, IReadOnlyList<CorrecaoRemota> Correcoes);

    /// <summary>Status is the HTTP status of the answer, 0 when the cloud could not be reached.</summary>
    public sealed record ResultadoEnvio(bool Ok, string Mensagem, int Status);

    /// <summary>
    /// Reply body of laudos/enviar; a null Mensagem becomes an empty string in ResultadoEnvio.
    /// </summary>
    private sealed record RespostaEnvio(bool Ok, string? Mensagem);

    /// <summary>
    /// Raw package shape; any list may be absent, so each is nullable and is read with a fallback
    /// to empty.
    /// </summary>
    private sealed record PacoteJson(
        string? Versao,
        List<ModeloRemoto>? Modelos,
        List<ModeloRemoto>? Frases,
        List<CorrecaoRemota>? CorrecoesVoz);

    public static async Task<ResultadoEnvio> EnviarLaudoAsync(
        string email,
        string codigo,
        string installationId,
        long idProcedimentoApp,
        string status,
        string titulo,
        string indicacao,
        string tecnica,
        string achados,
        string conclusao,
        string recomendacoes,
        string observacoes,
        string profissional,
        string crm,
        IReadOnlyList<LaudoRastreio> rastreios,
        CancellationToken cancellationToken)
    {
        // Only the listed tracking fields are projected into the request body, so other members of
        // LaudoRastreio are not included.
        var (resposta, erro, codigoHttp) = await CloudApi.PostarAsync<RespostaEnvio>(
            "laudos/enviar",
            new
            {
                email,
                codigo,
                installationId,
                idProcedimentoApp,
                status,
                titulo,
                indicacao,
                tecnica,
                achados,
                conclusao,
                recomendacoes,
                observacoes,
                profissional,
                crm,
                rastreios = rastreios.Select(item => new
                {
                    item.Tipo,
                    item.Local,
                    item.Frascos,
                    item.DataColetaUtc,
                    item.DataEnvioUtc,
                    item.Status,
                    item.DataResultadoUtc,
                    item.Resultado,
                    item.Observacao
                })
            },
            cancellationToken).ConfigureAwait(false);
        // Without a parsed answer, Ok is false and the message is CloudApi's error text; otherwise
        // the server's own Ok flag decides. The HTTP code is passed through in both cases.
        return resposta is null
            ? new ResultadoEnvio(false, erro, codigoHttp)
            : new ResultadoEnvio(resposta.Ok, resposta.Mensagem ?? string.Empty, codigoHttp);
    }

    /// <summary>Null when the cloud cannot be reached or has no library for this installation.</summary>
    public static async Task<BibliotecaRemota?> BaixarBibliotecaAsync(
        string email,
        string codigo,
        string installationId,
        CancellationToken cancellationToken)
    {
        var (pacote, _, _) = await CloudApi.PostarAsync<PacoteJson>(
            "laudos/biblioteca",
            new { email, codigo, installationId },
            cancellationToken).ConfigureAwait(false);
        if (pacote is null)
        {
            return null;
        }

        var modelos = new List<ModeloRemoto>();
        // Models are added before phrases, so callers see them in that order.
        modelos.AddRange(Validos(pacote.Modelos, "M"));
        modelos.AddRange(Validos(pacote.Frases, "F"));
        // A correction needs both sides, so an entry whose Para is blank or only spaces is
        // dropped.
        var correcoes = (pacote.CorrecoesVoz ?? [])
            .Where(item => !string.IsNullOrWhiteSpace(item.De) && !string.IsNullOrWhiteSpace(item.Para))
            .ToList();
        return new BibliotecaRemota(pacote.Versao, modelos, correcoes);
    }

    // An item without a name is dropped; one without a Tipo takes its list's default.
    private static IEnumerable<ModeloRemoto> Validos(List<ModeloRemoto>? lista, string tipoPadrao) =>
        (lista ?? [])
            .Where(item => !string.IsNullOrWhiteSpace(item.Nome))
            .Select(item => string.IsNullOrWhiteSpace(item.Tipo) ? item with { Tipo = tipoPadrao } : item);
}
