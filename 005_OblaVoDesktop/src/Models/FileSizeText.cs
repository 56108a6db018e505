namespace OblaVo.Desktop.Models;

/// <summary>Helper único de formatação de tamanho em bytes.</summary>
public static class FileSizeText
{
    /// <summary>Formata <paramref name="bytes"/>; <c>null</c>/negativo (sem dado confiável do OS) vira
    /// <paramref name="unavailableText"/> em vez de exibir "0 B" como se o arquivo fosse comprovadamente vazio.</summary>
    public static string Format(long? bytes, string unavailableText = "Tamanho não confirmado")
        => bytes is null || bytes.Value < 0 ? unavailableText : Format(bytes.Value);

    /// <summary>
    /// The second check covers direct calls with a negative value and gives the same text as the
    /// default of the nullable overload.
    /// </summary>
    public static string Format(long bytes)
    {
        if (bytes < 0) return "Tamanho não confirmado";
        string[] units = { "B", "KB", "MB", "GB", "TB", "PB" };
        double size = bytes; var i = 0;
        // Stops at PB, so very large values stay in PB; e.g. 1536 gives "1.5 KB", depending on the
        // current culture's decimal separator.
        while (size >= 1024 && i < units.Length - 1) { size /= 1024; i++; }
        // Below 1024 the exact byte count is shown with no decimals, e.g. "512 B".
        return i == 0 ? $"{bytes} B" : $"{size:0.##} {units[i]}";
    }
}
