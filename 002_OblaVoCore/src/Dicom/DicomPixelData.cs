/*
 * Turns a DICOM file's PixelData into one displayable frame. ReadFrame builds a DicomImageInfo and
 * checks it. For encapsulated data it splits the value into frames with SplitFrames and decodes
 * the chosen one, using the RLE codec or the supplied IEncapsulatedFrameDecoder; for uncompressed
 * data it slices the frame from the raw bytes. NormalizeFrame then turns planar color into
 * interleaved color, palette indices into RGB, and YBR into RGB, and the result is wrapped in a
 * DicomFrame with the clamped frame index and any warning. Failures come back as a null frame with
 * a message in the out parameter.
 */
namespace OblaVo.Core.Dicom;

/// <summary>
/// Pixels de um quadro DICOM já decodificado.
/// O Pixels ja vem no formato normal (um byte por amostra em 8 bits; dois bytes
/// por amostra, little-endian, em 16 bits), entao o resto do visualizador le
/// igual a um arquivo nao comprimido.
/// </summary>
public sealed record DicomFrameData(
    byte[] Pixels,
    int BitsAllocated,
    int SamplesPerPixel,
    bool Signed,
    string PhotometricInterpretation,
    string? Warning = null);

/// <summary>
/// Leitura dos quadros de pixels de um arquivo DICOM.
/// </summary>
public static class DicomPixelData
{
    /// <summary>
    /// Separa os fragmentos de um PixelData encapsulado.
    /// </summary>
    public static IReadOnlyList<byte[]> SplitFrames(
        byte[] encapsulated,
        int expectedFrames,
        out byte[] basicOffsetTable)
    {
        ArgumentNullException.ThrowIfNull(encapsulated);
        // If no item is found, callers receive an empty offset table, never null.
        basicOffsetTable = Array.Empty<byte>();
        var fragments = new List<byte[]>();
        // Tabela de deslocamentos: indica onde cada quadro comeca (em bytes).
        int position = 0;
        // The first Item is always the Basic Offset Table, even when it is empty, so it is kept
        // apart from the data fragments.
        bool first = true;
        // Each item starts with an 8-byte header: group, element, then a 32-bit length, all
        // little-endian.
        while (position + 8 <= encapsulated.Length)
        {
            var tag = new DicomTag(
                BitConverter.ToUInt16(encapsulated, position),
                BitConverter.ToUInt16(encapsulated, position + 2));
            uint length = BitConverter.ToUInt32(encapsulated, position + 4);
            position += 8;
            // A delimitation tag or any non-Item tag ends the scan, and any trailing bytes are
            // ignored.
            if (tag == DicomTag.SequenceDelimitation || tag == DicomTag.ItemDelimitation) break;
            if (tag != DicomTag.Item) break;
            // An undefined length, or one that runs past the buffer, is cut back to the bytes that
            // remain, so a truncated file still yields its last fragment.
            if (length == 0xFFFFFFFFu || (long)position + length > encapsulated.Length)
                length = (uint)Math.Max(0, encapsulated.Length - position);
            var fragment = new byte[(int)length];
            Array.Copy(encapsulated, position, fragment, 0, (int)length);
            position += (int)length;
            // The `continue` keeps the offset table out of the fragment list.
            if (first) { basicOffsetTable = fragment; first = false; continue; }
            fragments.Add(fragment);
        }

        // Com tabela de deslocamentos, remonta cada quadro pelos bytes dele.
        if (basicOffsetTable.Length >= 4 && expectedFrames > 1)
        {
            var offsets = new List<uint>();
            for (int i = 0; i + 4 <= basicOffsetTable.Length; i += 4)
                offsets.Add(BitConverter.ToUInt32(basicOffsetTable, i));
            if (offsets.Count == expectedFrames)
            {
                // Offsets count from the first byte after the offset table's item and include each
                // fragment's 8-byte header, so the total length is the data plus 8 per fragment.
                // For example, fragments of 100 and 50 bytes give a total of 166.
                long total = Sum(fragments) + 8L * fragments.Count;
                var frames = new List<byte[]>(offsets.Count);
                for (int i = 0; i < offsets.Count; i++)
                {
                    uint start = offsets[i];
                    // The last frame runs to the end. With the example above and offsets [0, 108],
                    // frame 0 spans 0..108 and frame 1 spans 108..166.
                    uint end = i + 1 < offsets.Count ? offsets[i + 1] : (uint)total;
                    // Offsets that do not increase, or that pass the end, abandon the table
                    // completely, and control moves on to the marker-based grouping.
                    if (end <= start || end > total) { frames.Clear(); break; }
                    frames.Add(Join(fragments, (int)start, (int)end));
                }
                if (frames.Count == expectedFrames) return frames;
            }
        }
        // Sem tabela, cada quadro comeca no fragmento que abre com o marcador inicial do JPEG
        // (FFD8) ou do JPEG 2000 (FF4F); os fragmentos seguintes continuam o mesmo quadro.
        if (expectedFrames > 1 && fragments.Count > expectedFrames)
        {
            var quadros = new List<byte[]>();
            foreach (var fragmento in fragments)
            {
                // The first fragment always starts a frame, even without a marker, so any leading
                // fragments attach to it.
                if (quadros.Count == 0 || (fragmento.Length >= 2 && fragmento[0] == 0xFF && fragmento[1] is 0xD8 or 0x4F))
                    quadros.Add(fragmento);
                else
                    quadros[^1] = [.. quadros[^1], .. fragmento];
            }
            // If the marker count disagrees with the frame count, this grouping is discarded and
            // the raw fragment list is returned.
            if (quadros.Count == expectedFrames) return quadros;
        }
        // Um unico quadro pode vir dividido em varios fragmentos.
        if (expectedFrames == 1 && fragments.Count > 1)
            return new[] { Join(fragments, 0, (int)(Sum(fragments) + 8L * fragments.Count)) };
        // The result can hold a different number of entries than expectedFrames; ReadFrame handles
        // this by clamping its index.
        return fragments;
    }

