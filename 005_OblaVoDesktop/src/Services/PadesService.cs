/*
 * Signs a PDF report that already holds a reserved signature field by writing a detached CMS
 * signature into it, and checks such signatures later. AssinarAsync validates the inputs and
 * delegates to AssinarBytes. AssinarBytes finds the field with LocalizarCampo, writes the final
 * /ByteRange, hashes the bytes around /Contents through MontarConteudo and stores the CMS as hex.
 * Validar and CertificadoDaAssinatura locate the same field, read the hex back through
 * LerAssinatura and TamanhoDer, rebuild the same byte ranges and decode them. No mutable state is
 * shared between calls.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace OblaVo.Desktop.Services;

/// <summary>
/// Result of a signing or a check; the failure results from Validar set only Ok and Mensagem, so
/// the other strings stay empty and AssinadoEm stays null.
/// </summary>
public sealed class ResultadoAssinatura
{
    public bool Ok { get; init; }

    public string CaminhoAssinado { get; init; } = string.Empty;

    public string Mensagem { get; init; } = string.Empty;

    public string Titular { get; init; } = string.Empty;

    public string Emissor { get; init; } = string.Empty;

    public string Thumbprint { get; init; } = string.Empty;

    public DateTimeOffset? AssinadoEm { get; init; }
}

public sealed class PadesService
{
    /// <summary>
    /// Used only to format the expiry date in the error message as day/month/year.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Brasileira =
        System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    public async Task<ResultadoAssinatura> AssinarAsync(
        string caminhoPdf,
        X509Certificate2 certificado,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(certificado);
        // A blank path and a path to a missing file both end in FileNotFoundException, before the
        // certificate is used at all.
        if (string.IsNullOrWhiteSpace(caminhoPdf) || !File.Exists(caminhoPdf))
        {
            throw new FileNotFoundException("Nao encontrei o PDF do laudo para assinar.", caminhoPdf);
        }

        if (!certificado.HasPrivateKey)
        {
            throw new InvalidOperationException("O certificado escolhido nao tem chave privada disponivel para assinar.");
        }

        // The comparison is in local time, so a certificate that expires later today still passes.
        if (certificado.NotAfter.ToLocalTime() <= DateTime.Now)
        {
            throw new InvalidOperationException(
                "O certificado esta vencido desde " + certificado.NotAfter.ToLocalTime().ToString("dd/MM/yyyy", Brasileira) +
                ". Nao e possivel assinar com ele.");
        }

        // The original PDF is never overwritten; the result goes to a sibling file, and an
        // existing file with that name is replaced.
        var destino = CaminhoAssinado(caminhoPdf);
        var pdf = await File.ReadAllBytesAsync(caminhoPdf, cancellationToken).ConfigureAwait(false);
        // This same instant goes into the CMS signing-time attribute and into AssinadoEm, so both
        // report the same moment.
        var momento = DateTimeOffset.Now;
        var assinado = AssinarBytes(pdf, certificado, momento);
        await File.WriteAllBytesAsync(destino, assinado, cancellationToken).ConfigureAwait(false);

        var titular = certificado.GetNameInfo(X509NameType.SimpleName, false);
        return new ResultadoAssinatura
        {
            Ok = true,
            CaminhoAssinado = destino,
            Titular = titular,
            Emissor = certificado.Issuer ?? string.Empty,
            Thumbprint = certificado.Thumbprint ?? string.Empty,
            AssinadoEm = momento,
            Mensagem = "Laudo assinado digitalmente (" + titular + ").",
        };
    }

    /// <summary>
    /// Keeps the folder and appends "-assinado" to the base name, for example "C:\laudos\x.pdf"
    /// becomes "C:\laudos\x-assinado.pdf".
    /// </summary>
    public static string CaminhoAssinado(string caminhoPdf)
    {
        var pasta = Path.GetDirectoryName(caminhoPdf) ?? string.Empty;
        var nomeBase = Path.GetFileNameWithoutExtension(caminhoPdf);
        return Path.Combine(pasta, nomeBase + "-assinado.pdf");
    }

    // -----------------------------------------------------------------------
    //  Assinatura
    // -----------------------------------------------------------------------

    internal static byte[] AssinarBytes(byte[] pdf, X509Certificate2 certificado, DateTimeOffset momento)
    {
        // Changes the caller's array in place and returns that same array.
        var campo = LocalizarCampo(pdf);
        if (!campo.Ok)
        {
            throw new InvalidOperationException(
                "Este PDF nao tem o campo de assinatura reservado. Gere o documento pelo OblaVo para assinar.");
        }

        // Example: InicioHex 1000, FimHex 17384 and a length of 20000 give segundoInicio 17385 and
        // tamanhoConteudo 2615, so the range is "0 0000000999 0000017385 0000002615]". Here 999 is
        // the position of '<'.
        var segundoInicio = campo.FimHex + 1;
        var tamanhoConteudo = pdf.Length - segundoInicio;
        var byteRange =
            "0 " +
            (campo.InicioHex - 1).ToString("D10", System.Globalization.CultureInfo.InvariantCulture) + " " +
            segundoInicio.ToString("D10", System.Globalization.CultureInfo.InvariantCulture) + " " +
            tamanhoConteudo.ToString("D10", System.Globalization.CultureInfo.InvariantCulture) + "]";

        // With D10 every number takes ten digits, so the text is always 35 characters, the ']'
        // included, and the reserved area must be at least that long.
        if (byteRange.Length > campo.TamanhoRange)
        {
            throw new InvalidOperationException("O espaco reservado para o /ByteRange do PDF ficou pequeno demais.");
        }

        // /ByteRange tem o mesmo tamanho do espaco reservado: e substituido valor por valor, sem mexer no resto.
        var byteRangeBytes = Encoding.ASCII.GetBytes(byteRange.PadRight(campo.TamanhoRange));
        Buffer.BlockCopy(byteRangeBytes, 0, pdf, campo.InicioByteRange, byteRangeBytes.Length);

        // The /ByteRange is written before this line because it lies outside /Contents and so is
        // part of the signed bytes; signing first would leave the signature covering the
        // placeholder.
        var cms = new SignedCms(new ContentInfo(MontarConteudo(pdf, campo.InicioHex, segundoInicio)), detached: true);
        // IssuerAndSerialNumber identifies the signer inside the CMS. WholeChain embeds the
        // certificate chain so that Validar can check trust from the file alone.
        var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, certificado)
        {
            IncludeOption = X509IncludeOption.WholeChain,
            DigestAlgorithm = new System.Security.Cryptography.Oid("2.16.840.1.101.3.4.2.1"),
        };
        signer.SignedAttributes.Add(new Pkcs9SigningTime(momento.LocalDateTime));
        // With silent set, the signature is computed without prompting the user.
        cms.ComputeSignature(signer, silent: true);

        // ToHexString gives two uppercase characters per byte, so the reserved area must hold
        // twice the DER length.
        var hex = Convert.ToHexString(cms.Encode());
        if (hex.Length > campo.TamanhoHex)
        {
            throw new InvalidOperationException(
                "A assinatura gerada (" + hex.Length + " caracteres) nao coube no espaco reservado do PDF (" +
                campo.TamanhoHex + ").");
        }

        // Right-padding with '0' keeps the file length and every offset unchanged; LerAssinatura
        // later cuts these zero bytes off with TamanhoDer.
        var hexBytes = Encoding.ASCII.GetBytes(hex.PadRight(campo.TamanhoHex, '0'));
        Buffer.BlockCopy(hexBytes, 0, pdf, campo.InicioHex, hexBytes.Length);
        return pdf;
    }

    /// <summary>
    /// Each failure returns a result with Ok false and a message rather than throwing, except when
    /// reading the file fails.
    /// </summary>
    public static ResultadoAssinatura Validar(string caminhoPdf)
    {
        var pdf = File.ReadAllBytes(caminhoPdf);
        var campo = LocalizarCampo(pdf);
        if (!campo.Ok)
        {
            return new ResultadoAssinatura { Ok = false, Mensagem = "O PDF nao tem campo de assinatura." };
        }

        var assinatura = LerAssinatura(pdf, campo);
        if (assinatura == null)
        {
            return new ResultadoAssinatura { Ok = false, Mensagem = "O PDF nao tem assinatura digital preenchida." };
        }

        // The hashed bytes are rebuilt from the field's current position and not from the stored
        // /ByteRange numbers, so Validar relies on the same layout rule as AssinarBytes.
        var segundoInicio = campo.FimHex + 1;
        var cms = new SignedCms(new ContentInfo(MontarConteudo(pdf, campo.InicioHex, segundoInicio)), detached: true);
        try
        {
            cms.Decode(assinatura);
            // The first check verifies only the signature over the content, so a tampered file and
            // an untrusted issuer produce different messages.
            cms.CheckSignature(verifySignatureOnly: true);
        }
        catch (CryptographicException ex)
        {
            return new ResultadoAssinatura { Ok = false, Mensagem = "A assinatura nao confere (o arquivo pode ter sido alterado depois de assinado): " + ex.Message };
        }

        try
        {
            // The signer's certificate must chain to a root this computer trusts.
            cms.CheckSignature(verifySignatureOnly: false);
        }
        catch (CryptographicException ex)
        {
            return new ResultadoAssinatura { Ok = false, Mensagem = "O certificado que assinou o PDF nao e de uma autoridade confiavel: " + ex.Message };
        }

        // Only the first signer is reported.
        var signatario = cms.SignerInfos.Count > 0 ? cms.SignerInfos[0].Certificate : null;
        return new ResultadoAssinatura
        {
            Ok = true,
            CaminhoAssinado = caminhoPdf,
            Titular = signatario == null ? string.Empty : signatario.GetNameInfo(X509NameType.SimpleName, false),
            Emissor = signatario?.Issuer ?? string.Empty,
            Thumbprint = signatario?.Thumbprint ?? string.Empty,
            AssinadoEm = LerDataDaAssinatura(cms),
            Mensagem = "Assinatura conferida: o arquivo esta integro.",
        };
    }

    /// <summary>Le o certificado que assinou o PDF.</summary>
    public static X509Certificate2? CertificadoDaAssinatura(string caminhoPdf)
    {
        var pdf = File.ReadAllBytes(caminhoPdf);
        var campo = LocalizarCampo(pdf);
        if (!campo.Ok)
        {
            return null;
        }

        var assinatura = LerAssinatura(pdf, campo);
        if (assinatura == null)
        {
            return null;
        }

        try
        {
            // The CMS is decoded without any signature or chain check; this returns whichever
            // certificate the first signer carries.
            var cms = new SignedCms(new ContentInfo(MontarConteudo(pdf, campo.InicioHex, campo.FimHex + 1)), detached: true);
            cms.Decode(assinatura);
            return cms.SignerInfos.Count > 0 ? cms.SignerInfos[0].Certificate : null;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    private static byte[]? LerAssinatura(byte[] pdf, CampoAssinatura campo)
    {
        var hex = Encoding.ASCII.GetString(pdf, campo.InicioHex, campo.TamanhoHex);
        // An area of only '0' characters counts as unsigned, as does an empty area; an odd length
        // cannot be hex.
        if (hex.TrimEnd('0').Length == 0 || hex.Length % 2 != 0)
        {
            return null;
        }

        var bytes = Convert.FromHexString(hex);
        var tamanho = TamanhoDer(bytes);
        // The zero padding decodes to trailing 0x00 bytes. Cutting at the DER length removes them,
        // and an unreadable length keeps the whole array.
        return tamanho > 0 && tamanho <= bytes.Length ? bytes[..tamanho] : bytes;
    }

    /// <summary>
    /// Reads the total length of a DER SEQUENCE from its header and returns 0 when the header is
    /// not one it can read.
    /// </summary>
    private static int TamanhoDer(byte[] der)
    {
        if (der.Length < 2 || der[0] != 0x30)
        {
            return 0;
        }

        var comprimento = der[1];
        if (comprimento < 0x80)
        {
            return 2 + comprimento;   // forma curta
        }

        // Long form: the low seven bits give the count of length bytes, big-endian. Example: 30 82
        // 1A 2B has two length bytes, 0x1A2B is 6699, and the result is 2 + 2 + 6699 = 6703.
        var bytesDeTamanho = comprimento & 0x7F;
        if (bytesDeTamanho > 4 || bytesDeTamanho == 0 || der.Length < 2 + bytesDeTamanho)
        {
            return 0;
        }

        // With four length bytes and a first byte of 0x80 or more the total turns negative, and
        // LerAssinatura then keeps all bytes.
        var total = 0;
        for (var i = 0; i < bytesDeTamanho; i++)
        {
            total = (total << 8) | der[2 + i];
        }

        return 2 + bytesDeTamanho + total;
    }

    /// <summary>
    /// Returns the signing-time attribute of the first signer, or null when there is no signer or
    /// no such value.
    /// </summary>
    private static DateTimeOffset? LerDataDaAssinatura(SignedCms cms)
    {
        if (cms.SignerInfos.Count == 0)
        {
            return null;
        }

        foreach (var atributo in cms.SignerInfos[0].SignedAttributes)
        {
            if (atributo.Oid?.Value != "1.2.840.113549.1.9.5") // signing-time
            {
                continue;
            }

            foreach (var valor in atributo.Values)
            {
                if (valor is Pkcs9SigningTime data)
                {
                    // The offset comes from the Kind of the decoded DateTime.
                    return new DateTimeOffset(data.SigningTime);
                }
            }
        }

        return null;
    }

    /// <summary>Os bytes do PDF que entram no hash: os dois trechos em volta do "&lt;...&gt;" do /Contents (os delimitadores ficam de fora).</summary>
    private static byte[] MontarConteudo(byte[] pdf, int inicioHex, int segundoInicio)
    {
        // Example: inicioHex 1000 and segundoInicio 17385 in a file of 20000 bytes copy bytes 0 to
        // 998 and 17385 to 19999, which is 3614 bytes.
        using var buffer = new MemoryStream(pdf.Length);
        buffer.Write(pdf, 0, inicioHex - 1);
        buffer.Write(pdf, segundoInicio, pdf.Length - segundoInicio);
        return buffer.ToArray();
    }

    /// <summary>
    /// default(CampoAssinatura) has Ok false, and LocalizarCampo returns that when the field is
    /// missing.
    /// </summary>
    private readonly record struct CampoAssinatura(
        bool Ok,
        int InicioByteRange,
        int TamanhoRange,
        int InicioHex,
        int FimHex,
        int TamanhoHex);

    /// <summary>
    /// Only the first "/ByteRange [" and "/Contents &lt;" in the file count, and they must be
    /// written with exactly one space.
    /// </summary>
    private static CampoAssinatura LocalizarCampo(byte[] pdf)
    {
        // Latin1 devolve um byte por caractere na ordem do arquivo, entao as posicoes da busca
        // valem como indice dentro de pdf[].
        var texto = Encoding.Latin1.GetString(pdf);

        var iByteRange = texto.IndexOf("/ByteRange [", StringComparison.Ordinal);
        var iContents = texto.IndexOf("/Contents <", StringComparison.Ordinal);
        if (iByteRange < 0 || iContents < 0)
        {
            return default;
        }

        // Example: "/ByteRange [" at 500 gives inicioRange 512; a ']' at 546 gives TamanhoRange
        // 35, which includes the bracket, so the rewrite replaces it too.
        var inicioRange = iByteRange + "/ByteRange [".Length;
        var fimRange = texto.IndexOf(']', inicioRange);

        var inicioHex = iContents + "/Contents <".Length;
        var fimHex = texto.IndexOf('>', inicioHex);
        if (fimRange < 0 || fimHex < 0)
        {
            return default;
        }

        // InicioHex is the first character after '<' and FimHex is the position of '>', so
        // TamanhoHex counts only the hex characters.
        return new CampoAssinatura(
            Ok: true,
            InicioByteRange: inicioRange,
            TamanhoRange: fimRange - inicioRange + 1,
            InicioHex: inicioHex,
            FimHex: fimHex,
            TamanhoHex: fimHex - inicioHex);
    }
}
