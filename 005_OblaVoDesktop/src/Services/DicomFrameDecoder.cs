/*
 * Decodes compressed DICOM frames with OpenCV and returns the pixels as DicomFrameData. CanDecode
 * accepts a fixed set of JPEG-family transfer syntaxes. Decode calls DecodificarMatriz, which
 * first hands the bytes straight to OpenCV. If that fails and the bytes start with a raw JPEG 2000
 * codestream, it wraps them in minimal JP2 boxes (EnveloparJp2 and Box) and tries again.
 * ExtrairPixels copies the resulting Mat into a flat byte array, and for colour images it reorders
 * OpenCV's blue-first channels to red-first.
 */
using System.Globalization;
using OblaVo.Core.Dicom;
using OpenCvSharp;

namespace OblaVo.Desktop.Services;

/// <summary>Decodifica quadros encapsulados que o OpenCV consegue abrir.</summary>
internal sealed class DicomFrameDecoder : IEncapsulatedFrameDecoder
{
    public bool CanDecode(string transferSyntaxUid)
    {
        // DICOM UID values can carry trailing NUL padding, so both whitespace and trailing NUL
        // characters are stripped before matching.
        var uid = (transferSyntaxUid ?? string.Empty).Trim().TrimEnd('\0');
        return uid is DicomTransferSyntax.JpegBaseline8Bit or DicomTransferSyntax.JpegExtended12Bit
            or DicomTransferSyntax.Jpeg2000Lossless or DicomTransferSyntax.Jpeg2000
            or DicomTransferSyntax.Jpeg2000Part2Lossless or DicomTransferSyntax.Jpeg2000Part2
            or DicomTransferSyntax.JpegLossless or DicomTransferSyntax.JpegLossless14
            or DicomTransferSyntax.JpegLsLossless or DicomTransferSyntax.JpegLsLossy;
    }

    public DicomFrameData Decode(byte[] compressedFrame, DicomImageInfo info, string transferSyntaxUid)
    {
        ArgumentNullException.ThrowIfNull(compressedFrame);
        ArgumentNullException.ThrowIfNull(info);
        // An empty frame returns null instead of throwing; only null arguments throw.
        if (compressedFrame.Length == 0) return null!;

        using var matriz = DecodificarMatriz(compressedFrame);
        // A frame that neither decoding attempt could open also returns null.
        if (matriz is null || matriz.Empty()) return null!;

        var canais = matriz.Channels();
        var pixels = ExtrairPixels(matriz);
        // Bits allocated is 16 only for CV_16U Mats and 8 otherwise. With three or more channels
        // the photometric value becomes "RGB" because ExtrairPixels has already reordered the
        // channels; single-channel frames keep the interpretation from the header.
        return new DicomFrameData(
            pixels,
            matriz.Depth() == MatType.CV_16U ? 16 : 8,
            canais,
            info.PixelRepresentation != 0,
            canais >= 3 ? "RGB" : info.PhotometricInterpretation,
            null);
    }

    private static Mat DecodificarMatriz(byte[] comprimido)
    {
        // O OpenCV já abre a maioria dos codestreams; o bitstream puro (sem cabeçalho JP2)
        // é recusado na primeira tentativa.
        try
        {
            // ImreadModes.Unchanged keeps 16-bit depth and the source channel count instead of
            // forcing 8-bit BGR.
            var matriz = Cv2.ImDecode(comprimido, ImreadModes.Unchanged);
            if (!matriz.Empty()) return matriz;
            matriz.Dispose();
        }
        catch (OpenCVException)
        {
            // segue para outra forma
        }
        catch (ArgumentException)
        {
            // segue para outra forma
        }

        if (comprimido.Length > 4 && comprimido[0] == 0xFF && comprimido[1] == 0x4F
            && comprimido[2] == 0xFF && comprimido[3] == 0x51)
        {
            // Codestream cru (SOC FF4F + SIZ FF51): envelopa em caixas JP2 mínimas.
            var envelope = EnveloparJp2(comprimido);
            try
            {
                var matriz = Cv2.ImDecode(envelope, ImreadModes.Unchanged);
                if (!matriz.Empty()) return matriz;
                matriz.Dispose();
            }
            catch (OpenCVException)
            {
                // cai no retorno nulo
            }
            catch (ArgumentException)
            {
                // cai no retorno nulo
            }
        }

        // This point is reached when both attempts failed, or when the first failed and the bytes
        // do not start with the SOC/SIZ markers.
        return null!;
    }

    private static byte[] EnveloparJp2(byte[] codestream)
    {
        // Boxes are appended in a fixed order: signature, file type, header, codestream.
        var resultado = new List<byte>();
        // Assinatura JP2
        resultado.AddRange(Box("jP  ", new byte[] { 0x0D, 0x0A, 0x87, 0x0A }));
        // File Type: brand "jp2 " + minor version + compatibilidade jp2
        var ftyp = new List<byte>();
        ftyp.AddRange(System.Text.Encoding.ASCII.GetBytes("jp2 "));
        // These four zero bytes are the minor version field, placed between the brand and the
        // compatibility entry.
        ftyp.AddRange(new byte[4]);
        ftyp.AddRange(System.Text.Encoding.ASCII.GetBytes("jp2 "));
        resultado.AddRange(Box("ftyp", ftyp));
        // Caixa de cabeçalho vazia — o decodificador lê o codestream direto.
        resultado.AddRange(Box("jp2h", Array.Empty<byte>()));
        // Contiguous codestream: o bitstream cru
        resultado.AddRange(Box("jp2c", codestream));
        return resultado.ToArray();
    }