    /// <summary>
    /// O quadro numero frameIndex de um arquivo DICOM ja aberto.
    /// </summary>
    public static DicomFrame? ReadFrame(
        DicomFile file, int frameIndex, IEncapsulatedFrameDecoder? decoder, out string? error)
    {
        ArgumentNullException.ThrowIfNull(file);
        error = null;
        // Info is rebuilt on each call, so reading several frames re-parses the same attributes
        // each time.
        var info = DicomImageInfo.FromDataset(file.Dataset, file.IsEncapsulated, file.IsBigEndian);
        if (!info.HasPixelData)
        {
            // The message separates float pixel data from a file that simply has no image
            // attributes.
            error = file.Dataset.Contains(DicomTag.FloatPixelData)
                ? "Este DICOM guarda pixels em ponto flutuante (Float Pixel Data), que ainda nao e exibido."
                : "Este arquivo nao tem atributos de imagem (Rows/Columns) nem pixels.";
            return null;
        }
        // Every later step assumes one or two bytes per sample, so other depths stop here.
        if (info.BitsAllocated != 8 && info.BitsAllocated != 16)
        {
            error = $"Profundidade de {info.BitsAllocated} bits por amostra ainda nao e exibida.";
            return null;
        }

        var pixelData = file.Dataset.Get(DicomTag.PixelData);
        if (pixelData is null || pixelData.Value.Length == 0)
        {
            error = "Este arquivo nao tem PixelData (pode ser apenas metadados).";
            return null;
        }

        // An out-of-range frameIndex is clamped rather than rejected; for example, -3 becomes 0
        // and 10 becomes 4 in a 5-frame file, and the clamped value is reported back in
        // FrameIndex.
        int totalFrames = Math.Max(1, info.NumberOfFrames);
        if (frameIndex < 0) frameIndex = 0;
        if (frameIndex >= totalFrames) frameIndex = totalFrames - 1;

        DicomFrameData decoded;
        if (file.IsEncapsulated)
        {
            var frames = SplitFrames(pixelData.Value, totalFrames, out _);
            if (frames.Count == 0)
            {
                error = "Nao consegui separar os quadros comprimidos deste arquivo.";
                return null;
            }
            // SplitFrames can return fewer frames than declared, so the index is clamped again to
            // the frames actually found.
            int slot = Math.Min(frameIndex, frames.Count - 1);
            var encodedFrame = frames[slot];
            // RLE is decoded by the built-in codec, while every other compressed syntax needs the
            // optional external decoder.
            if (string.Equals(file.TransferSyntaxUID, DicomTransferSyntax.RleLossless, StringComparison.Ordinal))
            {
                // Compressão RLE Lossless.
                var rgb = DicomRleCodec.Decode(encodedFrame, info);
                if (rgb is null)
                {
                    error = "O quadro RLE deste arquivo esta corrompido. Tente outro arquivo da serie.";
                    return null;
                }
                decoded = rgb;
            }
            else
            {
                // A missing decoder and a decoder that rejects the syntax produce the same "not
                // available" message, which differs from a decode that was attempted and failed.
                if (decoder is null || !decoder.CanDecode(file.TransferSyntaxUID))
                {
                    error = $"A compressao deste arquivo ({file.TransferSyntaxName}) nao esta disponivel neste computador.";
                    return null;
                }
                var found = decoder.Decode(encodedFrame, info, file.TransferSyntaxUID);
                if (found is null)
                {
                    error = $"A compressao deste arquivo ({file.TransferSyntaxName}) nao pode ser decodificada aqui.";
                    return null;
                }
                decoded = found;
            }
        }
        else
        {
            // Nao comprimido: recorta o quadro numero frameIndex dos pixels brutos.
            long offset = (long)frameIndex * info.StoredFrameBytes;
            if (offset >= pixelData.Value.Length)
            {
                error = "O arquivo nao tem todos os quadros que declara.";
                return null;
            }
            // A short last frame is copied as far as the data goes, and the rest of raw stays
            // zero-filled.
            int available = (int)Math.Min(info.StoredFrameBytes, pixelData.Value.Length - offset);
            var raw = new byte[info.StoredFrameBytes];
            Array.Copy(pixelData.Value, offset, raw, 0, available);
            decoded = new DicomFrameData(
                raw, info.BitsAllocated, info.SamplesPerPixel,
                info.PixelRepresentation != 0, info.PhotometricInterpretation, null);
        }

        // Decoded compressed frames must reach the full decoded size, while uncompressed frames
        // are checked against the stored size. Because raw is always allocated at that size, the
        // uncompressed branch always passes this check.
        int needed = file.IsEncapsulated ? info.FrameBytes : info.StoredFrameBytes;
        if (decoded.Pixels.Length < needed)
        {
            error = "Quadro incompleto neste arquivo DICOM.";
            return null;
        }

        // The normalized sample count replaces the declared one, because palette images come back
        // with three samples.
        var (pixels, samples) = NormalizeFrame(decoded, info, out var warning);
        return new DicomFrame(info, pixels, info.Columns, info.Rows, decoded.BitsAllocated, samples, decoded.Signed)
        {
            FrameIndex = frameIndex,
            FrameCount = totalFrames,
            Warning = warning ?? decoded.Warning,
        };
    }

