/*
 * Display models for the clinic screens: professional and Windows-store certificates, equipment
 * and their cleaning records, prescriptions, audit events, deleted procedures and patient history.
 * Each class holds settable raw fields and derives read-only text from them for lists and labels.
 * Optional parts are left out when blank instead of being shown empty. Properties that depend on
 * time read DateTimeOffset.Now on every access, so values such as expiry flags and remaining days
 * are never cached and can change between reads.
 */
namespace OblaVo.Desktop.Models;

/// <summary>
/// Certificado digital do profissional (CRM).
/// </summary>
public sealed class CertificadoProfissionalUiModel
{
    /// <summary>
    /// Only OrigemWindows is matched, and case-insensitively, by DoWindows; any other Origem,
    /// including an empty one, is shown as a file-based certificate.
    /// </summary>
    public const string OrigemArquivo = "arquivo";
    public const string OrigemWindows = "windows";
    public string Thumbprint { get; set; } = string.Empty;
    public string Titular { get; set; } = string.Empty;
    public string Documento { get; set; } = string.Empty;
    public string Emissor { get; set; } = string.Empty;
    public string Origem { get; set; } = OrigemArquivo;
    public string Arquivo { get; set; } = string.Empty;
    public DateTimeOffset? ValidoDe { get; set; }
    public DateTimeOffset? ValidoAte { get; set; }
    public DateTimeOffset? CadastradoUtc { get; set; }
    public string Profissional { get; set; } = string.Empty;
    public string Registro { get; set; } = string.Empty;
    public string RegistroTipo { get; set; } = "CRM";
    public string Situacao { get; set; } = string.Empty;

    /// <summary>
    /// A missing ValidoAte never counts as expired; a date equal to now already does.
    /// </summary>
    public bool Vencido => ValidoAte is { } ate && ate <= DateTimeOffset.Now;
    /// <summary>
    /// Thirty-day warning window that excludes certificates already expired: ValidoAte at now+10
    /// days gives true, at now+31 days gives false.
    /// </summary>
    public bool VenceEmBreve => !Vencido && ValidoAte is { } ate && ate <= DateTimeOffset.Now.AddDays(30);
    public bool DoWindows => string.Equals(Origem, OrigemWindows, StringComparison.OrdinalIgnoreCase);
    public string OrigemTexto => DoWindows ? "Token / repositorio do Windows" : "Arquivo .pfx guardado no OblaVo";
    public string RegistroCompleto
    {
        get
        {
            // A blank RegistroTipo falls back to CRM, so RegistroTipo blank and Registro " 12345 "
            // give "CRM 12345", and a blank Registro gives just "CRM".
            var tipo = string.IsNullOrWhiteSpace(RegistroTipo) ? "CRM" : RegistroTipo.Trim();
            return string.IsNullOrWhiteSpace(Registro) ? tipo : $"{tipo} {Registro.Trim()}";
        }
    }
    /// <summary>
    /// The date is converted to local time before formatting, so the day shown follows the
    /// machine's time zone.
    /// </summary>
    public string ValidadeTexto => ValidoAte is { } ate ? $"valido ate {ate.ToLocalTime():dd/MM/yyyy}" : "validade nao informada";

    public string Titulo
    {
        get
        {
            // Profissional wins and is trimmed; Titular is used untrimmed only when Profissional
            // is blank, and a placeholder when both are.
            if (!string.IsNullOrWhiteSpace(Profissional)) return Profissional.Trim();
            return string.IsNullOrWhiteSpace(Titular) ? "Certificado sem titular" : Titular;
        }
    }

    public string Resumo => $"{Titulo}  -  {RegistroCompleto}  -  {ValidadeTexto}";
    /// <summary>
    /// Each optional segment carries its own trailing or leading separator, so blank fields leave
    /// no doubled separators; OrigemTexto is always present. Documento "123" with Emissor and
    /// Situacao blank gives "CPF/CNPJ 123  -  Arquivo .pfx guardado no OblaVo".
    /// </summary>
    public string Detalhe => (string.IsNullOrWhiteSpace(Documento) ? string.Empty : "CPF/CNPJ " + Documento + "  -  ")
        + (string.IsNullOrWhiteSpace(Emissor) ? string.Empty : Emissor + "  -  ")
        + OrigemTexto
        + (string.IsNullOrWhiteSpace(Situacao) ? string.Empty : "  -  " + Situacao);
}

