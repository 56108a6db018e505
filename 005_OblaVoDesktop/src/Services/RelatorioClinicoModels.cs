/*
 * Carries the counts and lists of a clinical report for one period as init-only objects for
 * display, with a one-line summary derived from the counts.
 */
using System;
using System.Collections.Generic;
using OblaVo.Capture.Contracts;
using OblaVo.Desktop.Models;
namespace OblaVo.Desktop.Services;
public sealed class RelatorioClinicoUiModel
{
    /// <summary>
    /// A shared instance with every count zero and every list empty, so its Resumo is the no-exams
    /// message.
    /// </summary>
    public static RelatorioClinicoUiModel Vazio { get; } = new();
    public int Exames { get; init; }
    public int Pacientes { get; init; }
    public int LaudosFinalizados { get; init; }
    public int LaudosRascunho { get; init; }
    public int SemLaudo { get; init; }
    public int LaudosAssinados { get; init; }
    public int Imagens { get; init; }
    public int Videos { get; init; }
    public string Periodo { get; init; } = string.Empty;
    public string TempoMedioAteLaudo { get; init; } = string.Empty;
    /// <summary>
    /// Only Exames chooses the message. With Exames 3, Pacientes 2 and LaudosFinalizados 1 it reads
    /// "3 exame(s), 2 paciente(s), 1 laudo(s) finalizado(s).", while Exames 0 gives the fixed text
    /// whatever the other counts are.
    /// </summary>
    public string Resumo => Exames == 0
        ? "Nenhum exame no periodo escolhido."
        : $"{Exames} exame(s), {Pacientes} paciente(s), {LaudosFinalizados} laudo(s) finalizado(s).";
    public IReadOnlyList<RelatorioClinicoLinha> PorTipo { get; init; }
        = Array.Empty<RelatorioClinicoLinha>();
    public IReadOnlyList<RelatorioClinicoLinha> PorCrm { get; init; }
        = Array.Empty<RelatorioClinicoLinha>();
    public IReadOnlyList<RelatorioClinicoLinha> PorConvenio { get; init; }
        = Array.Empty<RelatorioClinicoLinha>();
    public IReadOnlyList<RelatorioClinicoLinha> PorSexo { get; init; }
        = Array.Empty<RelatorioClinicoLinha>();
    public IReadOnlyList<RelatorioClinicoLinha> PorFaixaDeIdade { get; init; }
        = Array.Empty<RelatorioClinicoLinha>();
    public IReadOnlyList<RelatorioClinicoExame> ExamesDoPeriodo { get; init; }
        = Array.Empty<RelatorioClinicoExame>();
}
/// <summary>
/// Every field, Data included, is a string, so values arrive already formatted for display.
/// </summary>
public sealed record RelatorioClinicoExame(
    string Data,
    string Paciente,
    string Tipo,
    string Crm,
    string Convenio,
    string Situacao);
