/*
 * Four immutable positional records carry agenda data by value, and a response wraps an Ok flag, a
 * message and clinic text around a read-only list of entries.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OblaVo.Desktop.Services;

public sealed record AgendaItem(
    int IdAgenda,
    DateTime DataHora,
    string DataTexto,
    string HoraTexto,
    string DiaSemana,
    string Paciente,
    string Telefone,
    string TelefoneWhatsApp,
    string Email,
    string TipoExame,
    string Convenio,
    string Sala,
    string Crm,
    string Status,
    string StatusRotulo,
    int DuracaoMin,
    string DuracaoTexto,
    string Observacao,
    int Avisos,
    string AvisoMeio);

/// <summary>
/// Record equality compares Itens by list reference, not by contents, so two responses holding
/// equal items can still be unequal.
/// </summary>
public sealed record AgendaResposta(
    bool Ok,
    string Mensagem,
    string Clinica,
    IReadOnlyList<AgendaItem> Itens);

public sealed record AgendaAvisoResultado(
    bool Ok,
    string Mensagem,
    string Url,
    string Texto);

public sealed record AgendaStatusResultado(
    bool Ok,
    string Mensagem);