/// <summary>Certificado enxergado no repositório do Windows.</summary>
public sealed class CertificadoDisponivelUiModel
{
    public string Thumbprint { get; set; } = string.Empty;
    public string Titular { get; set; } = string.Empty;
    public string Emissor { get; set; } = string.Empty;
    public DateTimeOffset? ValidoAte { get; set; }
    public bool TemChavePrivada { get; set; }
    public string Local { get; set; } = string.Empty;
    /// <summary>Indica se o titular do certificado é uma pessoa.</summary>
    public bool EhDePessoa { get; set; } = true;
    public bool Vencido => ValidoAte is { } ate && ate <= DateTimeOffset.Now;
    /// <summary>
    /// Returns an empty string without a date, which Resumo uses to drop the "vence" segment
    /// entirely.
    /// </summary>
    public string ValidadeTexto => ValidoAte is { } ate ? ate.ToLocalTime().ToString("dd/MM/yyyy") : string.Empty;
    /// <summary>
    /// Titular and Local are always included; Local is preceded by a separator even when blank.
    /// </summary>
    public string Resumo => Titular
        + (string.IsNullOrWhiteSpace(Emissor) ? string.Empty : "  -  " + Emissor)
        + (string.IsNullOrWhiteSpace(ValidadeTexto) ? string.Empty : "  -  vence " + ValidadeTexto)
        + (Vencido ? "  -  VENCIDO" : string.Empty)
        + (TemChavePrivada ? string.Empty : "  -  sem chave privada")
        + "  -  " + Local;
}

public sealed class EquipamentoUiModel
{
    public long Id { get; set; }
    public string Nome { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public string Marca { get; set; } = string.Empty;
    public string Modelo { get; set; } = string.Empty;
    public string NumeroSerie { get; set; } = string.Empty;
    public string RegistroAnvisa { get; set; } = string.Empty;
    /// <summary>
    /// Periodicity of seven days by default; zero or negative turns cleaning control off, making
    /// ProximaLimpezaUtc null so the item is never flagged as due.
    /// </summary>
    public int PeriodicidadeDias { get; set; } = 7;
    public bool Ativo { get; set; } = true;
    public string Observacao { get; set; } = string.Empty;
    public DateTimeOffset? CriadoUtc { get; set; }
    public DateTimeOffset? AtualizadoUtc { get; set; }
    /// <summary>Data/hora da última vez em que o equipamento foi validado como limpo.</summary>
    public DateTimeOffset? UltimaLimpezaUtc { get; set; }
    /// <summary>
    /// Next cleaning is last cleaning plus the period: last at 10:00 on day 1 with a 7-day period
    /// gives 10:00 on day 8.
    /// </summary>
    public DateTimeOffset? ProximaLimpezaUtc => UltimaLimpezaUtc is { } ultima && PeriodicidadeDias > 0
        ? ultima.AddDays(PeriodicidadeDias) : null;
    public bool Vencida => ProximaLimpezaUtc is { } prox && prox <= DateTimeOffset.Now;
    /// <summary>
    /// One-day warning window, excluding overdue items, so it reads as "due today" in
    /// SituacaoLimpeza.
    /// </summary>
    public bool VenceEmBreve => !Vencida && ProximaLimpezaUtc is { } prox && prox <= DateTimeOffset.Now.AddDays(1);
    /// <summary>
    /// Blank parts are skipped but kept parts are not trimmed.
    /// </summary>
    public string DescricaoCurta => string.Join(" ", new[] { Nome, Marca, Modelo }.Where(parte => !string.IsNullOrWhiteSpace(parte)));
    public string Identificacao => string.IsNullOrWhiteSpace(NumeroSerie)
        ? DescricaoCurta
        : $"{DescricaoCurta} (série {NumeroSerie.Trim()})";

    public string SituacaoLimpeza
    {
        get
        {
            // The periodicity check comes first so an uncontrolled item without any cleaning reads
            // "sem controle de validade", not "sem limpeza registrada".
            if (PeriodicidadeDias <= 0) return "sem controle de validade";
            if (UltimaLimpezaUtc is null) return "sem limpeza registrada";

            var ultimaTexto = UltimaLimpezaUtc.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
            if (Vencida)
            {
                return $"LIMPEZA VENCIDA (última em {ultimaTexto})";
            }

            // ProximaLimpezaUtc is non-null here because both guards above passed, which is what
            // lets the null-forgiving access through.
            var proximaTexto = ProximaLimpezaUtc!.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
            return VenceEmBreve
                ? $"limpeza vence hoje ({proximaTexto})"
                : $"limpeza em dia (próxima {proximaTexto})";
        }
    }

    /// <summary>
    /// Also returned by ToString, so controls that display the object directly show this label.
    /// </summary>
    public string Rotulo => $"{Identificacao} — {SituacaoLimpeza}";
    public override string ToString() => Rotulo;
}

/// <summary>Tipo de registro de limpeza de equipamento.</summary>
public static class EquipamentoLimpezaTipo
{
    public const string Limpeza = "limpeza";
    public const string Desinfeccao = "desinfeccao";
    public const string Esterilizacao = "esterilizacao";

