/*
 * Names the DICOM transfer syntax UIDs. It classifies a UID as native, encapsulated or video, or
 * turns it into a readable label.
 */
using System;

namespace OblaVo.Core.Dicom;

/// <summary>
/// Identificacao das sintaxes de transferencia do padrao DICOM.
/// </summary>
public static class DicomTransferSyntax
{
    public const string ImplicitVrLittleEndian = "1.2.840.10008.1.2";
    public const string ExplicitVrLittleEndian = "1.2.840.10008.1.2.1";
    /// <summary>
    /// Deflated counts as native in IsNative. In this syntax the whole dataset stream is
    /// compressed, but the pixel data keeps its native encoding.
    /// </summary>
    public const string DeflatedExplicitVrLittleEndian = "1.2.840.10008.1.2.1.99";
    public const string ExplicitVrBigEndian = "1.2.840.10008.1.2.2";
    public const string JpegBaseline8Bit = "1.2.840.10008.1.2.4.50";
    public const string JpegExtended12Bit = "1.2.840.10008.1.2.4.51";
    public const string JpegLossless = "1.2.840.10008.1.2.4.57";
    public const string JpegLossless14 = "1.2.840.10008.1.2.4.70";
    public const string JpegLsLossless = "1.2.840.10008.1.2.4.80";
    public const string JpegLsLossy = "1.2.840.10008.1.2.4.81";
    public const string Jpeg2000Lossless = "1.2.840.10008.1.2.4.90";
    public const string Jpeg2000 = "1.2.840.10008.1.2.4.91";
    public const string Jpeg2000Part2Lossless = "1.2.840.10008.1.2.4.92";
    public const string Jpeg2000Part2 = "1.2.840.10008.1.2.4.93";
    public const string RleLossless = "1.2.840.10008.1.2.5";
    public const string Mpeg2MainProfile = "1.2.840.10008.1.2.4.100";
    public const string Mpeg4 = "1.2.840.10008.1.2.4.102";
    public const string H264 = "1.2.840.10008.1.2.4.104";
    public const string H265 = "1.2.840.10008.1.2.4.107";

    /// <summary>
    /// Only the four uncompressed syntaxes are native. Surrounding whitespace and trailing NUL
    /// characters, which DICOM uses to pad UIDs to an even length, are stripped first.
    /// </summary>
    public static bool IsNative(string? transferSyntaxUid)
    {
        var uid = (transferSyntaxUid ?? string.Empty).Trim().TrimEnd('\0');
        return uid == ImplicitVrLittleEndian
            || uid == ExplicitVrLittleEndian
            || uid == DeflatedExplicitVrLittleEndian
            || uid == ExplicitVrBigEndian;
    }

    /// <summary>
    /// This is the negation of IsNative, so null, empty and unrecognised UIDs all count as
    /// encapsulated.
    /// </summary>
    public static bool IsEncapsulated(string? transferSyntaxUid) => !IsNative(transferSyntaxUid);

    /// <summary>
    /// Besides the four named video UIDs, any UID that begins with the prefix
    /// 1.2.840.10008.1.2.4.10 counts as video, for example 1.2.840.10008.1.2.4.103.
    /// </summary>
    public static bool IsVideo(string? transferSyntaxUid)
    {
        var uid = (transferSyntaxUid ?? string.Empty).Trim();
        return uid == Mpeg2MainProfile || uid == Mpeg4 || uid == H264 || uid == H265 ||
               uid.StartsWith("1.2.840.10008.1.2.4.10", StringComparison.Ordinal);
    }

    /// <summary>
    /// Cleans the UID the same way IsNative does. An empty UID returns "Nao declarada", and an
    /// unknown UID is returned as the cleaned UID itself.
    /// </summary>
    public static string Describe(string? transferSyntaxUid)
    {
        var uid = (transferSyntaxUid ?? string.Empty).Trim().TrimEnd('\0');
        return uid switch
        {
            ImplicitVrLittleEndian => "Implicit VR Little Endian (sem compressao)",
            ExplicitVrLittleEndian => "Explicit VR Little Endian (sem compressao)",
            DeflatedExplicitVrLittleEndian => "Deflated Explicit VR Little Endian",
            ExplicitVrBigEndian => "Explicit VR Big Endian",
            JpegBaseline8Bit => "JPEG Baseline (8 bits)",
            JpegExtended12Bit => "JPEG Extended (12 bits)",
            JpegLossless => "JPEG Lossless",
            JpegLossless14 => "JPEG Lossless (14 bits, SV1)",
            JpegLsLossless => "JPEG-LS Lossless",
            JpegLsLossy => "JPEG-LS Near-Lossless",
            Jpeg2000Lossless => "JPEG 2000 Lossless",
            Jpeg2000 => "JPEG 2000",
            Jpeg2000Part2Lossless => "JPEG 2000 Parte 2 Lossless",
            Jpeg2000Part2 => "JPEG 2000 Parte 2",
            RleLossless => "RLE Lossless",
            Mpeg2MainProfile => "MPEG-2 (video)",
            Mpeg4 => "MPEG-4 (video)",
            H264 => "H.264 (video)",
            H265 => "H.265 (video)",
            "" => "Nao declarada",
            _ => uid
        };
    }
}