    private static (byte[] Pixels, int SamplesPerPixel) NormalizeFrame(
        DicomFrameData dados, DicomImageInfo info, out string? aviso)
    {
        aviso = null;
        byte[] bruto = dados.Pixels;
        int amostras = Math.Max(1, dados.SamplesPerPixel);

        // Imagens coloridas guardadas "por planos" (todo o vermelho, depois o
        // verde, depois o azul) viram um mapa normal, pixel por pixel.
        int pixelsTotais = info.Rows * info.Columns;
        // For planar 16-bit color, each two-byte sample is moved from its plane into position
        // (p×3+s)×2, keeping its byte order.
        if (dados.BitsAllocated > 8 && amostras == 3 && info.PlanarConfiguration == 1)
        {
            var reordenado = new byte[pixelsTotais * 3 * 2];
            for (int s = 0; s < 3; s++)
            {
                int origem = s * pixelsTotais * 2;
                for (int p = 0; p < pixelsTotais; p++)
                {
                    reordenado[(p * 3 + s) * 2] = bruto[origem + p * 2];
                    reordenado[(p * 3 + s) * 2 + 1] = bruto[origem + p * 2 + 1];
                }
            }
            bruto = reordenado;
        }
        else if (dados.BitsAllocated <= 8 && amostras == 3 && info.PlanarConfiguration == 1)
        {
            var reordenado = new byte[pixelsTotais * 3];
            for (int s = 0; s < 3; s++)
            {
                int origem = s * pixelsTotais;
                for (int p = 0; p < pixelsTotais; p++)
                    reordenado[p * 3 + s] = bruto[origem + p];
            }
            bruto = reordenado;
        }

        string interpretacao = (dados.PhotometricInterpretation ?? string.Empty).Trim().ToUpperInvariant();
        // An empty buffer is returned as is, before any palette or YBR conversion can index into
        // it.
        if (bruto.Length == 0) return (bruto, amostras);

        // Imagem com paleta de cores: cada valor aponta para uma cor na tabela.
        if (info.IsPalette && dados.BitsAllocated <= 16)
        {
            var convertido = ApplyPalette(bruto, dados.BitsAllocated, info, pixelsTotais, out bool resolvida);
            if (convertido is not null)
            {
                if (!resolvida) aviso = "Paleta de cores incompleta neste arquivo: a imagem aparece em tons de cinza.";
                return (convertido, 3);
            }
        }

        // Imagem em YCbCr (formato de vídeo digital).
        bool ybr = interpretacao == "YBR_FULL"
            || interpretacao == "YBR_FULL_422"
            || interpretacao == "YBR_PARTIAL_422"
            || interpretacao == "YBR_PARTIAL_420";
        // YBR_PARTIAL_420 goes through the interleaved path, because only names containing "422"
        // use the shared-chroma layout.
        if (ybr)
        {
            return (dados.BitsAllocated <= 8
                ? ConvertYbrToRgb8(bruto, interpretacao.Contains("422", StringComparison.Ordinal))
                : ConvertYbrToRgb16(bruto), 3);
        }
        return (bruto, amostras);
    }

