/*
 * Lists the DICOM value representations and converts them to and from their two-letter codes. It
 * also helps decide the explicit-VR length layout and whether a type holds text.
 */
using System.Collections.Generic;

namespace OblaVo.Core.Dicom;

/// <summary>
/// Representacao de valor (VR) do DICOM: tipo do conteudo de cada elemento.
/// </summary>
public enum DicomVr
{
    /// <summary>
    /// Unknown is the first member, so default(DicomVr) is Unknown.
    /// </summary>
    Unknown,
    AE, AS, AT, CS, DA, DS, DT, FL, FD, IS, LO, LT, OB, OD, OF, OL, OV, OW,
    PN, SH, SL, SQ, SS, ST, SV, TM, UC, UI, UL, UN, UR, US, UT, UV
}

public static class DicomVrExtensions
{
    /// <summary>
    /// Each member maps to its two-letter code, and Unknown maps to "??".
    /// </summary>
    private static readonly Dictionary<DicomVr, string> Codes = new()
    {
        [DicomVr.AE] = "AE", [DicomVr.AS] = "AS", [DicomVr.AT] = "AT", [DicomVr.CS] = "CS",
        [DicomVr.DA] = "DA", [DicomVr.DS] = "DS", [DicomVr.DT] = "DT", [DicomVr.FL] = "FL",
        [DicomVr.FD] = "FD", [DicomVr.IS] = "IS", [DicomVr.LO] = "LO", [DicomVr.LT] = "LT",
        [DicomVr.OB] = "OB", [DicomVr.OD] = "OD", [DicomVr.OF] = "OF", [DicomVr.OL] = "OL",
        [DicomVr.OV] = "OV", [DicomVr.OW] = "OW", [DicomVr.PN] = "PN", [DicomVr.SH] = "SH",
        [DicomVr.SL] = "SL", [DicomVr.SQ] = "SQ", [DicomVr.SS] = "SS", [DicomVr.ST] = "ST",
        [DicomVr.SV] = "SV", [DicomVr.TM] = "TM", [DicomVr.UC] = "UC", [DicomVr.UI] = "UI",
        [DicomVr.UL] = "UL", [DicomVr.UN] = "UN", [DicomVr.UR] = "UR", [DicomVr.US] = "US",
        [DicomVr.UT] = "UT", [DicomVr.UV] = "UV", [DicomVr.Unknown] = "??"
    };

    /// <summary>
    /// Any value outside the map, such as an integer cast to DicomVr, also yields "??".
    /// </summary>
    public static string ToCode(this DicomVr vr) => Codes.TryGetValue(vr, out var code) ? code : "??";

    /// <summary>
    /// Input is trimmed and upper-cased, so " ob " gives OB. The map is scanned linearly, and
    /// anything unmatched, including null, gives Unknown.
    /// </summary>
    public static DicomVr FromCode(string? code)
    {
        var texto = (code ?? string.Empty).Trim().ToUpperInvariant();
        foreach (var par in Codes)
        {
            if (par.Value == texto) return par.Key;
        }
        return DicomVr.Unknown;
    }

    /// <summary>
    /// VRs que, em Explicit VR, usam campo de comprimento de 32 bits apos 2 bytes reservados.
    /// </summary>
    public static bool UsesLongLength(this DicomVr vr) => vr is
        DicomVr.OB or DicomVr.OD or DicomVr.OF or DicomVr.OL or DicomVr.OV or DicomVr.OW or
        DicomVr.SQ or DicomVr.UC or DicomVr.UN or DicomVr.UR or DicomVr.UT or DicomVr.UV or DicomVr.SV or DicomVr.Unknown;

    /// <summary>
    /// AT and the binary and numeric types are left out, because their values are not character
    /// strings.
    /// </summary>
    public static bool IsText(this DicomVr vr) => vr is
        DicomVr.AE or DicomVr.AS or DicomVr.CS or DicomVr.DA or DicomVr.DS or DicomVr.DT or
        DicomVr.IS or DicomVr.LO or DicomVr.LT or DicomVr.PN or DicomVr.SH or DicomVr.ST or
        DicomVr.TM or DicomVr.UC or DicomVr.UI or DicomVr.UR or DicomVr.UT;
}
