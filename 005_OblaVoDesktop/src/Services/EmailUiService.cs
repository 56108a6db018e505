/*
 * Stores SMTP settings as indented JSON in the application's root directory and sends plain-text
 * mail with file attachments through SmtpClient. The password is encrypted with Windows DPAPI for
 * the current user and stored as Base64. CarregarAsync reads the file into the UI model, filling a
 * default subject and body when they are blank and decrypting the password. SalvarAsync trims and
 * clamps the values before encrypting and writing them. EnviarAsync works from a UI model and
 * turns expected SMTP, format and IO failures into an EmailEnvioResultado instead of throwing;
 * only the private RegistroEmail type defines the file's layout.
 */
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Text.Json;
using OblaVo.Core.Storage;
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

/// <summary>
/// Configuração leve de e-mail para desktop:
/// - guarda servidor/porta/remetente em JSON local
/// - protege a senha com DPAPI do Windows (CurrentUser)
/// - expõe validação simples e tratamento amigável de erros
/// </summary>
public sealed class EmailUiService
{
    private const string ArquivoConfiguracao = "email-smtp.json";

    /// <summary>
    /// Extra entropy for DPAPI: Protect and Unprotect must use the same bytes, so changing them
    /// makes every saved password load as empty.
    /// </summary>
    private static readonly byte[] Entropia = Encoding.UTF8.GetBytes("OblaVo.Email.v1");
    /// <summary>
    /// Case-insensitive matching lets a hand-edited file with different key casing still load.
    /// </summary>
    private static readonly JsonSerializerOptions Opcoes = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly OblaVoPaths _paths;