    private static byte[]? ApplyPalette(byte[] pixels, int bitsAllocated, DicomImageInfo info, int pixelsTotais, out bool resolvida)
    {
        resolvida = false;
        var red = ExpandirPaleta(info.PaletteRed);
        var green = ExpandirPaleta(info.PaletteGreen);
        var blue = ExpandirPaleta(info.PaletteBlue);
        if (red is null || green is null || blue is null) return null;
        // O primeiro indice da tabela pode ser diferente de zero.
        int primeiroIndice = info.PaletteRedDescriptor.Count >= 2 ? info.PaletteRedDescriptor[1] : 0;
        var saida = new byte[pixelsTotais * 3];
        for (int i = 0; i < pixelsTotais; i++)
        {
            // Pixels missing from a short buffer read as 0, so the output always covers the whole
            // image.
            int valor = bitsAllocated > 8
                ? (i * 2 + 1 < pixels.Length ? BitConverter.ToUInt16(pixels, i * 2) : 0)
                : (i < pixels.Length ? pixels[i] : 0);
            int indice = valor - primeiroIndice;
            // Values below the first index, or past the end of the table, fall back to entry 0
            // instead of throwing.
            if (indice < 0 || indice >= red.Length) indice = 0;
            saida[i * 3] = red[indice];
            saida[i * 3 + 1] = green[indice];
            saida[i * 3 + 2] = blue[indice];
        }
        resolvida = true;
        return saida;
    }

    /// <summary>
    /// Builds a byte table with at least 256 entries: 512 or more bytes are read as 16-bit entries,
    /// 256 to 511 bytes as 8-bit entries, and anything shorter is padded.
    /// </summary>
    public static byte[]? ExpandirPaleta(byte[]? dados)
    {
        if (dados is null || dados.Length == 0) return null;
        var tabela = new byte[Math.Max(256, dados.Length / 2)];
        if (dados.Length >= 512)
        {
            // 16 bits por entrada: o sistema guarda os bits mais proximos do topo.
            for (int i = 0; i < tabela.Length; i++) tabela[i] = (byte)(BitConverter.ToUInt16(dados, i * 2) >> 8);
            return tabela;
        }
        if (dados.Length >= 256)
        {
            Array.Copy(dados, tabela, 256);
            return tabela;
        }
        Array.Copy(dados, tabela, dados.Length);
        // A short table is padded by repeating its last entry, so every 8-bit index has a color.
        for (int i = dados.Length; i < 256; i++) tabela[i] = dados[dados.Length - 1];
        return tabela;
    }

    private static byte[] ConvertYbrToRgb8(byte[] pixels, bool quatroDoisDois)
    {
        // With 4:2:2 input, two bytes describe each pixel, so 8 bytes give 4 pixels; otherwise
        // three bytes describe each pixel.
        int pixelsTotais = quatroDoisDois ? pixels.Length / 2 : pixels.Length / 3;
        var saida = new byte[pixelsTotais * 3];
        if (!quatroDoisDois)
        {
            for (int p = 0; p < pixelsTotais; p++)
            {
                byte y = pixels[p * 3], cb = pixels[p * 3 + 1], cr = pixels[p * 3 + 2];
                EscreverRgb(saida, p, y, cb, cr);
            }
            return saida;
        }
        // YBR_422: dois pixels reais compartilham um par Cb Cr.
        for (int bloco = 0; bloco < pixels.Length / 4; bloco++)
        {
            // Each 4-byte block holds two luma values followed by the Cb and Cr pair they share.
            byte y1 = pixels[bloco * 4], y2 = pixels[bloco * 4 + 1], cb = pixels[bloco * 4 + 2], cr = pixels[bloco * 4 + 3];
            if (bloco * 2 < pixelsTotais) EscreverRgb(saida, bloco * 2, y1, cb, cr);
            if (bloco * 2 + 1 < pixelsTotais) EscreverRgb(saida, bloco * 2 + 1, y2, cb, cr);
        }
        return saida;
    }