    private static byte[] Box(string tipo, IReadOnlyList<byte> conteudo)
    {
        // Each box is a 4-byte big-endian length, which counts itself, then a 4-byte ASCII type,
        // then the payload. For example, the signature box is 8 + 4 = 12 bytes, so its first four
        // bytes are 00 00 00 0C. The type string must be exactly four ASCII characters; "jP  "
        // ends in two spaces.
        var tamanho = 8 + conteudo.Count;
        var bloco = new byte[tamanho];
        bloco[0] = (byte)(tamanho >> 24);
        bloco[1] = (byte)(tamanho >> 16);
        bloco[2] = (byte)(tamanho >> 8);
        bloco[3] = (byte)tamanho;
        Array.Copy(System.Text.Encoding.ASCII.GetBytes(tipo), 0, bloco, 4, 4);
        for (var i = 0; i < conteudo.Count; i++) bloco[8 + i] = conteudo[i];
        return bloco;
    }

    private static byte[] ExtrairPixels(Mat matriz)
    {
        var canais = matriz.Channels();
        // Pixel count, not sample count. Buffers are sized as pixels times channels.
        var total = matriz.Rows * matriz.Cols;
        if (matriz.Depth() == MatType.CV_16U)
        {
            var arranjo = new ushort[total * canais];
            matriz.GetArray(out arranjo);
            var bytes = new byte[arranjo.Length * 2];
            for (var i = 0; i < arranjo.Length; i++)
                BitConverter.TryWriteBytes(bytes.AsSpan(i * 2, 2), arranjo[i]);
            // The swap runs after the byte conversion, so it moves byte pairs rather than ushort
            // values.
            if (canais >= 3) TrocarAzulVermelho16(bytes, total);
            return bytes;
        }

        var saida = new byte[total * canais];
        matriz.GetArray(out saida);
        if (canais >= 3) TrocarAzulVermelho8(saida, total);
        return saida;
    }

    private static void TrocarAzulVermelho8(byte[] pixels, int total)
    {
        for (var i = 0; i < total; i++)
        {
            // Treats each pixel as three interleaved bytes and swaps the first and third, which
            // are OpenCV's blue and red.
            var o = i * 3;
            (pixels[o], pixels[o + 2]) = (pixels[o + 2], pixels[o]);
        }
    }

    private static void TrocarAzulVermelho16(byte[] pixels, int total)
    {
        // Cada canal já vem como dois bytes no endianness do host; trocar R e B é suficiente aqui.
        for (var i = 0; i < total; i++)
        {
            // Six bytes per pixel: channel 0 sits at o and o+1, channel 2 at o+4 and o+5. Pixel 1
            // therefore starts at offset 6.
            var o = i * 6;
            (pixels[o], pixels[o + 4]) = (pixels[o + 4], pixels[o]);
            (pixels[o + 1], pixels[o + 5]) = (pixels[o + 5], pixels[o + 1]);
        }
    }

    /// <summary>
    /// Maps a transfer syntax to a Portuguese message for the user. Any syntax not listed falls
    /// through to a generic message built by DicomTransferSyntax.Describe.
    /// </summary>
    public static string DescreverLimite(string transferSyntaxUid)
    {
        var uid = (transferSyntaxUid ?? string.Empty).Trim();
        return uid switch
        {
            DicomTransferSyntax.JpegLossless or DicomTransferSyntax.JpegLossless14 =>
                "JPEG Lossless (12/14 bits) nao e decodificado por este computador. Peca ao servico de imagem a serie em JPEG 2000 ou sem compressao.",
            DicomTransferSyntax.JpegLsLossless or DicomTransferSyntax.JpegLsLossy =>
                "JPEG-LS nao e decodificado por este computador. Peca ao servico de imagem a serie em JPEG 2000 ou sem compressao.",
            DicomTransferSyntax.JpegExtended12Bit =>
                "JPEG 12 bits nao e decodificado por este computador. Peca ao servico de imagem a serie em JPEG 2000 ou sem compressao.",
            _ => $"Nao foi possivel abrir este quadro ({DicomTransferSyntax.Describe(uid)}).",
        };
    }

    /// <summary>Diagnóstico curto para log de suporte, nunca com conteúdo do paciente.</summary>
    public static string Resumo(Mat matriz) =>
        matriz.Cols.ToString(CultureInfo.InvariantCulture) + "x" + matriz.Rows.ToString(CultureInfo.InvariantCulture)
        + " x" + matriz.Channels().ToString(CultureInfo.InvariantCulture);
}