    public EmailUiService(OblaVoPaths paths)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
    }

    private string Caminho => Path.Combine(_paths.RootDirectory, ArquivoConfiguracao);

    public async Task<EmailSettingsUiModel> CarregarAsync(CancellationToken cancellationToken = default)
    {
        // A missing file is the normal first-run case and yields the model's defaults.
        if (!File.Exists(Caminho))
        {
            return new EmailSettingsUiModel();
        }

        try
        {
            var conteudo = await File.ReadAllTextAsync(Caminho, cancellationToken).ConfigureAwait(false);
            // A JSON literal null deserializes to null, so a record with defaults (port 587, SSL
            // on) is used instead.
            var registro = JsonSerializer.Deserialize<RegistroEmail>(conteudo, Opcoes) ?? new RegistroEmail();
            // The default subject and body are filled in only here; a blank value is saved as
            // blank, so the default reappears on every load.
            return new EmailSettingsUiModel
            {
                Servidor = registro.Servidor,
                Porta = registro.Porta,
                UsarSsl = registro.UsarSsl,
                Usuario = registro.Usuario,
                RemetenteNome = registro.RemetenteNome,
                RemetenteEmail = registro.RemetenteEmail,
                AssuntoPadrao = string.IsNullOrWhiteSpace(registro.AssuntoPadrao) ? "Seu laudo do exame" : registro.AssuntoPadrao,
                MensagemPadrao = string.IsNullOrWhiteSpace(registro.MensagemPadrao) ? "Segue em anexo o laudo do seu exame." : registro.MensagemPadrao,
                Senha = Desproteger(registro.SenhaProtegida)
            };
        }
        catch (Exception ex) when (ex is IOException or JsonException or System.Security.Cryptography.CryptographicException)
        {
            // An unreadable or malformed file resets the settings shown in the UI instead of
            // raising an error.
            return new EmailSettingsUiModel();
        }
    }

    public async Task SalvarAsync(EmailSettingsUiModel configuracao, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(configuracao);

        // Nulls become empty strings and text is trimmed, except the body, so its line breaks
        // survive; the port is clamped, e.g. 0 becomes 1 and 70000 becomes 65535.
        var registro = new RegistroEmail
        {
            Servidor = (configuracao.Servidor ?? string.Empty).Trim(),
            Porta = Math.Clamp(configuracao.Porta, 1, 65535),
            UsarSsl = configuracao.UsarSsl,
            Usuario = (configuracao.Usuario ?? string.Empty).Trim(),
            RemetenteNome = (configuracao.RemetenteNome ?? string.Empty).Trim(),
            RemetenteEmail = (configuracao.RemetenteEmail ?? string.Empty).Trim(),
            AssuntoPadrao = (configuracao.AssuntoPadrao ?? string.Empty).Trim(),
            MensagemPadrao = configuracao.MensagemPadrao ?? string.Empty,
            SenhaProtegida = Proteger(configuracao.Senha)
        };

        Directory.CreateDirectory(_paths.RootDirectory);
        var json = JsonSerializer.Serialize(registro, Opcoes);
        // UTF-8 without a BOM; the whole file is replaced on each save.
        await File.WriteAllTextAsync(Caminho, json, new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Envia mensagem com anexo. Nunca lança exceção para falhas de rede/SMTP: devolve o motivo amigável.</summary>
    public async Task<EmailEnvioResultado> EnviarAsync(
        EmailSettingsUiModel configuracao,
        string para,
        string assunto,
        string mensagem,
        IReadOnlyList<EmailAnexoUiModel> anexos,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(configuracao);

        // Before the try, only a null configuracao can throw; an empty recipient returns a
        // friendly result.
        var destino = (para ?? string.Empty).Trim();
        if (destino.Length == 0)
        {
            return new EmailEnvioResultado { Ok = false, Mensagem = "Informe o e-mail do destinatario." };
        }

        // Nothing is contacted when the model's Configurado flag is false.
        if (!configuracao.Configurado)
        {
            return new EmailEnvioResultado { Ok = false, Mensagem = "O e-mail ainda nao esta configurado. Abra Configuracoes -> E-mail e informe o servidor, o remetente e a senha." };
        }

        try
        {
            // The sender's display name falls back to the address. Disposing the message also
            // disposes its attachments and releases their file handles.
            using var mensagemEmail = new MailMessage
            {
                From = new MailAddress(configuracao.RemetenteEmail, string.IsNullOrWhiteSpace(configuracao.RemetenteNome) ? configuracao.RemetenteEmail : configuracao.RemetenteNome),
                Subject = string.IsNullOrWhiteSpace(assunto) ? configuracao.AssuntoPadrao : assunto.Trim(),
                Body = string.IsNullOrWhiteSpace(mensagem) ? configuracao.MensagemPadrao : mensagem,
                IsBodyHtml = false
            };
            // A malformed recipient address throws FormatException here, which the filter below
            // turns into a result.
            mensagemEmail.To.Add(destino);

            // Attachments with a blank path or a missing file are skipped silently. The success
            // message counts only what was attached: three requested with one missing reports 2.
            foreach (var anexo in anexos ?? Array.Empty<EmailAnexoUiModel>())
            {
                if (!string.IsNullOrWhiteSpace(anexo.Caminho) && File.Exists(anexo.Caminho))
                {
                    mensagemEmail.Attachments.Add(new Attachment(anexo.Caminho));
                }
            }

            // The port is clamped again because the model passed in may not have gone through
            // SalvarAsync. The timeout is 60 seconds.
            using var cliente = new SmtpClient(configuracao.Servidor, Math.Clamp(configuracao.Porta, 1, 65535))
            {
                EnableSsl = configuracao.UsarSsl,
                DeliveryMethod = SmtpDeliveryMethod.Network,
                Timeout = 60000
            };

            // Without a user name, no credentials are set and the mail is sent unauthenticated.
            if (!string.IsNullOrWhiteSpace(configuracao.Usuario))
            {
                cliente.UseDefaultCredentials = false;
                cliente.Credentials = new NetworkCredential(configuracao.Usuario, configuracao.Senha);
            }

            // OperationCanceledException is not in the catch filter, so cancellation reaches the
            // caller as an exception.
            await cliente.SendMailAsync(mensagemEmail, cancellationToken).ConfigureAwait(false);

            return new EmailEnvioResultado
            {
                Ok = true,
                Para = destino,
                Mensagem = $"E-mail enviado para {destino} ({mensagemEmail.Attachments.Count} anexo(s))."
            };
        }
        catch (Exception ex) when (ex is SmtpException or InvalidOperationException or FormatException or IOException)
        {
            // The server's own message is kept and followed by a hint pointing to the settings
            // screen.
            return new EmailEnvioResultado
            {
                Ok = false,
                Para = destino,
                Mensagem = "O servidor de e-mail recusou o envio: " + ex.Message + "\n\nConfira o servidor, a porta, o SSL e a senha em Configuracoes -> E-mail."
            };
        }
    }

    /// <summary>
    /// A null password is encrypted as an empty string. Base64 makes the encrypted bytes storable
    /// as a JSON string.
    /// </summary>
    private static string Proteger(string senha)
    {
        return Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(
            Encoding.UTF8.GetBytes(senha ?? string.Empty),
            Entropia,
            System.Security.Cryptography.DataProtectionScope.CurrentUser));
    }

    private static string Desproteger(string protegida)
    {
        // A blank stored value skips DPAPI entirely.
        if (string.IsNullOrWhiteSpace(protegida))
        {
            return string.Empty;
        }

        try
        {
            var bytes = System.Security.Cryptography.ProtectedData.Unprotect(
                Convert.FromBase64String(protegida),
                Entropia,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception ex) when (ex is FormatException or System.Security.Cryptography.CryptographicException)
        {
            // Invalid Base64, or data encrypted by another Windows user or machine, yields an
            // empty password that the user must type again.
            return string.Empty;
        }
    }

    /// <summary>
    /// Property names are the JSON keys; renaming one makes existing files load that field at its
    /// default.
    /// </summary>
    private sealed class RegistroEmail
    {
        public string Servidor { get; set; } = string.Empty;
        public int Porta { get; set; } = 587;
        public bool UsarSsl { get; set; } = true;
        public string Usuario { get; set; } = string.Empty;
        public string RemetenteNome { get; set; } = string.Empty;
        public string RemetenteEmail { get; set; } = string.Empty;
        public string AssuntoPadrao { get; set; } = string.Empty;
        public string MensagemPadrao { get; set; } = string.Empty;
        public string SenhaProtegida { get; set; } = string.Empty;
    }
}
