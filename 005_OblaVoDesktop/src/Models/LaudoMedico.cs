/*
 * Holds the status and material-tracking keys for medical reports, their display labels, the
 * template and phrase model, and the report record itself. Every lookup trims and lowercases its
 * input and treats null as empty, so stored keys stay lowercase. Unknown values fall back to a
 * default label rather than failing. The field keys listed in LaudoRegistro.Secoes are the same
 * keys used by the section switches in LaudoRegistro and LaudoModelo.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OblaVo.Desktop.Models;

public static class LaudoStatus
{
    public const string Rascunho = "rascunho";
    public const string Finalizado = "finalizado";
    public const string Entregue = "entregue";
    public const string Visualizado = "visualizado";

    /// <summary>
    /// Null, blank or unknown status yields "Sem laudo"; for example " Entregue " trims and
    /// lowercases to "entregue" and returns "Entregue".
    /// </summary>
    public static string Rotulo(string? status)
        => (status ?? "").Trim().ToLowerInvariant() switch
        {
            Rascunho => "Rascunho",
            Finalizado => "Finalizado",
            Entregue => "Entregue",
            Visualizado => "Visualizado",
            _ => "Sem laudo"
        };

    /// <summary>
    /// Only finalizado, entregue and visualizado count as finished; rascunho, blank and unknown
    /// values return false.
    /// </summary>
    public static bool EstaFinalizado(string? status)
    {
        var valor = (status ?? "").Trim().ToLowerInvariant();
        return valor == Finalizado || valor == Entregue || valor == Visualizado;
    }
}

/// <summary>
/// Campo is the lowercase key accepted by TextoDaSecao and DefinirSecao, Rotulo is the on-screen
/// label and RotuloPdf is the uppercase heading.
/// </summary>
public sealed record LaudoSecao(string Campo, string Rotulo, string RotuloPdf);

/// <summary>
/// Tipo do material registrado junto do laudo.
/// </summary>
public static class LaudoRastreioTipo
{
    public const string Biopsia = "biopsia";
    public const string HPylori = "hpylori";
    public const string Histopatologico = "histopatologico";
    public const string Outro = "outro";

    /// <summary>
    /// The "outro" key has no arm of its own; it and any unknown or empty type fall to "Outro
    /// material".
    /// </summary>
    public static string Rotulo(string? tipo)
        => (tipo ?? "").Trim().ToLowerInvariant() switch
        {
            Biopsia => "Biopsia",
            HPylori => "H. pylori",
            Histopatologico => "Histopatologico",
            _ => "Outro material"
        };
}

/// <summary>
/// Ciclo de vida do material: pedido no exame, coleta realizada,
/// envio ao laboratorio e resultado recebido.
/// </summary>
public static class LaudoRastreioStatus
{
    public const string Solicitado = "solicitado";
    public const string Coletado = "coletado";
    public const string Enviado = "enviado";
    public const string Resultado = "resultado";

    /// <summary>
    /// Empty or unknown values are labeled the same as the solicitado key, so a missing status
    /// reads as requested.
    /// </summary>
    public static string Rotulo(string? status)
        => (status ?? "").Trim().ToLowerInvariant() switch
        {
            Coletado => "Coletado no exame",
            Enviado => "Enviado ao laboratorio",
            Resultado => "Resultado recebido",
            _ => "Solicitado"
        };
}

/// <summary>
/// Frase pronta ou modelo inteiro de laudo. Os exemplos que acompanham o app
/// sao marcados por <see cref="Semente"/>.
///
/// <para><see cref="Tipo"/> separa os dois usos:
/// "M" = modelo de laudo completo, "F" = frase que preenche uma secao.</para>
/// </summary>
public sealed class LaudoModelo
{
    public long Id { get; set; }
    public string Nome { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to a full template; because EhFrase compares case-insensitively, "f" is also a
    /// phrase.
    /// </summary>
    public string Tipo { get; set; } = "M";
    public string Categoria { get; set; } = string.Empty;
    public string TipoExame { get; set; } = string.Empty;
    /// <summary>So vale para frase: a secao do laudo onde ela entra.</summary>
    public string Secao { get; set; } = string.Empty;
    /// <summary>Texto da frase (secao inteira).</summary>
    public string Conteudo { get; set; } = string.Empty;
    public string Indicacao { get; set; } = string.Empty;
    public string Tecnica { get; set; } = string.Empty;
    public string Achados { get; set; } = string.Empty;
    public string Conclusao { get; set; } = string.Empty;
    public string Recomendacoes { get; set; } = string.Empty;
    /// <summary>
    /// Usage count appears in Resumo only when greater than zero.
    /// </summary>
    public int Uso { get; set; }
    public bool Favorito { get; set; }
    public bool Ativo { get; set; } = true;
    /// <summary>
    /// Chave do exemplo de fabrica; vazia nos modelos da clinica.
    /// </summary>
    public string Semente { get; set; } = string.Empty;

    /// <summary>Valor de uma secao, pela mesma chave de <see cref="LaudoRegistro.TextoDaSecao"/>.</summary>
    public string TextoDaSecao(string? campo) => (campo ?? "").Trim().ToLowerInvariant() switch
    {
        "indicacao" => Indicacao,
        "tecnica" => Tecnica,
        "achados" => Achados,
        "conclusao" => Conclusao,
        "recomendacoes" => Recomendacoes,
        _ => Conteudo,
    };

    /// <summary>
    /// Any Tipo other than F, including empty, is treated as a template.
    /// </summary>
    public bool EhFrase => string.Equals(Tipo, "F", StringComparison.OrdinalIgnoreCase);
    public string RotuloTipo => EhFrase ? "Frase" : "Modelo";

    /// <summary>Resumo que descreve a linha na tela.</summary>
    public string Resumo
    {
        // Parts are added in fixed order and blank ones skipped; for example Categoria
        // "Digestiva", TipoExame "EDA", Uso 3 and empty Semente give "Digestiva · EDA · usado 3x ·
        // da clinica".
        get
        {
            var partes = new List<string>();
            if (!string.IsNullOrWhiteSpace(Categoria)) partes.Add(Categoria.Trim());
            if (!string.IsNullOrWhiteSpace(TipoExame)) partes.Add(TipoExame.Trim());
            // Secao is shown only for phrases, since templates fill every section.
            if (EhFrase && !string.IsNullOrWhiteSpace(Secao)) partes.Add("secao " + Secao.Trim());
            if (Uso > 0) partes.Add("usado " + Uso + "x");
            // The origin part is always appended, so the summary is never empty.
            partes.Add(string.IsNullOrWhiteSpace(Semente) ? "da clinica" : "do pacote");
            return string.Join(" · ", partes);
        }
    }
}

public sealed class LaudoRegistro
{
    public long Id { get; set; }
    public long IdProcedimento { get; set; }
    public long? IdModelo { get; set; }
    /// <summary>
    /// New reports start as drafts; LaudoStatus.EstaFinalizado returns false for this value.
    /// </summary>
    public string Status { get; set; } = LaudoStatus.Rascunho;
    public string Titulo { get; set; } = string.Empty;
    public string Indicacao { get; set; } = string.Empty;
    public string Tecnica { get; set; } = string.Empty;
    public string Achados { get; set; } = string.Empty;
    public string Conclusao { get; set; } = string.Empty;
    public string Recomendacoes { get; set; } = string.Empty;
    public string Observacoes { get; set; } = string.Empty;
    public string ProfissionalNome { get; set; } = string.Empty;
    public string ProfissionalCRM { get; set; } = string.Empty;
    public int Versao { get; set; } = 1;
    public string PdfArquivo { get; set; } = string.Empty;
    public DateTimeOffset? CriadoUtc { get; set; }
    public DateTimeOffset? AtualizadoUtc { get; set; }
    public DateTimeOffset? FinalizadoUtc { get; set; }
    public DateTimeOffset? EntregueUtc { get; set; }
    public DateTimeOffset? VisualizadoUtc { get; set; }
    public DateTimeOffset? AssinadoUtc { get; set; }
    public string AssinaturaTitular { get; set; } = string.Empty;
    public string AssinaturaEmissor { get; set; } = string.Empty;
    public string AssinaturaThumbprint { get; set; } = string.Empty;
    public DateTimeOffset? EnviadoNuvemUtc { get; set; }
    public long? IdRemoto { get; set; }
    public bool Existe { get; set; }

    /// <summary>
    /// Order here sets section order for callers that iterate it; observacoes exists on the report
    /// but LaudoModelo has no such field and returns Conteudo for that key.
    /// </summary>
    public static IReadOnlyList<LaudoSecao> Secoes { get; } =
    [
        new("indicacao", "Indicação", "INDICAÇÃO"),
        new("tecnica", "Técnica", "TÉCNICA"),
        new("achados", "Achados", "ACHADOS"),
        new("conclusao", "Conclusão", "CONCLUSÃO"),
        new("recomendacoes", "Recomendações", "RECOMENDAÇÕES"),
        new("observacoes", "Observações", "OBSERVAÇÕES"),
    ];

    public string StatusRotulo => LaudoStatus.Rotulo(Status);

    /// <summary>
    /// Signed state depends only on AssinadoUtc being set, not on the titular or thumbprint fields.
    /// </summary>
    public bool Assinado => AssinadoUtc.HasValue;

    /// <summary>
    /// Returns empty when unsigned; otherwise the issuer appears in parentheses only when not
    /// blank, and the time is converted to local time in dd/MM/yyyy HH:mm.
    /// </summary>
    public string AssinaturaResumo => AssinadoUtc.HasValue
        ? $"Assinado digitalmente por {AssinaturaTitular}{(string.IsNullOrWhiteSpace(AssinaturaEmissor) ? string.Empty : $" ({AssinaturaEmissor})")} em {AssinadoUtc.Value.ToLocalTime():dd/MM/yyyy HH:mm}"
        : string.Empty;

    /// <summary>
    /// Unknown or null keys return empty here, unlike LaudoModelo.TextoDaSecao, which falls back to
    /// Conteudo.
    /// </summary>
    public string TextoDaSecao(string campo) => (campo ?? "").Trim().ToLowerInvariant() switch
    {
        "indicacao" => Indicacao,
        "tecnica" => Tecnica,
        "achados" => Achados,
        "conclusao" => Conclusao,
        "recomendacoes" => Recomendacoes,
        "observacoes" => Observacoes,
        _ => string.Empty
    };

    /// <summary>
    /// Keys outside the six sections are silently ignored and the value is stored as given, without
    /// trimming.
    /// </summary>
    public void DefinirSecao(string campo, string valor)
    {
        switch ((campo ?? "").Trim().ToLowerInvariant())
        {
            case "indicacao": Indicacao = valor; break;
            case "tecnica": Tecnica = valor; break;
            case "achados": Achados = valor; break;
            case "conclusao": Conclusao = valor; break;
            case "recomendacoes": Recomendacoes = valor; break;
            case "observacoes": Observacoes = valor; break;
        }
    }

    /// <summary>
    /// Whitespace-only text counts as empty; Titulo, signature and professional fields are not
    /// checked.
    /// </summary>
    public bool Vazio()
        => string.IsNullOrWhiteSpace(Indicacao)
           && string.IsNullOrWhiteSpace(Tecnica)
           && string.IsNullOrWhiteSpace(Achados)
           && string.IsNullOrWhiteSpace(Conclusao)
           && string.IsNullOrWhiteSpace(Recomendacoes)
           && string.IsNullOrWhiteSpace(Observacoes);
}