    /// <summary>
    /// Input is trimmed and lowercased before matching, so " LIMPEZA " gives "Limpeza"; null, empty
    /// and any unknown value fall to "Desinfecção", the same as the desinfeccao constant.
    /// </summary>
    public static string Rotulo(string? tipo) => (tipo ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        Limpeza => "Limpeza",
        Esterilizacao => "Esterilização",
        _ => "Desinfecção"
    };
}

public sealed class EquipamentoLimpezaUiModel
{
    public long Id { get; set; }
    public long IdEquipamento { get; set; }
    /// <summary>
    /// Default type matches Rotulo's fallback label.
    /// </summary>
    public string Tipo { get; set; } = EquipamentoLimpezaTipo.Desinfeccao;
    public string Produto { get; set; } = string.Empty;
    public string Lote { get; set; } = string.Empty;
    public string Operador { get; set; } = string.Empty;
    public string Observacao { get; set; } = string.Empty;
    public long? IdProcedimento { get; set; }
    public DateTimeOffset? InicioUtc { get; set; }
    public DateTimeOffset? FimUtc { get; set; }
    /// <summary>Nome do equipamento, para listagens que não filtram por aparelho.</summary>
    public string NomeEquipamento { get; set; } = string.Empty;
    public string Resumo
    {
        get
        {
            // The type label always leads the optional parts, which are appended in a fixed order:
            // start time, product, batch, operator.
            var partes = new List<string> { EquipamentoLimpezaTipo.Rotulo(Tipo) };
            if (InicioUtc is { } inicio) partes.Add(inicio.ToLocalTime().ToString("dd/MM/yyyy HH:mm"));
            if (!string.IsNullOrWhiteSpace(Produto)) partes.Add(Produto.Trim());
            if (!string.IsNullOrWhiteSpace(Lote)) partes.Add($"lote {Lote.Trim()}");
            if (!string.IsNullOrWhiteSpace(Operador)) partes.Add($"por {Operador.Trim()}");
            // The equipment name is inserted at the front after the rest is built, giving e.g.
            // "Probe X · Desinfecção · 01/02/2024 08:00 · lote 7".
            if (!string.IsNullOrWhiteSpace(NomeEquipamento)) partes.Insert(0, NomeEquipamento.Trim());
            return string.Join(" · ", partes);
        }
    }
    public override string ToString() => Resumo;
}

/// <summary>Medicamento + dose + orientação gravados num laudo.</summary>
public sealed class PrescricaoUiModel
{
    public long Id { get; set; }
    public long IdLaudo { get; set; }
    public int Ordem { get; set; }
    public string Medicamento { get; set; } = string.Empty;
    public string Dose { get; set; } = string.Empty;
    public string Posologia { get; set; } = string.Empty;
    public string Quantidade { get; set; } = string.Empty;
    public string Orientacao { get; set; } = string.Empty;

