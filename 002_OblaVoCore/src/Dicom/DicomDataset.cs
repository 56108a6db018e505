/*
 * Holds one DICOM object's parsed elements keyed by tag and turns their raw bytes into typed
 * values. Add stores each element in a sorted map and replaces any earlier element with the same
 * tag. ApplyCharacterSet reads Specific Character Set (0008,0005) and sets TextEncoding. Every
 * string and number getter passes that encoding to the element's own conversion, so
 * ApplyCharacterSet should run after that element is added and before text is read. The named
 * properties are fixed-tag shortcuts over GetString and GetNumberText.
 */
using System.Globalization;
using System.Text;

namespace OblaVo.Core.Dicom;

public sealed class DicomDataset
{
    private static readonly Encoding Latin1 = Encoding.Latin1;
    private static readonly Encoding Utf8 = new UTF8Encoding(false);
    /// <summary>
    /// Kept sorted by DicomTag's own ordering, so Elements enumerates in that order rather than in
    /// insertion order.
    /// </summary>
    private readonly SortedDictionary<DicomTag, DicomElement> _elements = new();

    /// <summary>
    /// Latin-1 until ApplyCharacterSet runs or a caller sets it. Getters read it at call time, so
    /// changing it changes how bytes already stored are decoded.
    /// </summary>
    public Encoding TextEncoding { get; set; } = Latin1;
    public IReadOnlyCollection<DicomElement> Elements => _elements.Values;
    public int Count => _elements.Count;

    public void Add(DicomElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        // Uses indexer assignment rather than Add, so a repeated tag overwrites the earlier
        // element instead of throwing.
        _elements[element.Tag] = element;
    }

    /// <summary>
    /// When the tag is missing, the result is false and element comes back as default.
    /// </summary>
    public bool TryGet(DicomTag tag, out DicomElement element) => _elements.TryGetValue(tag, out element);

    public DicomElement? Get(DicomTag tag) => _elements.TryGetValue(tag, out var element) ? element : null;

    public bool Contains(DicomTag tag) => _elements.ContainsKey(tag);

    public void ApplyCharacterSet()
    {
        var element = Get(new DicomTag(0x0008, 0x0005));
        if (element is null || element.Value.Length == 0)
        {
            TextEncoding = Latin1;
            return;
        }

        // The bytes are read as Latin-1 only to find the term. Trim leaves a trailing NUL in
        // place, and TrimEnd then strips it, so ISO_IR 192 followed by a NUL becomes ISO_IR 192. A
        // space before the NUL survives, which does no harm because matching uses Contains.
        var raw = Latin1.GetString(element.Value).Trim().TrimEnd('\0');
        TextEncoding = ResolveEncoding(raw);
    }

    public static Encoding ResolveEncoding(string? specificCharacterSet)
    {
        // Null becomes empty, and uppercasing lets lower-case terms match. Because matching uses
        // Contains, a multi-valued entry still picks UTF-8 if any of its terms names it.
        var set = (specificCharacterSet ?? string.Empty).ToUpperInvariant();
        if (set.Contains("ISO_IR 192", StringComparison.Ordinal) || set.Contains("UTF-8", StringComparison.Ordinal))
        {
            return Utf8;
        }

        // Every set that is not UTF-8 ends as Latin-1, including empty and unrecognised ones.
        if (set.Contains("ISO_IR 100", StringComparison.Ordinal) || set.Length == 0)
        {
            return Latin1;
        }

        return Latin1;
    }

    public string? GetString(DicomTag tag, string? defaultValue = null)
    {
        var element = Get(tag);
        if (element is null)
        {
            return defaultValue;
        }

        var value = element.DisplayValue(TextEncoding);
        // Blank or whitespace-only text counts as missing and returns defaultValue, the same as an
        // absent tag.
        return string.IsNullOrWhiteSpace(value) ? defaultValue : value;
    }

    public IReadOnlyList<string> GetStrings(DicomTag tag) => Get(tag)?.TextValues(TextEncoding) ?? Array.Empty<string>();

    public double? GetDouble(DicomTag tag) => Get(tag)?.AsDouble(TextEncoding);

    public IReadOnlyList<double> GetDoubles(DicomTag tag) => Get(tag)?.AsDoubles(TextEncoding) ?? Array.Empty<double>();

