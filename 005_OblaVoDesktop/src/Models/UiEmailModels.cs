namespace OblaVo.Desktop.Models;

/// <summary>Configuração SMTP do OblaVo.</summary>
public sealed class EmailSettingsUiModel
{
    public string Servidor { get; set; } = string.Empty;
    /// <summary>
    /// 587 and SSL are the starting values; both can be edited.
    /// </summary>
    public int Porta { get; set; } = 587;
    public bool UsarSsl { get; set; } = true;
    public string Usuario { get; set; } = string.Empty;
    public string RemetenteNome { get; set; } = string.Empty;
    public string RemetenteEmail { get; set; } = string.Empty;
    public string AssuntoPadrao { get; set; } = "Seu laudo do exame";
    public string MensagemPadrao { get; set; } = "Ola! Segue em anexo o laudo do seu exame.\n\nQualquer duvida, estamos a disposicao.";

    /// <summary>Senha do servidor SMTP.</summary>
    public string Senha { get; set; } = string.Empty;

    /// <summary>
    /// A password is required only when a user name is filled in, so servers without login count as
    /// configured with only server and sender.
    /// </summary>
    public bool Configurado => !string.IsNullOrWhiteSpace(Servidor)
        && !string.IsNullOrWhiteSpace(RemetenteEmail)
        && (string.IsNullOrWhiteSpace(Usuario) || Senha.Length > 0);
}

/// <summary>Anexo listado no menu de envio: nome curto para exibir, caminho completo para o SMTP ler.</summary>
public sealed class EmailAnexoUiModel
{
    /// <summary>
    /// Keeps the full path for sending apart from the short name that ToString shows in the menu.
    /// </summary>
    public string Caminho { get; init; } = string.Empty;
    public string Nome { get; init; } = string.Empty;
    public override string ToString() => Nome;
}

/// <summary>Resultado objetivo do envio SMTP, com a mensagem já amigável para o usuário.</summary>
public sealed class EmailEnvioResultado
{
    public bool Ok { get; init; }
    public string Mensagem { get; init; } = string.Empty;
    public string Para { get; init; } = string.Empty;
}
