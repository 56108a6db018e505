/*
 * Stores one DICOM element as its tag, VR and raw value bytes, and decodes those bytes into text,
 * numbers or a display string only when asked. Each accessor takes the character encoding from the
 * caller, so the same element can be read under whatever character set its dataset applies. Text
 * VRs are decoded, stripped of padding and split on backslash into values. Binary numeric VRs are
 * read in fixed-width steps from the start of the buffer. DisplayValue chooses one of these paths
 * by VR and falls back to a hex preview from DescribeBinary.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace OblaVo.Core.Dicom;

/// <summary>
/// Elemento DICOM: tag + VR + valor bruto. O valor fica sempre como bytes.
/// </summary>
public sealed class DicomElement
{
    public DicomElement(DicomTag tag, DicomVr vr, byte[] value)
    {
        Tag = tag;
        Vr = vr;
        // A null value becomes an empty array, so Value.Length and every loop below can rely on a
        // non-null buffer.
        Value = value ?? [];
    }

    public DicomTag Tag { get; }
    public DicomVr Vr { get; }
    public byte[] Value { get; }

    /// <summary>Comprimento declarado como 0xFFFFFFFF (sequência ou pixels encapsulados).</summary>
    public bool HasUndefinedLength { get; init; }

    /// <summary>Itens de sequência (SQ).</summary>
    public List<DicomDataset> Items { get; } = [];

    public bool IsSequence => Vr == DicomVr.SQ;
    public int ByteLength => Value.Length;

    /// <summary>Texto cru do elemento (sem separar VM).</summary>
    public string Text(Encoding encoding)
    {
        if (!Vr.IsText()) return DescribeBinary();
        string texto = encoding.GetString(Value);
        // Trailing spaces and nulls are the padding that DICOM adds to reach an even length. The
        // final Trim also drops leading whitespace.
        return texto.TrimEnd(' ', '\0').Trim();
    }

    public IReadOnlyList<string> TextValues(Encoding encoding)
    {
        if (Value.Length == 0) return [];
        if (!Vr.IsText()) return [DescribeBinary()];
        // Backslash separates multiple values in text VRs. Parts that are empty after trimming are
        // dropped, so parts A, empty, B yield just A and B.
        string[] partes = encoding.GetString(Value).Split('\\');
        var lista = new List<string>(partes.Length);
        foreach (string parte in partes)
        {
            string limpo = parte.TrimEnd(' ', '\0').Trim();
            if (limpo.Length > 0) lista.Add(limpo);
        }
        return lista;
    }

    /// <summary>PN legível: "Nome Sobrenome" (^ separa grupos).</summary>
    public string PersonName(Encoding encoding)
    {
        string bruto = Text(encoding);
        // Alguns sistemas gravam PN com '=' para pronúncia ou ideográfico.
        string normalizado = bruto.Replace("=", " / ");
        // Without a caret the name is returned as written, apart from the '=' replacement.
        if (!normalizado.Contains('^')) return normalizado;
        string[] grupos = normalizado.Split('^');
        string sobrenome = grupos.Length > 0 ? grupos[0].Trim() : string.Empty;
        string nomes = grupos.Length > 1 ? grupos[1].Trim() : string.Empty;
        string outros = grupos.Length > 2 ? string.Join(' ', grupos.Skip(2)).Trim() : string.Empty;
        // Example: Silva^Maria^Luisa gives family Silva, given Maria and rest Luisa, and the
        // result is "Maria Silva Luisa".
        string completo = (nomes + " " + sobrenome).Trim();
        return outros.Length > 0 ? (completo + " " + outros).Trim() : completo;
    }

    public double? AsDouble(Encoding encoding)
    {
        var valores = AsDoubles(encoding);
        // Only the first value of a multi-valued element is used. The result is null when nothing
        // could be read.
        return valores.Count > 0 ? valores[0] : null;
    }

    public IReadOnlyList<double> AsDoubles(Encoding encoding)
    {
        switch (Vr)
        {
            case DicomVr.DS:
            case DicomVr.IS:
            {
                var lista = new List<double>();
                foreach (string item in TextValues(encoding))
                {
                    // The invariant culture makes "1.5" parse the same on any locale. Items that
                    // fail to parse are skipped without failing the list.
                    if (double.TryParse(item, NumberStyles.Float, CultureInfo.InvariantCulture, out var valor))
                        lista.Add(valor);
                }
                return lista;
            }
            case DicomVr.FL:
            {
                var lista = new List<double>();
                // Only whole 4-byte groups are read, so a trailing partial group is ignored. For
                // example, 6 bytes give one value. The integer cases below follow the same rule
                // with their own widths.
                for (int offset = 0; offset + 4 <= Value.Length; offset += 4)
                    lista.Add(BitConverter.ToSingle(Value, offset));
                return lista;
            }
            case DicomVr.FD:
            {
                var lista = new List<double>();
                for (int offset = 0; offset + 8 <= Value.Length; offset += 8)
                    lista.Add(BitConverter.ToDouble(Value, offset));
                return lista;
            }
            case DicomVr.US:
            {
                var lista = new List<double>();
                for (int offset = 0; offset + 2 <= Value.Length; offset += 2)
                    lista.Add(BitConverter.ToUInt16(Value, offset));
                return lista;
            }
            case DicomVr.SS:
            {
                var lista = new List<double>();
                for (int offset = 0; offset + 2 <= Value.Length; offset += 2)
                    lista.Add(BitConverter.ToInt16(Value, offset));
                return lista;
            }
            case DicomVr.UL:
            {
                var lista = new List<double>();
                for (int offset = 0; offset + 4 <= Value.Length; offset += 4)
                    lista.Add(BitConverter.ToUInt32(Value, offset));
                return lista;
            }
            case DicomVr.SL:
            {
                var lista = new List<double>();
                for (int offset = 0; offset + 4 <= Value.Length; offset += 4)
                    lista.Add(BitConverter.ToInt32(Value, offset));
                return lista;
            }
            default:
                // Text VRs other than DS and IS, and all byte VRs, give an empty list, which makes
                // AsDouble and AsInt64 return null.
                return [];
        }
    }

    public long? AsInt64(Encoding encoding)
    {
        var valores = AsDoubles(encoding);
        // Math.Round defaults to round-half-to-even, so 2.6 becomes 3 and 2.5 becomes 2.
        return valores.Count > 0 ? (long)Math.Round(valores[0]) : null;
    }

    public int? AsInt32(Encoding encoding)
    {
        long? valor = AsInt64(encoding);
        return valor is null ? null : (int)valor.Value;
    }

    /// <summary>Resumo legível de tags binárias (OB/OW/OD/UN...).</summary>
    public string DescribeBinary()
    {
        if (Value.Length == 0) return string.Empty;
        // AT values hold a tag pair: the group is in bytes 0-1 and the element in bytes 2-3. They
        // are shown as a tag instead of hex.
        if (Vr == DicomVr.AT && Value.Length >= 4)
        {
            ushort grupo = BitConverter.ToUInt16(Value, 0);
            ushort elemento = BitConverter.ToUInt16(Value, 2);
            return new DicomTag(grupo, elemento).ToString();
        }
        // At most 32 bytes are printed. For example, a 100-byte value prints 32 hex pairs followed
        // by " ... (100 bytes)".
        int exibir = Math.Min(Value.Length, 32);
        var sb = new StringBuilder(exibir * 3);
        for (int i = 0; i < exibir; i++)
        {
            sb.Append(Value[i].ToString("X2", CultureInfo.InvariantCulture));
            if (i + 1 < exibir) sb.Append(' ');
        }
        if (Value.Length > exibir) sb.Append(" ... (").Append(Value.Length.ToString(CultureInfo.InvariantCulture)).Append(" bytes)");
        return sb.ToString();
    }

    /// <summary>Texto humano do elemento.</summary>
    public string DisplayValue(Encoding encoding)
    {
        if (IsSequence)
        {
            // Sequences show only their item count, with the singular form used for exactly one.
            return Items.Count == 1 ? "1 item" : Items.Count.ToString(CultureInfo.InvariantCulture) + " itens";
        }
        if (Vr == DicomVr.PN) return PersonName(encoding);
        if (Vr == DicomVr.DA) return FormatDate(Text(encoding));
        if (Vr == DicomVr.TM) return FormatTime(Text(encoding));
        if (Vr == DicomVr.DT)
        {
            string bruto = Text(encoding);
            if (bruto.Length < 8) return bruto;
            // The first 8 characters are the date part and the rest is the time part. Strings
            // shorter than 8 characters are returned unformatted.
            return FormatDate(bruto[..8]) + (bruto.Length > 8 ? " " + FormatTime(bruto[8..]) : string.Empty);
        }
        if (Vr.IsText())
        {
            var valores = TextValues(encoding);
            return string.Join(" \\ ", valores);
        }
        // Pixel data reports only its size, so a large image is never hex-formatted or parsed as
        // numbers.
        if (Vr is DicomVr.OW or DicomVr.OB && Tag == DicomTag.PixelData)
            return "Pixel data (" + ByteLength.ToString(CultureInfo.InvariantCulture) + " bytes)";
        var numeros = AsDoubles(encoding);
        if (numeros.Count > 0)
            return string.Join(" \\ ", numeros.Select(n => n.ToString("0.######", CultureInfo.InvariantCulture)));
        return DescribeBinary();
    }

    /// <summary>
    /// An 8-character YYYYMMDD string is reordered to DD/MM/YYYY. Any other length, such as a range
    /// or a truncated value, is returned as is.
    /// </summary>
    private static string FormatDate(string bruto) =>
        bruto.Length == 8 ? bruto[6..] + "/" + bruto[4..6] + "/" + bruto[..4] : bruto;

    private static string FormatTime(string bruto)
    {
        // HHMM becomes HH:MM, and six or more characters become HH:MM:SS. Fractional seconds are
        // dropped, so 123045.5 gives 12:30:45.
        if (bruto.Length < 4) return bruto;
        string formatado = bruto[..2] + ":" + bruto[2..4];
        return bruto.Length >= 6 ? formatado + ":" + bruto[4..6] : formatado;
    }
}
