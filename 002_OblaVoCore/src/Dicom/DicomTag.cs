/*
 * Value type that names a DICOM element by its 16-bit group and element. It provides the standard
 * delimiter and pixel-data tags, parses tags from text, and sorts by group, then element.
 */
using System;
using System.Globalization;

namespace OblaVo.Core.Dicom;

/// <summary>
/// Etiqueta de elemento DICOM: grupo e elemento de 16 bits.
/// </summary>
public readonly record struct DicomTag(ushort Group, ushort Element) : IComparable<DicomTag>
{
    public static readonly DicomTag Item = new(0xFFFE, 0xE000);
    public static readonly DicomTag ItemDelimitation = new(0xFFFE, 0xE00D);
    public static readonly DicomTag SequenceDelimitation = new(0xFFFE, 0xE0DD);
    public static readonly DicomTag PixelData = new(0x7FE0, 0x0010);
    public static readonly DicomTag FloatPixelData = new(0x7FE0, 0x0008);
    public static readonly DicomTag DoubleFloatPixelData = new(0x7FE0, 0x0009);

    /// <summary>
    /// Packs the group into the high 16 bits, so (0010,0020) becomes 0x00100020. Comparing keys
    /// therefore orders by group, then by element.
    /// </summary>
    public uint Key => ((uint)Group << 16) | Element;

    /// <summary>
    /// In the DICOM standard, an odd group number marks a private tag.
    /// </summary>
    public bool IsPrivate => (Group & 0x0001) == 0x0001;

    public bool IsGroupLength => Element == 0x0000;

    public bool IsFileMeta => Group == 0x0002;

    public int CompareTo(DicomTag other) => Key.CompareTo(other.Key);

    public override string ToString() =>
        "(" + Group.ToString("X4", CultureInfo.InvariantCulture) + "," +
        Element.ToString("X4", CultureInfo.InvariantCulture) + ")";

    /// <summary>
    /// Aceita "0010,0010", "(0010,0010)" ou "00100010".
    /// </summary>
    public static bool TryParse(string? value, out DicomTag tag)
    {
        tag = default;
        // Parentheses, commas and spaces are removed anywhere in the text, and exactly 8 hex
        // digits must remain. For example, "(0010,0010)" becomes "00100010", which gives group
        // 0x0010 and element 0x0010.
        var limpo = (value ?? string.Empty).Trim().Replace("(", string.Empty).Replace(")", string.Empty)
            .Replace(",", string.Empty).Replace(" ", string.Empty);
        if (limpo.Length != 8) return false;
        if (!ushort.TryParse(limpo.AsSpan(0, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var grupo)) return false;
        if (!ushort.TryParse(limpo.AsSpan(4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var elemento)) return false;
        tag = new DicomTag(grupo, elemento);
        return true;
    }
}
