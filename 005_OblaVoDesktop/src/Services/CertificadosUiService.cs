using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using OblaVo.Core.Storage;
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

/// <summary>
/// Keeps certificados.json and the copied .pfx files under OblaVoPaths.RootDirectory. Each
/// operation reads the whole file, changes it in memory and rewrites it, and the thumbprint,
/// compared ignoring case, identifies a record.
/// </summary>
public sealed class CertificadosUiService
{
    private const string ArquivoMetadados = "certificados.json";
    private const string PastaCertificados = "Certificados";

    /// <summary>
    /// The entropy is part of every stored SenhaProtegida. If these bytes change, Desproteger can
    /// no longer decrypt older entries and returns an empty string, so Abrir fails with the "envie
    /// o .pfx de novo" message.
    /// </summary>
    private static readonly byte[] Entropia = Encoding.UTF8.GetBytes("OblaVo.CertificadoDigital.v1");
    private static readonly CultureInfo Brasileira = CultureInfo.GetCultureInfo("pt-BR");
    private static readonly JsonSerializerOptions OpcoesJson = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly OblaVoPaths _paths;

    public CertificadosUiService(OblaVoPaths paths)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
    }

    /// <summary>
    /// The copied .pfx files live here, under the same root as certificados.json.
    /// </summary>
    public string Pasta => Path.Combine(_paths.RootDirectory, PastaCertificados);

    private string CaminhoMetadados => Path.Combine(_paths.RootDirectory, ArquivoMetadados);

    public async Task<IReadOnlyList<CertificadoProfissionalUiModel>> ListarAsync(
        CancellationToken cancellationToken = default)
    {
        var pacote = await LerPacoteAsync(cancellationToken, paraGravar: false).ConfigureAwait(false);
        var itens = new List<CertificadoProfissionalUiModel>();

        foreach (var registro in pacote.Certificados)
        {
            var modelo = ParaModelo(registro);
            modelo.Situacao = DescreverSituacao(registro, modelo);
            itens.Add(modelo);
        }

        // Entries are sorted by title, then by full registration, in the current culture and
        // ignoring case. ParaModelo's output is computed per entry, and Situacao is set before
        // sorting.
        return itens
            .OrderBy(certificado => certificado.Titulo, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(certificado => certificado.RegistroCompleto, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Lista os certificados instalados no repositorio do Windows (usuario e computador),
    /// so os que tem chave privada, sem repetir certificados com a mesma impressao digital.
    /// Da preferencia aos certificados de pessoa; se nao houver nenhum, devolve todos.
    /// </summary>
    /// <remarks>
    /// A leitura do repositorio pode bloquear um pouco, por isso a tela deve chamar em uma
    /// tarefa de fundo.
    /// </remarks>
    public IReadOnlyList<CertificadoDisponivelUiModel> ListarDoWindows()
    {
        var encontrados = new List<CertificadoDisponivelUiModel>();

        // LocalMachine tambem vale: token ligado a uma maquina e usado por contas diferentes.
        foreach (var local in new[]
                 {
                     (StoreLocation.CurrentUser, "usuario"),
                     (StoreLocation.LocalMachine, "computador")
                 })
        {
            try
            {
                using var loja = new X509Store(StoreName.My, local.Item1);
                // So abre; nao cria nem altera nada no repositorio do usuario.
                loja.Open(OpenFlags.OpenExistingOnly);

                foreach (var certificado in loja.Certificates)
                {
                    // Certificates without a private key are never listed, so TemChavePrivada is
                    // always true here.
                    if (certificado == null || !certificado.HasPrivateKey)
                    {
                        continue; // sem chave privada nao serve para assinar
                    }

                    encontrados.Add(new CertificadoDisponivelUiModel
                    {
                        Thumbprint = certificado.Thumbprint ?? string.Empty,
                        Titular = DescreverTitular(certificado),
                        Emissor = certificado.Issuer ?? string.Empty,
                        ValidoAte = certificado.NotAfter.ToLocalTime(),
                        TemChavePrivada = true,
                        Local = local.Item2,
                        EhDePessoa = EhCertificadoDePessoa(certificado)
                    });
                }
            }
            catch (CryptographicException)
            {
                // repositorio indisponivel (politica, leitora sem token): segue com o outro
            }
        }

        // O mesmo certificado pode estar nos dois repositorios; fica um so.
        var pessoa = encontrados
            .Where(item => item.EhDePessoa)
            .ToList();

        // Duplicates are removed after filtering and ignore case. When a certificate exists in
        // both stores, the CurrentUser entry is kept, since that store is read first.
        return (pessoa.Count > 0 ? pessoa : encontrados)
            .GroupBy(item => item.Thumbprint, StringComparer.OrdinalIgnoreCase)
            .Select(grupo => grupo.First())
            .OrderBy(item => item.Titular, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>Decide se o certificado serve para assinar documentos/receitas (uso de assinatura).</summary>
    /// <remarks>
    /// Recusa os que so declaram autenticacao de servidor no uso estendido e os que trazem a
    /// extensao "Key Usage" sem assinatura digital.
    /// </remarks>
    internal static bool EhCertificadoDePessoa(X509Certificate2 certificado)
    {
        bool temAutenticacaoServidor = false;
        bool temAssinatura = false;

        foreach (X509Extension extensao in certificado.Extensions)
        {
            if (extensao is not X509EnhancedKeyUsageExtension uso)
            {
                continue;
            }

            foreach (var oid in uso.EnhancedKeyUsages)
            {
                switch (oid.Value)
                {
                    case "1.3.6.1.5.5.7.3.4": // E-mail (assinatura S/MIME)
                    case "1.3.6.1.5.5.7.3.2": // Autenticacao de cliente
                        temAssinatura = true;
                        break;
                    case "1.3.6.1.5.5.7.3.1": // Autenticacao de servidor
                        temAutenticacaoServidor = true;
                        break;
                }
            }
        }

        // Server authentication alone rejects the certificate. If it also lists e-mail or client
        // authentication, it stays in.
        if (temAutenticacaoServidor && !temAssinatura)
        {
            return false; // so autentica servidor (HTTPS)
        }

        // A certificate with no Key Usage extension passes. Only a Key Usage present without
        // DigitalSignature rejects it. The first Key Usage extension found decides.
        foreach (var extensao in certificado.Extensions)
        {
            if (extensao is not X509KeyUsageExtension usos)
            {
                continue;
            }

            if ((usos.KeyUsages & X509KeyUsageFlags.DigitalSignature) != 0)
            {
                break; // tem "KeyUsage" e serve para assinatura
            }

            return false; // tem "KeyUsage", mas sem assinatura digital
        }

        return true;
    }

    /// <summary>
    /// Registra um certificado .pfx/.p12 de pessoa: copia o pacote para a pasta de
    /// certificados do OblaVo e guarda os metadados (nunca a senha em claro).
    /// </summary>
    public async Task<CertificadoProfissionalUiModel> ImportarArquivoAsync(
        string caminhoOrigem,
        string senha,
        string profissional,
        string registro,
        string registroTipo,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(caminhoOrigem) || !File.Exists(caminhoOrigem))
        {
            throw new FileNotFoundException("Nao encontrei o arquivo do certificado.", caminhoOrigem);
        }

        // The extension is lower-cased, so ".PFX" and ".P12" are also accepted.
        string extensao = Path.GetExtension(caminhoOrigem).ToLowerInvariant();
        if (extensao is not ".pfx" and not ".p12")
        {
            throw new InvalidOperationException(
                "Escolha o arquivo do certificado digital no formato .pfx ou .p12 (certificado A1).");
        }

        // Carrega a partir do arquivo de origem ANTES de copiar; assim a senha errada e o
        // certificado vencido acusam sem deixar um arquivo pela metade na pasta. A chave
        // privada fica so na memoria desta checagem (ephemeral).
        X509Certificate2 certificado;
        try
        {
            certificado = X509CertificateLoader.LoadPkcs12FromFile(
                caminhoOrigem,
                senha,
                X509KeyStorageFlags.EphemeralKeySet);
        }
        catch (CryptographicException ex)
        {
            throw new InvalidOperationException(
                "Nao consegui abrir o certificado. Confira a senha do arquivo .pfx. (" + ex.Message + ")",
                ex);
        }

        using (certificado)
        {
            if (!certificado.HasPrivateKey)
            {
                throw new InvalidOperationException(
                    "Este arquivo nao tem a chave privada do certificado (ele nao serve para assinar). Exporte o certificado A1 junto com a chave privada.");
            }

            // Both sides are in local time. A certificate whose NotAfter equals the current moment
            // already counts as expired.
            if (certificado.NotAfter.ToLocalTime() <= DateTime.Now)
            {
                throw new InvalidOperationException(
                    "O certificado esta vencido desde " + certificado.NotAfter.ToLocalTime().ToString("dd/MM/yyyy", Brasileira)
                    + ". Renove com a autoridade certificadora antes de cadastrar.");
            }

            Directory.CreateDirectory(Pasta);

            string thumbprint = certificado.Thumbprint ?? string.Empty;
            // The name depends only on the thumbprint, so one certificate always maps to the same
            // file in Pasta.
            string nomeArquivo = "certificado-" + LimparNome(thumbprint) + ".pfx";
            string destino = Path.Combine(Pasta, nomeArquivo);
            ValidarCaminhoInterno(destino);

            // The copy happens only after the password, private key and expiry have been checked
            // on the source file. overwrite is needed because a re-import reuses the same name.
            File.Copy(caminhoOrigem, destino, overwrite: true);

            PacoteCertificados pacote = await LerPacoteAsync(cancellationToken).ConfigureAwait(false);
            // The password is stored only in DPAPI-protected Base64 form, never in clear.
            string senhaProtegida = Proteger(senha);

            var registroNovo = new RegistroCertificado
            {
                Thumbprint = thumbprint,
                Titular = DescreverTitular(certificado),
                Documento = LerDocumento(certificado),
                Emissor = certificado.Issuer ?? string.Empty,
                ValidoDe = certificado.NotBefore.ToLocalTime(),
                ValidoAte = certificado.NotAfter.ToLocalTime(),
                Origem = "arquivo",
                Arquivo = nomeArquivo,
                SenhaProtegida = senhaProtegida,
                Profissional = (profissional ?? string.Empty).Trim(),
                Registro = (registro ?? string.Empty).Trim(),
                RegistroTipo = NormalizarTipoRegistro(registroTipo),
                CadastradoUtc = DateTimeOffset.UtcNow
            };

            Substituir(pacote, registroNovo);

            // Replaced .pfx files are deleted before the JSON is saved. If the write below fails,
            // the old record is still in certificados.json but its file is already gone, and it
            // then shows as "arquivo ausente".
            foreach (var orfao in pacote.Orfaos)
            {
                ApagarArquivoSeguro(orfao);
            }

            await GravarPacoteAsync(pacote, cancellationToken).ConfigureAwait(false);
            var modelo = ParaModelo(registroNovo);
            modelo.Situacao = "pronto para assinar";
            return modelo;
        }
    }

    /// <summary>
    /// Registra um certificado que ja esta no repositorio do Windows (token digital,
    /// cartao, A3/A4): nao guarda senha, so os metadados; na hora de assinar o Windows
    /// pede o PIN do proprio token.
    /// </summary>
    public async Task<CertificadoProfissionalUiModel> RegistrarDoWindowsAsync(
        CertificadoDisponivelUiModel disponivel,
        string profissional,
        string registro,
        string registroTipo,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(disponivel);

        if (string.IsNullOrWhiteSpace(disponivel.Thumbprint))
        {
            throw new InvalidOperationException("Escolha um certificado da lista do Windows.");
        }

        using X509Certificate2 certificado = LocalizarNoWindows(disponivel.Thumbprint)
            ?? throw new InvalidOperationException(
                "Nao encontrei este certificado no repositorio do Windows agora. Confira se o token/smart card esta conectado e tente de novo.");

        if (!certificado.HasPrivateKey)
        {
            throw new InvalidOperationException(
                "Este certificado do Windows nao tem chave privada disponivel.");
        }

        PacoteCertificados pacote = await LerPacoteAsync(cancellationToken).ConfigureAwait(false);

        var registroNovo = new RegistroCertificado
        {
            Thumbprint = certificado.Thumbprint ?? disponivel.Thumbprint,
            Titular = DescreverTitular(certificado),
            Documento = LerDocumento(certificado),
            Emissor = certificado.Issuer ?? string.Empty,
            ValidoDe = certificado.NotBefore.ToLocalTime(),
            ValidoAte = certificado.NotAfter.ToLocalTime(),
            Origem = "windows",
            Arquivo = string.Empty,
            SenhaProtegida = string.Empty,
            Profissional = (profissional ?? string.Empty).Trim(),
            Registro = (registro ?? string.Empty).Trim(),
            RegistroTipo = NormalizarTipoRegistro(registroTipo),
            CadastradoUtc = DateTimeOffset.UtcNow
        };

        Substituir(pacote, registroNovo);

        foreach (var orfao in pacote.Orfaos)
        {
            ApagarArquivoSeguro(orfao);
        }

        await GravarPacoteAsync(pacote, cancellationToken).ConfigureAwait(false);
        var modelo = ParaModelo(registroNovo);
        modelo.Situacao = "pronto para assinar (PIN do token)";
        return modelo;
    }

    /// <summary>Remove o registro do certificado (e apaga a copia do pacote, se houver).</summary>
    public async Task RemoverAsync(string thumbprint, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(thumbprint))
        {
            return;
        }

        PacoteCertificados pacote = await LerPacoteAsync(cancellationToken).ConfigureAwait(false);
        RegistroCertificado? registro = pacote.Certificados
            .FirstOrDefault(item => string.Equals(item.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase));

        if (registro == null)
        {
            return;
        }

        pacote.Certificados.Remove(registro);
        // Windows-origin records have an empty Arquivo, so CaminhoDoArquivo returns null and no
        // file is touched.
        ApagarArquivoSeguro(registro.Arquivo);
        await GravarPacoteAsync(pacote, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Tira da lista os certificados cujo arquivo ou repositorio associado sumiu.</summary>
    /// <returns>Quantos registros foram removidos.</returns>
    public async Task<int> EsquecerAusentesAsync(CancellationToken cancellationToken = default)
    {
        PacoteCertificados pacote = await LerPacoteAsync(cancellationToken).ConfigureAwait(false);
        // The list is materialised before any removal, so pacote.Certificados is not modified
        // while it is being enumerated. Each Existe call may open both certificate stores.
        var remover = pacote.Certificados.Where(item => !Existe(item)).ToList();

        foreach (RegistroCertificado registro in remover)
        {
            pacote.Certificados.Remove(registro);
            ApagarArquivoSeguro(registro.Arquivo);
        }

        // The JSON is rewritten only when something was removed. The return value is the number of
        // records dropped.
        if (remover.Count > 0)
        {
            await GravarPacoteAsync(pacote, cancellationToken).ConfigureAwait(false);
        }

        return remover.Count;
    }

    /// <summary>Abre o certificado com chave privada, pronto para assinar.</summary>
    public X509Certificate2 Abrir(CertificadoProfissionalUiModel certificado)
    {
        ArgumentNullException.ThrowIfNull(certificado);

        if (certificado.DoWindows)
        {
            // O Windows pede o PIN do token na hora da assinatura; aqui so devolve o certificado.
            return LocalizarNoWindows(certificado.Thumbprint)
                ?? throw new InvalidOperationException(
                    "O certificado " + certificado.Titulo + " nao esta disponivel no Windows agora (token desconectado ou certificado removido).");
        }

        // This uses the synchronous reader because Abrir itself is synchronous and returns the
        // certificate directly.
        PacoteCertificados pacote = LerPacote();
        RegistroCertificado? registro = pacote.Certificados
            .FirstOrDefault(item => string.Equals(item.Thumbprint, certificado.Thumbprint, StringComparison.OrdinalIgnoreCase));

        if (registro == null)
        {
            throw new InvalidOperationException(
                "O certificado " + certificado.Titulo + " nao esta mais cadastrado.");
        }

        string? caminho = CaminhoDoArquivo(registro.Arquivo);
        if (caminho == null || !File.Exists(caminho))
        {
            throw new InvalidOperationException(
                "O arquivo do certificado " + certificado.Titulo + " nao esta na pasta de certificados do OblaVo. Envie o .pfx de novo em Configuracoes -> Certificado digital.");
        }

        // The password is decrypted just before loading. The returned certificate again uses an
        // ephemeral key, and the caller owns and disposes it.
        string senha = Desproteger(registro.SenhaProtegida);
        try
        {
            return X509CertificateLoader.LoadPkcs12FromFile(
                caminho,
                senha,
                X509KeyStorageFlags.EphemeralKeySet);
        }
        catch (CryptographicException ex)
        {
            throw new InvalidOperationException(
                "Nao consegui abrir o certificado guardado (" + ex.Message + "). Envie o .pfx de novo em Configuracoes -> Certificado digital.",
                ex);
        }
    }

    /// <summary>
    /// Procura, entre os certificados cadastrados, o de um profissional, pelo registro
    /// informado (ex.: "12345") - usado pela assinatura automatica.
    /// </summary>
    /// <remarks>
    /// A leitura do repositorio pode bloquear um pouco, por isso rode numa tarefa de fundo.
    /// </remarks>
    public async Task<CertificadoProfissionalUiModel?> ProcurarPorRegistroAsync(
        string registro,
        string registroTipo = null,
        CancellationToken cancellationToken = default)
    {
        string alvo = (registro ?? string.Empty).Trim();
        if (alvo.Length == 0)
        {
            return null;
        }

        string tipo = NormalizarTipoRegistro(registroTipo);
        IReadOnlyList<CertificadoProfissionalUiModel> itens = await ListarAsync(cancellationToken).ConfigureAwait(false);

        // There are two passes. The first requires both registration number and type, with a
        // missing type meaning "CRM". If none match and no type was given, the second accepts any
        // entry with the same number whatever its type. When a type is given, a certificate of
        // another council type is never returned.
        return itens.FirstOrDefault(item
                   => string.Equals(item.Registro, alvo, StringComparison.OrdinalIgnoreCase)
                      && string.Equals(NormalizarTipoRegistro(item.RegistroTipo), tipo,
                                       StringComparison.OrdinalIgnoreCase))
            ?? (string.IsNullOrWhiteSpace(registroTipo)
                ? itens.FirstOrDefault(item => string.Equals(item.Registro, alvo,
                                                             StringComparison.OrdinalIgnoreCase))
                : null);
    }

    private static string NormalizarTipoRegistro(string tipo)
    {
        // A null or blank type becomes "CRM", and anything else is trimmed and upper-cased, so "
        // crm " and "CRM" compare equal. The same default appears in
        // RegistroCertificado.RegistroTipo.
        return string.IsNullOrWhiteSpace(tipo) ? "CRM" : tipo.Trim().ToUpperInvariant();
    }

    private static string DescreverTitular(X509Certificate2 certificado)
    {
        string nome = certificado.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
        if (string.IsNullOrWhiteSpace(nome))
        {
            nome = certificado.Subject ?? string.Empty;
        }

        // Repeated spaces from the subject are collapsed once and the result is trimmed. If
        // SimpleName is blank, the full Subject is used instead.
        return nome.Replace("  ", " ").Trim();
    }

    /// <summary>
    /// Tenta ler o CPF/CNPJ do titular nas extensoes 2.16.76.1.3.* (ICP-Brasil); sem essas
    /// extensoes volta vazio.
    /// </summary>
    private static string LerDocumento(X509Certificate2 certificado)
    {
        try
        {
            foreach (X509Extension extensao in certificado.Extensions)
            {
                string oid = extensao.Oid?.Value ?? string.Empty;
                if (!oid.StartsWith("2.16.76.1.3", StringComparison.Ordinal))
                {
                    continue;
                }

                byte[] bruto = extensao.RawData;
                // RawData is read as ASCII and every non-digit is discarded. This includes the DER
                // tag and length bytes whenever they happen to decode to digit characters.
                string digitos = new string(Encoding.ASCII.GetString(bruto)
                    .Where(char.IsDigit).ToArray());

                // The 14-digit case is tested first, so a long digit run is read as a CNPJ. Only
                // the last 14 or 11 digits are kept, which drops any leading digits that the raw
                // DER bytes or other fields add to the text.
                if (digitos.Length >= 14)
                {
                    return FormatarCnpj(digitos[^14..]);
                }

                if (digitos.Length >= 11)
                {
                    return FormatarCpf(digitos[^11..]);
                }
            }
        }
        catch (CryptographicException)
        {
            // certificado sem extensoes legiveis
        }

        return string.Empty;
    }

    private static string FormatarCpf(string digitos)
    {
        // For example, "12345678901" becomes "123.456.789-01". Any other length is returned
        // unformatted.
        return digitos.Length != 11 ? digitos : $"{digitos[..3]}.{digitos[3..6]}.{digitos[6..9]}-{digitos[9..]}";
    }

    private static string FormatarCnpj(string digitos)
    {
        // For example, "12345678000195" becomes "12.345.678/0001-95". Any other length is returned
        // unformatted.
        return digitos.Length != 14 ? digitos : $"{digitos[..2]}.{digitos[2..5]}.{digitos[5..8]}/{digitos[8..12]}-{digitos[12..]}";
    }

    private static string LimparNome(string valor)
    {
        // Only letters and digits survive, so the thumbprint cannot add separators or dots to the
        // file name. An empty thumbprint gives "certificado-.pfx".
        return new string((valor ?? string.Empty).Where(caractere => char.IsLetterOrDigit(caractere)).ToArray());
    }

    private X509Certificate2? LocalizarNoWindows(string thumbprint)
    {
        if (string.IsNullOrWhiteSpace(thumbprint))
        {
            return null;
        }

        foreach (var local in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
        {
            try
            {
                using var loja = new X509Store(StoreName.My, local);
                loja.Open(OpenFlags.OpenExistingOnly);
                X509Certificate2Collection encontrados = loja.Certificates.Find(
                    X509FindType.FindByThumbprint,
                    thumbprint,
                    validOnly: false);

                // The search uses validOnly: false, so expired or untrusted certificates are still
                // found and the caller decides what to do with them. The first match wins, with
                // CurrentUser searched before LocalMachine.
                if (encontrados.Count > 0)
                {
                    return encontrados[0];
                }
            }
            catch (CryptographicException)
            {
                // repositorio indisponivel (politica/leitora sem token)
            }
        }

        return null;
    }

    private bool Existe(RegistroCertificado registro)
    {
        if (string.Equals(registro.Origem, "windows", StringComparison.OrdinalIgnoreCase))
        {
            // Certificado de token/A3: continua "pronto para assinar" enquanto estiver no repositorio.
            return LocalizarNoWindows(registro.Thumbprint) != null;
        }

        string? caminho = CaminhoDoArquivo(registro.Arquivo);
        return caminho != null && File.Exists(caminho);
    }

    /// <summary>Resolve o caminho do pacote dentro da pasta segura (anti "path traversal").</summary>
    private string? CaminhoDoArquivo(string nomeArquivo)
    {
        if (string.IsNullOrWhiteSpace(nomeArquivo))
        {
            return null;
        }

        // So o nome do arquivo, nunca subpasta vinda do certificados.json.
        string limpo = Path.GetFileName(nomeArquivo);
        string caminho = Path.Combine(Pasta, limpo);
        ValidarCaminhoInterno(caminho);
        return caminho;
    }

    private void ValidarCaminhoInterno(string caminho)
    {
        string pasta = Path.GetFullPath(Pasta);
        string alvo = Path.GetFullPath(caminho);

        // The separator is appended so a sibling folder whose name only starts the same way fails
        // the test. With Pasta "C:\Root\Certificados", the target "C:\Root\Certificados2\x.pfx" is
        // rejected, while "C:\Root\Certificados\x.pfx" passes. Case is ignored to match how
        // Windows compares paths.
        if (!alvo.StartsWith(pasta + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Caminho de certificado fora da pasta do OblaVo: " + alvo);
        }
    }

    private void ApagarArquivoSeguro(string nomeArquivo)
    {
        string? caminho = CaminhoDoArquivo(nomeArquivo);
        if (caminho != null && File.Exists(caminho))
        {
            File.Delete(caminho);
        }
    }

    private static string Proteger(string senha)
    {
        byte[] bruto = Encoding.UTF8.GetBytes(senha ?? string.Empty);
        // The CurrentUser scope means only the same Windows account can decrypt. Under another
        // user, Desproteger yields an empty string and the .pfx load fails.
        byte[] protegido = ProtectedData.Protect(bruto, Entropia, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protegido);
    }

    /// <summary>
    /// Empty input, bad Base64 and a failed decryption all collapse to an empty password. The
    /// caller then learns of the problem only when the PKCS#12 load rejects it.
    /// </summary>
    private static string Desproteger(string protegido)
    {
        if (string.IsNullOrWhiteSpace(protegido))
        {
            return string.Empty;
        }

        try
        {
            byte[] bruto = ProtectedData.Unprotect(
                Convert.FromBase64String(protegido),
                Entropia,
                DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bruto);
        }
        catch (FormatException)
        {
            return string.Empty;
        }
        catch (CryptographicException)
        {
            return string.Empty;
        }
    }

    private static void Substituir(PacoteCertificados pacote, RegistroCertificado novo)
    {
        // Orfaos is cleared first, so only the file replaced by this call is deleted afterwards.
        // Leftover names from an earlier pass are never deleted.
        pacote.Orfaos.Clear();

        RegistroCertificado? antigo = pacote.Certificados
            .FirstOrDefault(item => string.Equals(item.Thumbprint, novo.Thumbprint, StringComparison.OrdinalIgnoreCase));

        if (antigo != null)
        {
            pacote.Certificados.Remove(antigo);
            // A file name is queued for deletion only when it differs from the new one.
            // Re-importing the same thumbprint reuses the same name, because it is built from the
            // thumbprint, and File.Copy has already overwritten it.
            if (!string.IsNullOrWhiteSpace(antigo.Arquivo)
                && !string.Equals(antigo.Arquivo, novo.Arquivo, StringComparison.OrdinalIgnoreCase))
            {
                // A troca do .pfx grava um arquivo com outro nome no mesmo thumbprint: o anterior
                // sai da pasta na mesma hora em que o 'certificados.json' e salvo.
                pacote.Orfaos.Add(antigo.Arquivo);
            }
        }

        pacote.Certificados.Add(novo);
    }

    private static CertificadoProfissionalUiModel ParaModelo(RegistroCertificado registro)
    {
        return new CertificadoProfissionalUiModel
        {
            Thumbprint = registro.Thumbprint,
            Titular = registro.Titular,
            Documento = registro.Documento,
            Emissor = registro.Emissor,
            ValidoDe = registro.ValidoDe,
            ValidoAte = registro.ValidoAte,
            Origem = registro.Origem,
            Arquivo = registro.Arquivo,
            Profissional = registro.Profissional,
            Registro = registro.Registro,
            RegistroTipo = registro.RegistroTipo,
            CadastradoUtc = registro.CadastradoUtc
        };
    }

    private string DescreverSituacao(RegistroCertificado registro, CertificadoProfissionalUiModel modelo)
    {
        // A missing file or token is reported before expiry, so a vanished expired certificate
        // shows as missing. For example, an entry with ValidoAte in the past and no .pfx reads
        // "arquivo ausente".
        if (!Existe(registro))
        {
            return modelo.DoWindows
                ? "token/certificado nao encontrado agora"
                : "arquivo ausente (envie o .pfx de novo)";
        }

        if (modelo.Vencido)
        {
            return "certificado vencido";
        }

        return modelo.VenceEmBreve ? "vence em menos de 30 dias" : "pronto para assinar";
    }

    private PacoteCertificados LerPacote()
    {
        string caminho = CaminhoMetadados;
        if (!File.Exists(caminho))
        {
            return new PacoteCertificados();
        }

        try
        {
            string json = File.ReadAllText(caminho, Encoding.UTF8);
            // If the file is unreadable, corrupted or deserializes to null, an empty package is
            // used. Only Abrir reads through here, and it never saves.
            return JsonSerializer.Deserialize<PacoteCertificados>(json, OpcoesJson)
                   ?? new PacoteCertificados();
        }
        catch (JsonException)
        {
            return new PacoteCertificados();
        }
        catch (IOException)
        {
            return new PacoteCertificados();
        }
    }

    /// <summary>
    /// With paraGravar, the package read is saved back afterwards: a locked file then throws
    /// instead of giving an empty package, and an unparsable one is copied aside first, so the
    /// save does not erase the other certificates.
    /// </summary>
    private async Task<PacoteCertificados> LerPacoteAsync(CancellationToken cancellationToken, bool paraGravar = true)
    {
        string caminho = CaminhoMetadados;
        if (!File.Exists(caminho))
        {
            return new PacoteCertificados();
        }

        try
        {
            string json = await File.ReadAllTextAsync(caminho, cancellationToken).ConfigureAwait(false);
            return JsonSerializer.Deserialize<PacoteCertificados>(json, OpcoesJson)
                   ?? new PacoteCertificados();
        }
        catch (JsonException)
        {
            if (paraGravar)
            {
                File.Copy(caminho, caminho + ".ilegivel", overwrite: true);
            }

            return new PacoteCertificados();
        }
        catch (IOException ex) when (paraGravar)
        {
            throw new InvalidOperationException(
                "Nao consegui ler o arquivo certificados.json. Tente de novo em instantes.", ex);
        }
        catch (IOException)
        {
            return new PacoteCertificados();
        }
    }

    private async Task GravarPacoteAsync(PacoteCertificados pacote, CancellationToken cancellationToken)
    {
        // Clearing here makes a saved package never carry pending deletions into the next
        // operation. The list is JsonIgnore, so it never reaches disk anyway.
        pacote.Orfaos.Clear();

        Directory.CreateDirectory(_paths.RootDirectory);
        string json = JsonSerializer.Serialize(pacote, OpcoesJson);
        // The JSON is written in UTF-8 without a BOM. The synchronous reader asks for UTF-8
        // explicitly and the async one relies on the default, which also detects a BOM.
        await File.WriteAllTextAsync(CaminhoMetadados, json, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false), cancellationToken)
            .ConfigureAwait(false);
    }

    private sealed class PacoteCertificados
    {
        /// <summary>
        /// Versao is written to the file so its layout can be recognised. Nothing here reads it
        /// back yet.
        /// </summary>
        public int Versao { get; set; } = 1;

        public List<RegistroCertificado> Certificados { get; set; } = new();

        [JsonIgnore]
        public List<string> Orfaos { get; } = new();
    }

    private sealed class RegistroCertificado
    {
        public string Thumbprint { get; set; } = string.Empty;

        public string Titular { get; set; } = string.Empty;

        public string Documento { get; set; } = string.Empty;

        public string Emissor { get; set; } = string.Empty;

        public DateTimeOffset? ValidoDe { get; set; }

        public DateTimeOffset? ValidoAte { get; set; }

        /// <summary>
        /// Records saved without Origem deserialize as "arquivo" and are then looked up as files in
        /// Pasta.
        /// </summary>
        public string Origem { get; set; } = "arquivo";

        public string Arquivo { get; set; } = string.Empty;

        public string SenhaProtegida { get; set; } = string.Empty;

        public string Profissional { get; set; } = string.Empty;

        public string Registro { get; set; } = string.Empty;

        public string RegistroTipo { get; set; } = "CRM";

        public DateTimeOffset? CadastradoUtc { get; set; }
    }
}