    public string Resumo
    {
        get
        {
            // Medicamento is always added, even blank; the other parts are only added when
            // non-blank.
            var partes = new List<string> { Medicamento.Trim() };
            if (!string.IsNullOrWhiteSpace(Dose)) partes.Add(Dose.Trim());
            if (!string.IsNullOrWhiteSpace(Posologia)) partes.Add(Posologia.Trim());
            if (!string.IsNullOrWhiteSpace(Quantidade)) partes.Add(Quantidade.Trim());
            // The length filter removes a blank medication entry so the result does not start with
            // a separator.
            return string.Join(" — ", partes.Where(parte => parte.Length > 0));
        }
    }
    public override string ToString() => Resumo;
}

/// <summary>Evento da trilha de auditoria.</summary>
public sealed class AuditoriaEventoUiModel
{
    public long Id { get; set; }
    public DateTimeOffset? QuandoUtc { get; set; }
    public string Categoria { get; set; } = string.Empty;
    public string Acao { get; set; } = string.Empty;
    public string Descricao { get; set; } = string.Empty;
    public long? IdProcedimento { get; set; }
    public string Paciente { get; set; } = string.Empty;
    public string Usuario { get; set; } = string.Empty;
    public string Nivel { get; set; } = "informativo";

    /// <summary>
    /// A missing timestamp gives an empty string, so Resumo then starts with the separator.
    /// </summary>
    public string QuandoTexto => QuandoUtc?.ToLocalTime().ToString("dd/MM/yyyy HH:mm") ?? string.Empty;
    /// <summary>
    /// Categoria and Acao are always included even when blank; Paciente and Descricao only when
    /// present.
    /// </summary>
    public string Resumo => $"{QuandoTexto} · {Categoria} · {Acao}"
        + (string.IsNullOrWhiteSpace(Paciente) ? string.Empty : $" · {Paciente}")
        + (string.IsNullOrWhiteSpace(Descricao) ? string.Empty : $" · {Descricao}");
    public override string ToString() => Resumo;
}

/// <summary>Procedimento que está na lixeira de exclusões, recuperável até expirar.</summary>
public sealed class ProcedimentoLixeiraUiModel
{
    public long IdProcedimento { get; set; }
    public string Paciente { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public string Procedimento { get; set; } = string.Empty;
    public string Data { get; set; } = string.Empty;
    public DateTimeOffset? DeletadoUtc { get; set; }
    public string DeletadoPor { get; set; } = string.Empty;
    public DateTimeOffset? ExpiracaoUtc { get; set; }

    /// <summary>
    /// Remaining days are rounded up and clamped at zero: 1.2 days left gives 2, an expiry in the
    /// past gives 0, and a missing expiry also gives 0.
    /// </summary>
    public int DiasRestantes => ExpiracaoUtc is { } expira
        ? Math.Max(0, (int)Math.Ceiling((expira - DateTimeOffset.Now).TotalDays))
        : 0;

    /// <summary>
    /// Procedimento is used when Tipo is blank; "por" follows the deletion date with no separator
    /// of its own, and the days-to-expire segment is always appended.
    /// </summary>
    public string Resumo => $"{(string.IsNullOrWhiteSpace(Paciente) ? "Paciente sem nome" : Paciente.Trim())} · {(string.IsNullOrWhiteSpace(Tipo) ? Procedimento : Tipo)}"
        + (string.IsNullOrWhiteSpace(Data) ? string.Empty : $" · {Data}")
        + (DeletadoUtc is { } deletado ? $" · excluído em {deletado.ToLocalTime():dd/MM/yyyy HH:mm}" : string.Empty)
        + (string.IsNullOrWhiteSpace(DeletadoPor) ? string.Empty : $" por {DeletadoPor.Trim()}")
        + $" · {DiasRestantes} dia(s) para expirar";
    public override string ToString() => Resumo;
}

/// <summary>Procedimento de um paciente exibido no histórico.</summary>
public sealed class HistoricoPacienteUiModel
{
    public long IdProcedimento { get; set; }
    public string Paciente { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public string Procedimento { get; set; } = string.Empty;
    public DateTimeOffset? Data { get; set; }
    public string StatusLaudo { get; set; } = string.Empty;
    public string ConclusaoResumo { get; set; } = string.Empty;

    /// <summary>
    /// A missing date shows "sem data"; like Lixeira, the procedure name replaces a blank Tipo.
    /// </summary>
    public string Resumo => $"{Data?.ToLocalTime().ToString("dd/MM/yyyy HH:mm") ?? "sem data"} · {(string.IsNullOrWhiteSpace(Tipo) ? Procedimento : Tipo)}"
        + (string.IsNullOrWhiteSpace(StatusLaudo) ? string.Empty : $" · laudo {StatusLaudo}")
        + (string.IsNullOrWhiteSpace(ConclusaoResumo) ? string.Empty : $" · {ConclusaoResumo}");
    public override string ToString() => Resumo;
}
