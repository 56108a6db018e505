/*
 * Turns decoded DICOM pixel frames into 8-bit BGRA buffers, expands RLE Lossless frame data, and
 * holds the study/series/slice models a load produces. A render goes from RenderBgra32 or
 * FillBgra32 into FillBgra32Scaled, which picks a lookup table from BuildLut8 or BuildLut16 by
 * colour and bits allocated, then samples the source into the destination. DicomRleCodec.Decode
 * reads the 64-byte segment header, expands each segment with ExpandirPackBits and interleaves the
 * segments into little-endian samples. DicomStudy contains DicomSeries, which contain DicomSlice
 * entries, and DicomLoadResult sums them for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OblaVo.Core.Dicom
{
    /// <summary>
    /// Settings for one render; FillBgra32Scaled reads them once, and every lookup table and
    /// padding mark follows from them.
    /// </summary>
    public sealed record DicomRenderOptions
    {
        /// <summary>
        /// The default window has centre 128 and width 256.
        /// </summary>
        public DicomWindowLevel Window { get; init; } = new(Center: 128, Width: 256);
        public bool Invert { get; init; }
        /// <summary>
        /// When true, a frame whose info reports MONOCHROME1 gets its gray scale flipped on top of
        /// Invert.
        /// </summary>
        public bool RespectMonochrome1 { get; init; } = true;
        /// <summary>
        /// When true, samples equal to the frame's PixelPaddingValue are drawn near-black instead
        /// of going through the window.
        /// </summary>
        public bool MarkPadding { get; init; } = true;
    }

    /// <summary>
    /// Conversão do <see cref="DicomFrame"/> (valores brutos) em BGRA 8 bits, respeitando janela,
    /// inversão e MONOCHROME1.
    /// </summary>
    public static class DicomRenderer
    {
        /// <summary>
        /// Renders at the frame's own size, so both sampling steps in FillBgra32Scaled come out as
        /// 1.
        /// </summary>
        public static byte[] RenderBgra32(DicomFrame frame, DicomRenderOptions options)
        {
            ArgumentNullException.ThrowIfNull(frame);
            ArgumentNullException.ThrowIfNull(options);

            // Four bytes per pixel in B, G, R, A order; a 512x512 frame needs 1,048,576 bytes.
            var destino = new byte[frame.Width * frame.Height * 4];
            FillBgra32(frame, options, destino);
            return destino;
        }

        public static void FillBgra32(DicomFrame frame, DicomRenderOptions options, byte[] destino)
        {
            // A null frame is turned into size 0 here only so the call compiles; FillBgra32Scaled
            // still throws on it before checking the size.
            FillBgra32Scaled(frame, options, destino, frame?.Width ?? 0, frame?.Height ?? 0);
        }

        /// <summary>
        /// Renderiza com redução por amostragem direto no buffer de destino.
        /// Cada pixel de destino usa a linha/coluna da fonte dada pelo passo inteiro entre fonte e destino.
        /// </summary>
        public static void FillBgra32Scaled(DicomFrame frame, DicomRenderOptions options, byte[] destino, int largura, int altura)
        {
            // Destination width and height come from largura and altura, not from the frame, so
            // the buffer is sized for the reduced image.
            ArgumentNullException.ThrowIfNull(frame);
            ArgumentNullException.ThrowIfNull(options);
            ArgumentNullException.ThrowIfNull(destino);
            // A zero or negative target size writes nothing and returns without error.
            if (largura <= 0 || altura <= 0) return;
            var alvoMinimo = largura * altura * 4;
            // Only the first largura*altura*4 bytes are written; a larger buffer keeps its
            // remaining bytes.
            if (destino.Length < alvoMinimo) throw new ArgumentException("Buffer de destino menor que a imagem.", nameof(destino));

            // XOR makes the two inversions cancel: Invert true on a MONOCHROME1 frame with
            // RespectMonochrome1 true gives normal gray.
            var inverter = options.Invert ^ (options.RespectMonochrome1 && frame.Info.IsMonochrome1);
            // Integer division gives the source stride: width 512 into 128 gives step 4, so dx 127
            // reads sx 508. Enlarging, such as 200 into 300, gives 0, raised to 1.
            var passoX = Math.Max(1, frame.Width / largura);
            var passoY = Math.Max(1, frame.Height / altura);
            if (frame.IsColor)
            {
                // Colour frames reuse the 8-bit table for each of R, G and B, so the window and
                // rescale act on every channel alike.
                var lut = BuildLut8(options.Window, inverter, frame.Info.RescaleSlope, frame.Info.RescaleIntercept);
                var posD = 0;
                var fonte = frame.Pixels;
                // Cada linha tem 3 bytes por pixel (RGB), a partir do topo.
                for (var dy = 0; dy < altura; dy++)
                {
                    // The clamp keeps sy inside the frame when the step is 1 and the target is
                    // taller, repeating the last row.
                    var sy = Math.Min(frame.Height - 1, dy * passoY);
                    for (var dx = 0; dx < largura; dx++)
                    {
                        var sx = Math.Min(frame.Width - 1, dx * passoX);
                        var posS = (sy * frame.Width + sx) * 3;
                        // Fonte truncada (PixelData ausente/corrompido) ainda tem de preencher o
                        // destino inteiro — preto fora dos limites, sem quebrar o render abaixo.
                        if (posS + 2 >= fonte.Length)
                        {
                            destino[posD++] = 0; destino[posD++] = 0; destino[posD++] = 0; destino[posD++] = 255;
                            continue;
                        }
                        // Source is RGB and the output is BGRA, so channels are written in reverse
                        // order with opaque alpha.
                        destino[posD++] = lut[fonte[posS + 2]]; // B
                        destino[posD++] = lut[fonte[posS + 1]]; // G
                        destino[posD++] = lut[fonte[posS + 0]]; // R
                        destino[posD++] = 255;
                    }
                }
            }
            else if (frame.BitsAllocated > 8)
            {
                // The 65536-entry table is indexed by the raw 16-bit pattern, so signed and
                // unsigned samples use the same lookup.
                var lut = BuildLut16(options.Window, inverter, frame.Info.RescaleSlope, frame.Info.RescaleIntercept, frame.Signed);
                // A null padding value turns off marking even when MarkPadding is set.
                var paddingmark = options.MarkPadding ? frame.Info.PixelPaddingValue : null;
                var posD = 0;
                for (var dy = 0; dy < altura; dy++)
                {
                    var sy = Math.Min(frame.Height - 1, dy * passoY);
                    for (var dx = 0; dx < largura; dx++)
                    {
                        var sx = Math.Min(frame.Width - 1, dx * passoX);
                        var posS = (sy * frame.Width + sx) * 2;
                        if (posS + 1 >= frame.Pixels.Length)
                        {
                            destino[posD++] = 0; destino[posD++] = 0; destino[posD++] = 0; destino[posD++] = 255;
                            continue;
                        }
                        // Signed samples are read as short and cast back to ushort, keeping the
                        // bit pattern; BuildLut16 casts the index back to short, so stored 0xFFFF
                        // lands on entry 65535, built from -1.
                        var v = frame.Signed ? (ushort)BitConverter.ToInt16(frame.Pixels, posS) : BitConverter.ToUInt16(frame.Pixels, posS);
                        var g = lut[v];
                        // Padding bypasses the table: gray 8 normally, 0 when inverted, so it
                        // stays near-black whichever way the image is flipped.
                        if (paddingmark is { } pad && v == pad) g = inverter ? (byte)0 : (byte)8; // padding sinalizado, quase preto
                        destino[posD++] = g; destino[posD++] = g; destino[posD++] = g; destino[posD++] = 255;
                    }
                }
            }
            else
            {
                // For signed 8-bit data the intercept is lowered by 128*slope to match the
                // XOR-shifted index used below.
                var lut = frame.Signed
                    ? BuildLut8(options.Window, inverter, frame.Info.RescaleSlope, frame.Info.RescaleIntercept - (128 * frame.Info.RescaleSlope))
                    : BuildLut8(options.Window, inverter, frame.Info.RescaleSlope, frame.Info.RescaleIntercept);
                var paddingmark = options.MarkPadding ? frame.Info.PixelPaddingValue : null;
                var posD = 0;
                for (var dy = 0; dy < altura; dy++)
                {
                    var sy = Math.Min(frame.Height - 1, dy * passoY);
                    for (var dx = 0; dx < largura; dx++)
                    {
                        var sx = Math.Min(frame.Width - 1, dx * passoX);
                        var posS = sy * frame.Width + sx;
                        if (posS >= frame.Pixels.Length)
                        {
                            destino[posD++] = 0; destino[posD++] = 0; destino[posD++] = 0; destino[posD++] = 255;
                            continue;
                        }
                        // Signed samples index a LUT shifted by 128, so stored 0xFF (-1) reads
                        // entry 127, which holds the value -1.
                        var v = frame.Pixels[posS];
                        var g = lut[frame.Signed ? v ^ 0x80 : v];
                        // The padding value is clamped to 0..255 before comparing with the stored
                        // byte, so a padding value of 300 matches stored 255.
                        if (paddingmark is { } pad && v == (byte)Math.Clamp((int)pad, 0, 255)) g = inverter ? (byte)0 : (byte)8;
                        destino[posD++] = g; destino[posD++] = g; destino[posD++] = g; destino[posD++] = 255;
                    }
                }
            }
        }

        /// <summary>
        /// LUT 256 para bits-alocados = 8. O <paramref name="slope"/> e o <paramref name="intercept"/>
        /// vêm de Rescale (0028,1053/0028,1052) — 256 valores pré-computados é rápido o bastante para
        /// qualquer tamanho de buffer de destino.
        /// </summary>
        public static byte[] BuildLut8(DicomWindowLevel janela, bool inverter, double slope = 1.0, double intercept = 0.0)
        {
            // The table covers every byte value, so per-pixel work is one array read however large
            // the destination is.
            var lut = new byte[256];
            for (var i = 0; i < 256; i++)
            {
                // Each entry is the stored value times slope plus intercept, turned to gray by the
                // window; with slope 2 and intercept -10, entry 100 is windowed at 190.
                var g = janela.ToGray((i * slope) + intercept);
                lut[i] = inverter ? (byte)(255 - g) : g;
            }
            return lut;
        }

        /// <summary>
        /// LUT de 65536 entradas para bits-alocados &gt; 8.
        /// </summary>
        public static byte[] BuildLut16(DicomWindowLevel janela, bool inverter, double slope = 1.0, double intercept = 0.0, bool signed = false)
        {
            var lut = new byte[65536];
            for (var i = 0; i < 65536; i++)
            {
                // Entries 32768..65535 stand for negative stored values when signed: entry 65535
                // is -1 and 32768 is -32768.
                double valor = signed ? (short)i : (ushort)i;
                var g = janela.ToGray((valor * slope) + intercept);
                lut[i] = inverter ? (byte)(255 - g) : g;
            }
            return lut;
        }

        /// <summary>
        /// Texto "valor armazenado -> valor físico (unidade)" do pixel sob o cursor; quando ambos
        /// coincidem, só o valor físico.
        /// </summary>
        public static string DescribePixel(DicomFrame frame, int x, int y)
        {
            // Coordinates outside the frame give an empty string, so a cursor off the image shows
            // nothing.
            ArgumentNullException.ThrowIfNull(frame);
            if (x < 0 || y < 0 || x >= frame.Width || y >= frame.Height) return string.Empty;
            var bruto = frame.RawSampleAt(x, y);
            var fisico = frame.RescaledAt(x, y);
            var unidade = frame.Info.MeasurementUnit;
            string phrase;
            // Equal within 1e-9 means the rescale leaves the value unchanged, so the stored value
            // is not repeated.
            if (Math.Abs(bruto - fisico) < 1e-9)
            {
                phrase = fisico.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " (" + unidade + ")";
            }
            else
            {
                // The stored value is rounded to a whole number and the physical value keeps up to
                // three decimals: raw 1024 with intercept -1024 and slope 1 gives "1024 -> 0
                // (unit)".
                phrase = bruto.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " -> " + fisico.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " (" + unidade + ")";
            }
            return phrase;
        }
    }

    /// <summary>
    /// Decodificador de RLE Lossless DICOM (1.2.840.10008.1.2.5, PackBits segmentado).
    /// </summary>
    public static class DicomRleCodec
    {
        /// <summary>
        /// Transfer syntax UID for which Decode is meant.
        /// </summary>
        public const string TransferSyntaxUid = "1.2.840.10008.1.2.5";

        /// <summary>
        /// Returns null for any header or segment it cannot use, leaving the caller to skip the
        /// frame.
        /// </summary>
        public static DicomFrameData? Decode(byte[] quadro, DicomImageInfo info)
        {
            ArgumentNullException.ThrowIfNull(info);
            // The header alone is 64 bytes: a segment count followed by 15 offset slots.
            if (quadro.Length < 64) return null;

            // Little-endian count at offset 0; more than 15 cannot fit the offset table.
            var numSegmentos = (int)BitConverter.ToUInt32(quadro, 0);
            if (numSegmentos <= 0 || numSegmentos > 15) return null;
            var bytesPorSample = info.BitsAllocated > 8 ? 2 : 1;
            var samples = Math.Max(1, info.SamplesPerPixel);
            // Each byte of each sample needs its own segment: 8-bit gray needs 1, 16-bit gray 2
            // and 8-bit RGB 3; surplus segments are decoded but unused.
            if (numSegmentos < bytesPorSample * samples) return null;

            // Every segment must yield one byte per pixel, which gives both the expected length
            // and the output size.
            var pixelCount = info.Rows * info.Columns;
            var segmentos = new byte[numSegmentos][];
            for (var i = 0; i < numSegmentos; i++)
            {
                var inicio = (int)BitConverter.ToUInt32(quadro, 4 + (i * 4));
                // A segment ends where the next one starts, and the last runs to the end of the
                // frame.
                var fim = i + 1 < numSegmentos
                    ? (int)BitConverter.ToUInt32(quadro, 4 + ((i + 1) * 4))
                    : quadro.Length;
                // An offset inside the header, a segment that is empty or runs backwards, or one
                // past the frame data rejects the whole frame.
                if (inicio < 64 || fim <= inicio || fim > quadro.Length) return null;
                segmentos[i] = ExpandirPackBits(quadro, inicio, fim, pixelCount);
                // A segment that decodes short rejects the frame instead of leaving pixels
                // undefined.
                if (segmentos[i].Length < pixelCount) return null;
            }

            // Output is pixel-interleaved: 2 bytes per sample times samples per pixel, so 16-bit
            // RGB uses 6 bytes per pixel.
            var resultado = new byte[pixelCount * bytesPorSample * samples];
            if (bytesPorSample == 1)
            {
                // Um segmento por sample; os canais são intercalados por pixel.
                for (var p = 0; p < pixelCount; p++)
                    for (var s = 0; s < samples; s++)
                        resultado[(p * samples) + s] = segmentos[s][p];
            }
            else
            {
                // Dois segmentos por canal: byte alto e depois byte baixo; a saída é little-endian.
                for (var p = 0; p < pixelCount; p++)
                    for (var s = 0; s < samples; s++)
                    {
                        var hi = segmentos[s * 2][p];
                        var lo = segmentos[(s * 2) + 1][p];
                        var idx = ((p * samples) + s) * 2;
                        resultado[idx] = lo;
                        resultado[idx + 1] = hi;
                    }
            }
            // Signedness comes from PixelRepresentation; any nonzero value means signed.
            return new DicomFrameData(resultado, info.BitsAllocated, samples, info.PixelRepresentation != 0, info.PhotometricInterpretation, null);
        }

        /// <summary>
        /// Expands PackBits from origem[inicio..fim) into at most the larger of esperado and 1024
        /// bytes, so extra input beyond that is dropped.
        /// </summary>
        private static byte[] ExpandirPackBits(byte[] origem, int inicio, int fim, int esperado)
        {
            // Output that reaches the buffer size stops the loop, which bounds memory for a
            // corrupt run length.
            var saida = new byte[Math.Max(esperado, 1024)];
            var pos = 0;
            var i = inicio;
            while (i < fim && pos < saida.Length)
            {
                // The control byte is signed: 0..127 is a literal run, -127..-1 a repeat, -128 a
                // no-op.
                var n = (sbyte)origem[i++];
                if (n == -128) continue; // PackBits-noop
                // Literal: copy n+1 bytes, so 0x02 followed by A B C copies three bytes; a run
                // that passes fim is cut at fim.
                if (n >= 0)
                {
                    var copiar = n + 1;
                    if (i + copiar > fim) copiar = fim - i;
                    for (var k = 0; k < copiar && pos < saida.Length; k++) saida[pos++] = origem[i + k];
                    i += copiar;
                }
                else
                {
                    // Repeat: the next byte is written 1-n times, so 0xFE X gives X three times
                    // and 0x81 gives 128.
                    var repetir = 1 - n;
                    if (i >= fim) break;
                    var v = origem[i++];
                    for (var k = 0; k < repetir && pos < saida.Length; k++) saida[pos++] = v;
                }
            }
            // Trims to the bytes actually produced, so a short segment shows as a length below
            // esperado in Decode.
            if (pos != saida.Length) Array.Resize(ref saida, pos);
            return saida;
        }
    }

    /// <summary>
    /// One displayable image: a frame of a file, with its place in the series.
    /// </summary>
    public sealed class DicomSlice
    {
        public required DicomFile File { get; init; }
        public int FrameIndex { get; init; }
        /// <summary>
        /// Greater than 1 means the file is multiframe; IsMultiframe and DisplayName read it from
        /// the first slice.
        /// </summary>
        public int FrameCount { get; init; } = 1;
        /// <summary>
        /// Position is only meaningful when HasPosition is true; SliceSpacing checks the flag
        /// first.
        /// </summary>
        public double Position { get; init; }
        public int InstanceNumber { get; init; }
        public bool HasPosition { get; init; }
        public string Label { get; init; } = string.Empty;
    }

    /// <summary>
    /// Groups slices under Key; the internal setters mean only code in this assembly fills in the
    /// metadata.
    /// </summary>
    public sealed class DicomSeries
    {
        public DicomSeries(string key)
        {
            Key = key;
        }

        public string Key { get; }
        public string StudyKey { get; internal set; } = string.Empty;
        public string SeriesInstanceUID { get; internal set; } = string.Empty;
        public string Modality { get; internal set; } = string.Empty;
        public string Description { get; internal set; } = string.Empty;
        public string ProtocolName { get; internal set; } = string.Empty;
        public string BodyPart { get; internal set; } = string.Empty;
        public string SeriesNumber { get; internal set; } = string.Empty;
        public List<DicomSlice> Slices { get; } = [];
        public DicomImageInfo? Info { get; internal set; }
        public int TotalFrames { get; internal set; }
        public string SopClassUID { get; internal set; } = string.Empty;

        /// <summary>
        /// Decided from the first slice only.
        /// </summary>
        public bool IsMultiframe => Slices.Count > 0 && Slices[0].FrameCount > 1;

        public string DisplayName
        {
            get
            {
                var etiqueta = new List<string>();
                if (!string.IsNullOrWhiteSpace(SeriesNumber)) etiqueta.Add("Serie " + SeriesNumber);
                if (!string.IsNullOrWhiteSpace(Modality)) etiqueta.Add(Modality);
                var descricao = !string.IsNullOrWhiteSpace(Description) ? Description : ProtocolName;
                if (!string.IsNullOrWhiteSpace(descricao)) etiqueta.Add(descricao);
                if (!string.IsNullOrWhiteSpace(BodyPart)) etiqueta.Add(BodyPart);
                var prefixo = etiqueta.Count > 0 ? string.Join(" | ", etiqueta) : "Serie";
                // One multiframe slice counts its frames; otherwise slices are counted, so "Serie
                // 3 | CT | Head (120 imagens)" can show frames or files.
                var total = Slices.Count == 1 && Slices[0].FrameCount > 1
                    ? Slices[0].FrameCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + " imagens"
                    : Slices.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " imagens";
                return prefixo + " (" + total + ")";
            }
        }

        public double SliceSpacing
        {
            get
            {
                // Spacing is taken from the first two entries in Slices order, and both must carry
                // a position.
                if (Slices.Count < 2 || !Slices[0].HasPosition || !Slices[1].HasPosition) return 0;
                var diferenca = Math.Abs(Slices[1].Position - Slices[0].Position);
                // The negated comparison turns a gap of 1e-6 or less, and also NaN, into 0.
                return !(diferenca > 1e-6) ? 0 : diferenca;
            }
        }

        /// <summary>Espaçamento de pixel e espessura do corte (ou, sem ela, o espaçamento entre cortes).</summary>
        public string DescribePositioning()
        {
            // No series info gives an empty text.
            var info = Info;
            if (info is null) return string.Empty;
            var partes = new List<string>();
            if (info.HasSpacing)
            {
                // Spacing is stored as (row, column) but printed column first, for example "Pixel
                // 0.5 x 0.7 mm".
                var (linha, coluna) = info.Spacing;
                partes.Add("Pixel " + coluna.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " x " + linha.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " mm");
            }
            // SliceThickness wins when positive; otherwise the spacing between the first two
            // slices is used, and a 0 from either leaves the "Corte" part out.
            var corte = info.SliceThickness > 0 ? info.SliceThickness : SliceSpacing;
            if (corte > 0) partes.Add("Corte " + corte.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " mm");
            return string.Join(" ; ", partes);
        }
    }

    /// <summary>
    /// Groups series under Key, with patient and study fields filled in by code in this assembly.
    /// </summary>
    public sealed class DicomStudy
    {
        public DicomStudy(string key)
        {
            Key = key;
        }

        public string Key { get; }
        public string StudyInstanceUID { get; internal set; } = string.Empty;
        public string PatientName { get; internal set; } = string.Empty;
        public string PatientID { get; internal set; } = string.Empty;
        public string PatientBirthDate { get; internal set; } = string.Empty;
        public string PatientSex { get; internal set; } = string.Empty;
        public string StudyDate { get; internal set; } = string.Empty;
        public string StudyTime { get; internal set; } = string.Empty;
        public string StudyDescription { get; internal set; } = string.Empty;
        public string AccessionNumber { get; internal set; } = string.Empty;
        public string Institution { get; internal set; } = string.Empty;
        public string ReferringPhysician { get; internal set; } = string.Empty;
        public List<DicomSeries> Series { get; } = [];

        public string DisplayName
        {
            get
            {
                // Missing date or description are left out with their separator, for example
                // "DOE^JANE - 20200101" when there is no description.
                var nome = string.IsNullOrWhiteSpace(PatientName) ? "(paciente sem nome)" : PatientName;
                var data = string.IsNullOrWhiteSpace(StudyDate) ? string.Empty : " - " + StudyDate;
                var descricao = string.IsNullOrWhiteSpace(StudyDescription) ? string.Empty : " - " + StudyDescription;
                return nome + data + descricao;
            }
        }
    }

    /// <summary>
    /// Outcome of one load: the studies built, the files that were not used, and how many files
    /// were seen.
    /// </summary>
    public sealed record DicomLoadResult(
        IReadOnlyList<DicomStudy> Studies,
        IReadOnlyList<string> SkippedFiles,
        int TotalFiles)
    {
        /// <summary>
        /// Counts slices, not frames, so a multiframe file adds 1.
        /// </summary>
        public int TotalImages => Studies.Sum(estudo => estudo.Series.Sum(serie => serie.Slices.Count));
    }
}
