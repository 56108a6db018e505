/*
 * Declares sealed, behaviour-free data holders made only of auto-properties. Every property other
 * than the non-nullable long keys is nullable, so an unset value stays null rather than taking a
 * default. Several numeric-looking or date-like values are typed as strings, and values such as
 * UploadAuto and ExcluirAuto are nullable longs rather than bools, so any parsing or
 * interpretation is left to the code that reads these objects.
 */
namespace OblaVo.Core.Models;

/// <summary>
/// The four crop values are separate nullable longs, so a consumer has to handle any one of them
/// being null on its own.
/// </summary>
public sealed class Configuracao
{
    public long Id { get; set; }

    public string? Codigo { get; set; }

    public string? IP { get; set; }

    public string? Versao { get; set; }

    public string? TipoGravador { get; set; }

    public string? Video { get; set; }

    public string? ImgTopo { get; set; }

    public string? ImgRodape { get; set; }

    public long? CropX { get; set; }

    public long? CropY { get; set; }

    public long? CropWidth { get; set; }

    public long? CropHeight { get; set; }

    public string? PastaProcedimentos { get; set; }

    public string? EmailCloud { get; set; }

    public string? UrlPrincipal { get; set; }

    public string? UrlSecundaria { get; set; }

    public string? ParametrosFfmpeg { get; set; }

    public long? UploadAuto { get; set; }

    public long? ExcluirAuto { get; set; }

    public long? TransmitirAoVivo { get; set; }

    public string? ParametrosFfmpegAoVivo { get; set; }

    public long? TelaPorCima { get; set; }

    public string? UrlPrincipalSD { get; set; }

    public string? UrlSecundariaSD { get; set; }

    public string? ParametrosFfmpegSD { get; set; }

    public string? ParametrosFfmpegAoVivoSD { get; set; }

    public long? ReiniciarGravador { get; set; }
}

/// <summary>
/// C1, C2 and C3 each pair with AC1, AC2 and AC3. All six are independent nullable strings, and
/// nothing here requires both halves of a pair to be set.
/// </summary>
public sealed class ConfiguracaoImpressao
{
    public long IdConfiguracaoImpressao { get; set; }

    public long? Linha { get; set; }

    public string? C1 { get; set; }

    public string? AC1 { get; set; }

    public string? C2 { get; set; }

    public string? AC2 { get; set; }

    public string? C3 { get; set; }

    public string? AC3 { get; set; }
}

public sealed class ListaIp
{
    public long IdListaIPs { get; set; }

    public string? Nome { get; set; }
}

public sealed class ProcedimentoNome
{
    public long IdProcedimentoNome { get; set; }

    public string? Nome { get; set; }
}

/// <summary>
/// Total, Usado and Data are strings, so any arithmetic or comparison on them needs explicit
/// parsing by the caller.
/// </summary>
public sealed class Cloud
{
    public long Id { get; set; }

    public string? Total { get; set; }

    public string? Usado { get; set; }

    public string? Data { get; set; }

    public string? Empresa { get; set; }
}

/// <summary>
/// Unlike the other types here, Empresa has no key property, so its instances cannot be told apart
/// by an identifier.
/// </summary>
public sealed class Empresa
{
    public string? Nome { get; set; }

    public string? Usado { get; set; }
}