    public int? GetInt32(DicomTag tag) => Get(tag)?.AsInt32(TextEncoding);

    public long? GetInt64(DicomTag tag) => Get(tag)?.AsInt64(TextEncoding);

    public ushort? GetUShort(DicomTag tag)
    {
        var value = GetInt64(tag);
        // Out-of-range values are clamped, not wrapped: 70000 gives 65535 and -5 gives 0. A null
        // from GetInt64 stays null.
        return value is null ? null : (ushort)Math.Clamp(value.Value, 0, ushort.MaxValue);
    }

    /// <summary>
    /// Each property builds its tag afresh and goes through GetString, so a blank value reads as
    /// null.
    /// </summary>
    public string? PatientName => GetString(new DicomTag(0x0010, 0x0010));
    public string? PatientID => GetString(new DicomTag(0x0010, 0x0020));
    public string? PatientBirthDate => GetString(new DicomTag(0x0010, 0x0030));
    public string? PatientSex => GetString(new DicomTag(0x0010, 0x0040));
    public string? PatientAge => GetString(new DicomTag(0x0010, 0x1010));
    /// <summary>
    /// Numeric attributes go through GetNumberText, so the result is reformatted text rather than
    /// the stored string.
    /// </summary>
    public string? PatientWeight => GetNumberText(new DicomTag(0x0010, 0x1030));
    public string? Modality => GetString(new DicomTag(0x0008, 0x0060));
    public string? StudyInstanceUID => GetString(new DicomTag(0x0020, 0x000D));
    public string? SeriesInstanceUID => GetString(new DicomTag(0x0020, 0x000E));
    public string? SOPInstanceUID => GetString(new DicomTag(0x0008, 0x0018));
    public string? SOPClassUID => GetString(new DicomTag(0x0008, 0x0016));
    public string? StudyDescription => GetString(new DicomTag(0x0008, 0x1030));
    public string? SeriesDescription => GetString(new DicomTag(0x0008, 0x103E));
    public string? StudyDate => GetString(new DicomTag(0x0008, 0x0020));
    public string? StudyTime => GetString(new DicomTag(0x0008, 0x0030));
    public string? AccessionNumber => GetString(new DicomTag(0x0008, 0x0050));
    public string? InstitutionName => GetString(new DicomTag(0x0008, 0x0080));
    public string? ReferringPhysicianName => GetString(new DicomTag(0x0008, 0x0090));
    public string? BodyPartExamined => GetString(new DicomTag(0x0018, 0x0015));
    public string? ProtocolName => GetString(new DicomTag(0x0018, 0x1030));
    public string? Manufacturer => GetString(new DicomTag(0x0008, 0x0070));
    public string? ManufacturerModelName => GetString(new DicomTag(0x0008, 0x1090));
    public string? SliceThickness => GetNumberText(new DicomTag(0x0018, 0x0050));
    public string? Kvp => GetNumberText(new DicomTag(0x0018, 0x0060));
    public string? Rows => GetString(new DicomTag(0x0028, 0x0010));
    public string? Columns => GetString(new DicomTag(0x0028, 0x0011));
    public string? PhotometricInterpretation => GetString(new DicomTag(0x0028, 0x0004));
    public string? BitsAllocated => GetString(new DicomTag(0x0028, 0x0100));
    public string? WindowCenterText => GetNumberText(new DicomTag(0x0028, 0x1050));
    public string? WindowWidthText => GetNumberText(new DicomTag(0x0028, 0x1051));
    public string? RescaleInterceptText => GetNumberText(new DicomTag(0x0028, 0x1052));
    public string? RescaleSlopeText => GetNumberText(new DicomTag(0x0028, 0x1053));
    public string? InstanceNumber => GetString(new DicomTag(0x0020, 0x0013));
    public string? SeriesNumber => GetString(new DicomTag(0x0020, 0x0011));
    public string? SliceLocation => GetNumberText(new DicomTag(0x0020, 0x1041));

    public string? GetNumberText(DicomTag tag, string format = "0.###")
    {
        var value = GetDouble(tag);
        // The format keeps at most three decimals and drops trailing zeros, using invariant
        // culture. For example, 1.23456 gives 1.235 and 120.0 gives 120.
        return value is null ? null : value.Value.ToString(format, CultureInfo.InvariantCulture);
    }
}
