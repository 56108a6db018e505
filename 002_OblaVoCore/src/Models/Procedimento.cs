/*
 * Carries one Procedimento record as a mutable sealed class. IdProcedimento is its only
 * non-nullable member. Every date-like value, such as Data, DataFinal and DataInicioUpload, is a
 * string, as are Altura, Peso, IMC and Idade, so validation and parsing belong to callers.
 */
namespace OblaVo.Core.Models;

public sealed class Procedimento
{
    public long IdProcedimento { get; set; }

    public string? Data { get; set; }

    public string? Nome { get; set; }

    public string? Altura { get; set; }

    public string? Peso { get; set; }

    public string? Sexo { get; set; }

    public string? Pressao { get; set; }

    public string? DataNascimento { get; set; }

    public string? Local { get; set; }

    public string? CRM { get; set; }

    public string? Tipo { get; set; }

    public string? Obs { get; set; }

    /// <summary>
    /// Deletado and Upload are nullable longs, so null is a state of its own, distinct from zero.
    /// </summary>
    public long? Deletado { get; set; }

    public long? Upload { get; set; }

    public string? Convenio { get; set; }

    public long? TipoStream { get; set; }

    /// <summary>
    /// IdProcedimentoCloud is nullable, so a record can exist without this link being set.
    /// </summary>
    public long? IdProcedimentoCloud { get; set; }

    public string? NomeProcedimento { get; set; }

    public string? RecCode { get; set; }

    public string? DataFinal { get; set; }

    public string? CodOblavo { get; set; }

    public string? CPaciente { get; set; }

    public string? CAtendimento { get; set; }

    public string? IMC { get; set; }

    public string? Email { get; set; }

    public string? Telefone { get; set; }

    public string? Idade { get; set; }

    public string? DataInicioUpload { get; set; }

    public string? DataFimUpload { get; set; }
}
