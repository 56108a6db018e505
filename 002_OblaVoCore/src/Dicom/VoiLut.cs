using System;
using System.Globalization;

namespace OblaVo.Core.Dicom;

/// <summary>
/// Janela/nivel em unidades do escaneamento original.
/// </summary>
public sealed record DicomWindowLevel(double Center, double Width)
{
    /// <summary>
    /// Width is clamped to at least 1, so Half is never below 0.5 and Lower is always below Upper.
    /// </summary>
    public double Half => Math.Max(1.0, Width) / 2.0;

    public double Lower => Center - Half;

    public double Upper => Center + Half;

    /// <summary>
    /// Converte um valor do escaneamento para 8 bits pela janela informada.
    /// </summary>
    public byte ToGray(double valor)
    {
        // The same clamp as Half prevents division by zero or a negative width.
        var largura = Math.Max(1.0, Width);
        // This maps Center to 0.5 and the window edges to 0 and 1. For example, with C 40 and L
        // 400, a value of 240 gives 1.0, which is 255, and -160 gives 0.
        var normalizado = (valor - Center) / largura + 0.5;
        if (normalizado <= 0.0) return 0;
        if (normalizado >= 1.0) return 255;
        return (byte)Math.Round(normalizado * 255.0);
    }

    public override string ToString()
    {
        return "C " + Center.ToString("0.#", CultureInfo.InvariantCulture) +
               " / L " + Width.ToString("0.#", CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// Predefinicao nomeada de janela.
/// </summary>
public sealed record DicomWindowPreset(string Name, double Center, double Width)
{
    public DicomWindowLevel ToWindowLevel() => new(Center, Width);
}
