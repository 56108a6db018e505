/*
 * Reads a DICOM dataset's image attributes into one immutable object, using the standard's
 * defaults when a tag is absent, and derives sizes, color mode, spacing and measurement unit from
 * them. FromDataset is the factory shown here: it reads each tag, substitutes defaults, cleans a
 * few values, and stores the encapsulation and byte-order flags supplied by the caller. The
 * derived properties are recomputed on every access from the init-only values, so they always
 * agree with the stored attributes.
 */
namespace OblaVo.Core.Dicom;

/// <summary>Atributos de imagem do DICOM, já com os valores padrão do estándard.</summary>
public sealed class DicomImageInfo
{
    public int Rows { get; init; }
    public int Columns { get; init; }
    /// <summary>
    /// The defaults (one sample, 8 bits allocated and stored, high bit 7, unsigned) describe plain
    /// 8-bit grayscale, and FromDataset falls back to the same values.
    /// </summary>
    public int SamplesPerPixel { get; init; } = 1;
    public int BitsAllocated { get; init; } = 8;
    public int BitsStored { get; init; } = 8;
    public int HighBit { get; init; } = 7;
    public int PixelRepresentation { get; init; } // 0 = sem sinal, 1 = com sinal
    public int PlanarConfiguration { get; init; } // 0 = pixels juntos, 1 = um plano por componente
    public int NumberOfFrames { get; init; } = 1;
    public string PhotometricInterpretation { get; init; } = "MONOCHROME2";
    public double RescaleSlope { get; init; } = 1.0;
    public double RescaleIntercept { get; init; }
    public string? RescaleType { get; init; }
    /// <summary>
    /// Empty unless set; FromDataset replaces these lists with whatever GetDoubles returns for the
    /// tag.
    /// </summary>
    public IReadOnlyList<double> WindowCenter { get; init; } = Array.Empty<double>();
    public IReadOnlyList<double> WindowWidth { get; init; } = Array.Empty<double>();
    public IReadOnlyList<double> PixelSpacing { get; init; } = Array.Empty<double>();
    public double SliceThickness { get; init; }
    /// <summary>
    /// Null means the file declares no padding value, which is distinct from a padding value of
    /// zero.
    /// </summary>
    public ushort? PixelPaddingValue { get; init; }
    public string? VOILutFunction { get; init; }
    public IReadOnlyList<ushort> PaletteRedDescriptor { get; init; } = Array.Empty<ushort>();
    public IReadOnlyList<ushort> PaletteGreenDescriptor { get; init; } = Array.Empty<ushort>();
    public IReadOnlyList<ushort> PaletteBlueDescriptor { get; init; } = Array.Empty<ushort>();
    /// <summary>
    /// Raw bytes of each palette lookup table, null when the element is missing; ExpandirPaleta in
    /// DicomPixelData turns them into 256-or-more-entry byte tables.
    /// </summary>
    public byte[]? PaletteRed { get; init; }
    public byte[]? PaletteGreen { get; init; }
    public byte[]? PaletteBlue { get; init; }
    public bool IsEncapsulated { get; init; }
    public bool IsBigEndian { get; init; }