    private static byte[] ConvertYbrToRgb16(byte[] pixels)
    {
        int pixelsTotais = pixels.Length / 6;
        var saida = new byte[pixelsTotais * 6];
        for (int p = 0; p < pixelsTotais; p++)
        {
            // The 16-bit path uses the same centre of 128 as the 8-bit path and does not clamp,
            // unlike EscreverRgb.
            int y = BitConverter.ToUInt16(pixels, p * 6);
            int cb = BitConverter.ToUInt16(pixels, p * 6 + 2);
            int cr = BitConverter.ToUInt16(pixels, p * 6 + 4);
            var (r, g, b) = YbrToRgb(y, cb, cr);
            BitConverter.TryWriteBytes(saida.AsSpan(p * 6), (ushort)r);
            BitConverter.TryWriteBytes(saida.AsSpan(p * 6 + 2), (ushort)g);
            BitConverter.TryWriteBytes(saida.AsSpan(p * 6 + 4), (ushort)b);
        }
        return saida;
    }

    private static void EscreverRgb(byte[] saida, int pixel, int y, int cb, int cr)
    {
        var (r, g, b) = YbrToRgb(y, cb, cr);
        // Clamping keeps out-of-range results from wrapping when they are cast to a byte; for
        // example, a computed 270 is stored as 255.
        saida[pixel * 3] = (byte)Math.Clamp(r, 0, 255);
        saida[pixel * 3 + 1] = (byte)Math.Clamp(g, 0, 255);
        saida[pixel * 3 + 2] = (byte)Math.Clamp(b, 0, 255);
    }

    private static (int R, int G, int B) YbrToRgb(double y, double cb, double cr)
    {
        // These are full-range conversion coefficients with chroma centred at 128. For example,
        // Y=100, Cb=128, Cr=200 gives R = 100 + 1.402×72 ≈ 201, G ≈ 49 and B = 100.
        double r = y + 1.402 * (cr - 128);
        double g = y - 0.344136 * (cb - 128) - 0.714136 * (cr - 128);
        double b = y + 1.772 * (cb - 128);
        return ((int)Math.Round(r), (int)Math.Round(g), (int)Math.Round(b));
    }

    private static long Sum(IReadOnlyList<byte[]> fragmentos)
    {
        long total = 0;
        foreach (var f in fragmentos) total += f.Length;
        return total;
    }

    /// <summary>Junta os bytes da posicao inicio a fim (contando o cabecalho de 8 bytes de cada item), vindos de varios fragmentos.</summary>
    private static byte[] Join(IReadOnlyList<byte[]> fragmentos, int inicio, int fim)
    {
        // Offsets are in the header-inclusive coordinates from SplitFrames: each fragment's data
        // begins 8 bytes after the end of the previous one.
        var saida = new byte[fim - inicio];
        int destino = 0, inicioDoFragmento = 0;
        foreach (var fragmento in fragmentos)
        {
            inicioDoFragmento += 8;
            int fimDoFragmento = inicioDoFragmento + fragmento.Length;
            // Fragments that end at or before the requested start are skipped. For fragments of
            // 100 and 50 bytes, a start of 108 skips the first fragment, whose data spans 8..108.
            if (fimDoFragmento <= inicio) { inicioDoFragmento = fimDoFragmento; continue; }
            if (inicioDoFragmento >= fim) break;
            int origem = Math.Max(0, inicio - inicioDoFragmento);
            int tamanho = Math.Min(fragmento.Length, fim - inicioDoFragmento) - origem;
            if (tamanho > 0) { Array.Copy(fragmento, origem, saida, destino, tamanho); destino += tamanho; }
            inicioDoFragmento = fimDoFragmento;
        }
        // Because header bytes are never copied, the output is shrunk to the data actually copied;
        // for the range 108..166 this leaves 50 bytes.
        if (destino != saida.Length) Array.Resize(ref saida, destino);
        return saida;
    }
}
