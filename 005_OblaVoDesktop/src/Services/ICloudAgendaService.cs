/*
 * Every call carries the same email, activation code and installation id strings plus a
 * CancellationToken. ListarAsync queries a DateTime range with a status filter. AvisarAsync and
 * MarcarStatusAsync each target one agenda entry by integer id and also take the acting user's
 * name.
 */
namespace OblaVo.Desktop.Services;

public interface ICloudAgendaService
{
    Task<AgendaResposta> ListarAsync(
        string email,
        string codigoAtivacao,
        string installationId,
        DateTime de,
        DateTime ate,
        string status,
        CancellationToken cancellationToken);

    Task<AgendaAvisoResultado> AvisarAsync(
        string email,
        string codigoAtivacao,
        string installationId,
        int idAgenda,
        string meio,
        string destino,
        string usuario,
        CancellationToken cancellationToken);

    Task<AgendaStatusResultado> MarcarStatusAsync(
        string email,
        string codigoAtivacao,
        string installationId,
        int idAgenda,
        string status,
        string usuario,
        CancellationToken cancellationToken);
}