    /// <summary>Escala das imagens coloridas (fora da escala de cinza comum).</summary>
    public bool IsColor =>
        PhotometricInterpretation.StartsWith("RGB", StringComparison.OrdinalIgnoreCase)
        || PhotometricInterpretation.StartsWith("YBR", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only the two 4:2:2 names match, so YBR_PARTIAL_420 counts as color here but not as 4:2:2.
    /// </summary>
    public bool IsYbr422 =>
        PhotometricInterpretation.Equals("YBR_FULL_422", StringComparison.OrdinalIgnoreCase)
        || PhotometricInterpretation.Equals("YBR_PARTIAL_422", StringComparison.OrdinalIgnoreCase);

    public bool IsYbrFull =>
        PhotometricInterpretation.Equals("YBR_FULL", StringComparison.OrdinalIgnoreCase);

    public bool IsPalette =>
        PhotometricInterpretation.Equals("PALETTE COLOR", StringComparison.OrdinalIgnoreCase);

    public bool IsMonochrome1 =>
        PhotometricInterpretation.Equals("MONOCHROME1", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any depth above 8 bits takes two bytes per sample; for example BitsAllocated 12 gives 2.
    /// </summary>
    public int BytesPerSample => BitsAllocated <= 8 ? 1 : 2;
    /// <summary>
    /// Size of the decoded frame; for example 512 rows × 512 columns × 1 sample × 2 bytes = 524288.
    /// </summary>
    public int FrameBytes => Rows * Columns * SamplesPerPixel * BytesPerSample;

    /// <summary>Tamanho do quadro como ele vem armazenado (YBR_422 guarda 2 amostras por pixel).</summary>
    public int StoredFrameBytes => IsYbr422 && SamplesPerPixel == 3
        ? Rows * Columns * 2 * BytesPerSample
        : FrameBytes;

    /// <summary>
    /// Only one or three samples per pixel are accepted, so a 4-sample image reports no pixel data.
    /// </summary>
    public bool HasPixelData => Rows > 0 && Columns > 0 && (SamplesPerPixel == 1 || SamplesPerPixel == 3);

    /// <summary>Espaçamento em milímetros (row, column). 1.0 quando o arquivo não diz.</summary>
    public (double Row, double Column) Spacing
    {
        get
        {
            // Both components must be positive; otherwise the pair is ignored as a whole, even
            // when one of the two values is usable.
            if (PixelSpacing.Count >= 2 && PixelSpacing[0] > 0 && PixelSpacing[1] > 0)
                return (PixelSpacing[0], PixelSpacing[1]);
            // The 1.0 fallback makes distances come out in pixels rather than millimetres;
            // HasSpacing tells the two cases apart.
            return (1.0, 1.0);
        }
    }

    public bool HasSpacing => PixelSpacing.Count >= 2 && PixelSpacing[0] > 0 && PixelSpacing[1] > 0;

    /// <summary>Que unidade o estudo declara para os valores dos pixels (HU...).</summary>
    public string MeasurementUnit
    {
        get
        {
            // An explicit RescaleType always wins over the inferred labels below.
            if (!string.IsNullOrWhiteSpace(RescaleType)) return RescaleType!;
            // The 1e-9 tolerance absorbs rounding from the parsed decimals; slope 1 with intercept
            // -1024 gives "valor escalado".
            return Math.Abs(RescaleSlope - 1) > 1e-9 || Math.Abs(RescaleIntercept) > 1e-9
                ? "valor escalado"
                : "valor do pixel";
        }
    }

    public static DicomImageInfo FromDataset(DicomDataset dataset, bool encapsulated, bool bigEndian)
    {
        ArgumentNullException.ThrowIfNull(dataset);
        // A missing frame count, or a zero or negative one, becomes 1, so later frame arithmetic
        // always has at least one frame.
        int frames = dataset.GetInt32(new DicomTag(0x0028, 0x0008)) ?? 1;
        if (frames <= 0) frames = 1;
        double slope = dataset.GetDouble(new DicomTag(0x0028, 0x1053)) ?? 1.0;
        // A zero slope would collapse every rescaled value onto the intercept in
        // DicomFrame.RescaledAt, so it is replaced by 1.
        if (Math.Abs(slope) < 1e-12) slope = 1.0;

        // PhotometricInterpretation is trimmed because the IsColor, IsPalette and related checks
        // compare the exact string.
        return new DicomImageInfo
        {
            Rows = dataset.GetInt32(new DicomTag(0x0028, 0x0010)) ?? 0,
            Columns = dataset.GetInt32(new DicomTag(0x0028, 0x0011)) ?? 0,
            SamplesPerPixel = dataset.GetInt32(new DicomTag(0x0028, 0x0002)) ?? 1,
            BitsAllocated = dataset.GetInt32(new DicomTag(0x0028, 0x0100)) ?? 8,
            BitsStored = dataset.GetInt32(new DicomTag(0x0028, 0x0101)) ?? 8,
            HighBit = dataset.GetInt32(new DicomTag(0x0028, 0x0102)) ?? 7,
            PixelRepresentation = dataset.GetInt32(new DicomTag(0x0028, 0x0103)) ?? 0,
            PlanarConfiguration = dataset.GetInt32(new DicomTag(0x0028, 0x0006)) ?? 0,
            NumberOfFrames = frames,
            PhotometricInterpretation = (dataset.GetString(new DicomTag(0x0028, 0x0004)) ?? "MONOCHROME2").Trim(),
            RescaleSlope = slope,
            RescaleIntercept = dataset.GetDouble(new DicomTag(0x0028, 0x1052)) ?? 0.0,
            RescaleType = dataset.GetString(new DicomTag(0x0028, 0x1054)),
            WindowCenter = dataset.GetDoubles(new DicomTag(0x0028, 0x1050)),
            WindowWidth = dataset.GetDoubles(new DicomTag(0x0028, 0x1051)),
            PixelSpacing = dataset.GetDoubles(new DicomTag(0x0028, 0x0030)),
            SliceThickness = dataset.GetDouble(new DicomTag(0x0018, 0x0050)) ?? 0.0,
            PixelPaddingValue = dataset.GetUShort(new DicomTag(0x0028, 0x0120)),
            VOILutFunction = dataset.GetString(new DicomTag(0x0028, 0x1056)),
            PaletteRedDescriptor = DatasetUShorts(dataset, new DicomTag(0x0028, 0x1101)),
            PaletteGreenDescriptor = DatasetUShorts(dataset, new DicomTag(0x0028, 0x1102)),
            PaletteBlueDescriptor = DatasetUShorts(dataset, new DicomTag(0x0028, 0x1103)),
            PaletteRed = dataset.Get(new DicomTag(0x0028, 0x1201))?.Value,
            PaletteGreen = dataset.Get(new DicomTag(0x0028, 0x1202))?.Value,
            PaletteBlue = dataset.Get(new DicomTag(0x0028, 0x1203))?.Value,
            IsEncapsulated = encapsulated,
            IsBigEndian = bigEndian,
        };
    }

    /// <summary>
    /// Reads the element's bytes as consecutive little-endian 16-bit values; 6 bytes give 3 values,
    /// and a trailing odd byte is dropped.
    /// </summary>
    private static IReadOnlyList<ushort> DatasetUShorts(DicomDataset dataset, DicomTag tag)
    {
        var element = dataset.Get(tag);
        // A missing element or one shorter than a single value gives an empty list rather than
        // null.
        if (element is null || element.Value.Length < 2) return Array.Empty<ushort>();
        var list = new List<ushort>(element.Value.Length / 2);
        for (int i = 0; i + 2 <= element.Value.Length; i += 2)
            list.Add(BitConverter.ToUInt16(element.Value, i));
        return list;
    }
}
