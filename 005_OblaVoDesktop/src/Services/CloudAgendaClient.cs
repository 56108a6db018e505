/*
 * Each of the three calls posts its arguments to an agenda path through CloudApi.PostarAsync,
 * sending the activation code under the JSON name codigo. A missing reply becomes a failed result
 * that carries CloudApi's error text. When the server does answer, text fields and the item list
 * that come back null are swapped for empty values, so pages can use them without null checks.
 * None of the arguments is checked before the request is sent.
 */
namespace OblaVo.Desktop.Services;

/// <summary>
/// Agenda da clínica na nuvem. Uma falha de rede ou do servidor volta como Ok falso com a mensagem
/// que a página mostra.
/// </summary>
public sealed class CloudAgendaClient : ICloudAgendaService
{
    public async Task<AgendaResposta> ListarAsync(
        string email,
        string codigoAtivacao,
        string installationId,
        DateTime de,
        DateTime ate,
        string status,
        CancellationToken cancellationToken)
    {
        // The anonymous object's property names become the JSON keys. With the web serializer
        // defaults they go out in camelCase, for example installationId.
        var (resposta, erro, _) = await CloudApi.PostarAsync<AgendaResposta>(
            "agenda/listar",
            new { email, codigo = codigoAtivacao, installationId, de, ate, status },
            cancellationToken).ConfigureAwait(false);
        return resposta is null
            ? new AgendaResposta(false, erro, string.Empty, [])
            : resposta with { Mensagem = resposta.Mensagem ?? string.Empty, Clinica = resposta.Clinica ?? string.Empty, Itens = resposta.Itens ?? [] };
    }

    public async Task<AgendaAvisoResultado> AvisarAsync(
        string email,
        string codigoAtivacao,
        string installationId,
        int idAgenda,
        string meio,
        string destino,
        string usuario,
        CancellationToken cancellationToken)
    {
        var (resposta, erro, _) = await CloudApi.PostarAsync<AgendaAvisoResultado>(
            "agenda/avisar",
            new { email, codigo = codigoAtivacao, installationId, idAgenda, meio, destino, usuario },
            cancellationToken).ConfigureAwait(false);
        // Url and Texto are normalized along with Mensagem, so a notice result has non-null
        // strings even when the server leaves them out.
        return resposta is null
            ? new AgendaAvisoResultado(false, erro, string.Empty, string.Empty)
            : resposta with { Mensagem = resposta.Mensagem ?? string.Empty, Url = resposta.Url ?? string.Empty, Texto = resposta.Texto ?? string.Empty };
    }

    public async Task<AgendaStatusResultado> MarcarStatusAsync(
        string email,
        string codigoAtivacao,
        string installationId,
        int idAgenda,
        string status,
        string usuario,
        CancellationToken cancellationToken)
    {
        var (resposta, erro, _) = await CloudApi.PostarAsync<AgendaStatusResultado>(
            "agenda/status",
            new { email, codigo = codigoAtivacao, installationId, idAgenda, status, usuario },
            cancellationToken).ConfigureAwait(false);
        // Only Mensagem needs normalizing in the status result, since it is the one string the
        // record carries.
        return resposta is null
            ? new AgendaStatusResultado(false, erro)
            : resposta with { Mensagem = resposta.Mensagem ?? string.Empty };
    }
}
