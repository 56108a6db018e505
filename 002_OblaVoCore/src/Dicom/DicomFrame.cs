namespace OblaVo.Core.Dicom;

/// <summary>
/// O quadro realmente decodificado e pronto para desenhar. O Pixels vem no mesmo
/// formato dos dados brutos do DICOM (um byte por amostra em 8 bits; dois bytes
/// little-endian por amostra em 16 bits, com sinal conforme PixelRepresentation).
/// </summary>
public sealed class DicomFrame
{
    public DicomFrame(DicomImageInfo info, byte[] pixels, int width, int height, int bitsAllocated, int samplesPerPixel, bool signed)
    {
        Info = info;
        Pixels = pixels;
        Width = width;
        Height = height;
        BitsAllocated = bitsAllocated;
        SamplesPerPixel = samplesPerPixel;
        Signed = signed;
    }

    public DicomImageInfo Info { get; }
    public byte[] Pixels { get; }
    public int Width { get; }
    public int Height { get; }
    public int BitsAllocated { get; }
    public int SamplesPerPixel { get; }
    public bool Signed { get; }

    /// <summary>Número de quadros do arquivo (o desenhado é o de FrameIndex).</summary>
    public int FrameCount { get; init; } = 1;

    /// <summary>
    /// Three or more samples counts as color, and RawSampleAt then reads three bytes per pixel.
    /// </summary>
    public bool IsColor => SamplesPerPixel >= 3;
    public int FrameIndex { get; init; }
    public string? Warning { get; init; }

    /// <summary>Valor bruto de uma amostra (a luminância, em imagens coloridas).</summary>
    public double RawSampleAt(int x, int y)
    {
        // Coordinates outside the image, or past the end of a short buffer, read as 0 instead of
        // throwing.
        if (x < 0 || y < 0 || x >= Width || y >= Height) return 0;
        if (IsColor)
        {
            int p = (y * Width + x) * 3;
            if (p + 2 >= Pixels.Length) return 0;
            // Luminance weights of 0.299/0.587/0.114. Example: (200, 100, 50) gives 59.8 + 58.7 +
            // 5.7 = 124.2.
            return 0.299 * Pixels[p] + 0.587 * Pixels[p + 1] + 0.114 * Pixels[p + 2];
        }

        if (BitsAllocated > 8)
        {
            int i = (y * Width + x) * 2;
            if (i + 1 >= Pixels.Length) return 0;
            return Signed ? BitConverter.ToInt16(Pixels, i) : BitConverter.ToUInt16(Pixels, i);
        }
        int j = y * Width + x;
        if (j >= Pixels.Length) return 0;
        // The signed cast reinterprets the byte, so 0xFF reads as -1 and 0x80 as -128.
        return Signed ? unchecked((sbyte)Pixels[j]) : Pixels[j];
    }

    /// <summary>Valor bruto passado por Rescale Slope/Intercept.</summary>
    public double RescaledAt(int x, int y) => RawSampleAt(x, y) * Info.RescaleSlope + Info.RescaleIntercept;
}
