/*
 * Turns free and total disk bytes plus a quality preset into the dashboard storage card.
 * DashboardStorage.Create checks and clamps the byte counts and formats them as pt-BR gigabytes.
 * It then passes the confirmed free bytes to RecordingCapacity.Create, which estimates recording
 * time for HD, Full HD and 4K from the bitrate the capture policy picks for each size.
 */
namespace OblaVo.Desktop.Models;

public sealed record RecordingCapacity(string Resolution, string Duration, string Consumption, bool IsSelected)
{
    /// <summary>
    /// Converts kbps to bytes per hour. For example, 8000 kbps gives 8000 × 1000 / 8 × 3600 = 3.6e9
    /// bytes per hour.
    /// </summary>
    public static double BytesPerHour(string preset, int width, int height) =>
        OblaVo.Capture.Contracts.RecordingQualityPolicy.SelectVideoBitrateKbps(preset, width, height) * 1000d / 8d * 3600d;

    public static string FormatDuration(long? bytes, double bytesPerHour)
    {
        // Unknown space or a non-positive rate yields a dash, and negative byte counts count as
        // zero. For example, 1.8e9 bytes at 3.6e9 per hour floors to 30 minutes, shown as "0h
        // 30min". A positive amount under one minute shows "< 1 min".
        if (bytes is null || bytesPerHour <= 0) return "—";
        var minutes = (long)Math.Floor(Math.Max(0, bytes.Value) / bytesPerHour * 60);
        return minutes == 0 && bytes > 0 ? "< 1 min" : $"{minutes / 60}h {minutes % 60:00}min";
    }

    /// <summary>
    /// Decimal gigabytes (1e9 bytes), with up to two decimals and the pt-BR comma separator.
    /// </summary>
    public static string Gigabytes(long bytes) => (Math.Max(0, bytes) / 1_000_000_000d).ToString("0.##", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")) + " GB";

    /// <summary>
    /// A row is selected when the resolution text contains its WIDTHxHEIGHT, such as "1920x1080",
    /// or equals its label, in both cases ignoring case. The resolution must not be null.
    /// </summary>
    public static IReadOnlyList<RecordingCapacity> Create(long? bytes, string preset, string resolution) => new[] { ("HD", 1280, 720), ("Full HD", 1920, 1080), ("4K", 3840, 2160) }
        .Select(size => new RecordingCapacity(size.Item1, FormatDuration(bytes, BytesPerHour(preset, size.Item2, size.Item3)), (BytesPerHour(preset, size.Item2, size.Item3) / 1_000_000_000d).ToString("0.00", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")) + " GB/h", resolution.Contains($"{size.Item2}x{size.Item3}", StringComparison.OrdinalIgnoreCase) || resolution.Equals(size.Item1, StringComparison.OrdinalIgnoreCase))).ToArray();
}

public sealed record DashboardStorage
{
    public string Free { get; init; } = "—";
    public string Total { get; init; } = "Espaço não confirmado";
    public string Used { get; init; } = "Aguardando consulta";
    public string Detail { get; init; } = string.Empty;
    public double UsedPercent { get; init; }
    public string PercentText { get; init; } = "—";
    public IReadOnlyList<RecordingCapacity> Estimates { get; init; } = RecordingCapacity.Create(null, "Baixo", string.Empty);

    public static DashboardStorage Legacy(string preset, string resolution, string detail) => new()
    {
        Free = "Liberado",
        Total = "Cliente legado",
        Used = "Sem bloqueio automático por cota",
        Detail = detail,
        UsedPercent = 0,
        PercentText = "OK",
        Estimates = RecordingCapacity.Create(null, preset, resolution)
    };

    public static DashboardStorage Create(long? free, long? total, string preset, string resolution, string detail, string suffix = "")
    {
        // Figures count as confirmed only when free is non-negative and total is positive. Free is
        // clamped into 0..total, so free 40e9 of 100e9 gives 60% used, and a free value above
        // total gives 0%.
        var confirmed = free is >= 0 && total is > 0;
        var confirmedFree = confirmed ? (long?)Math.Clamp(free!.Value, 0, total!.Value) : null;
        var percent = confirmed ? (total!.Value - confirmedFree!.Value) * 100d / total.Value : 0;
        return new()
        {
            Free = confirmed ? RecordingCapacity.Gigabytes(confirmedFree!.Value) : "—",
            Total = confirmed ? $"livres de {RecordingCapacity.Gigabytes(total!.Value)}" : "Espaço não confirmado",
            Used = confirmed ? $"{RecordingCapacity.Gigabytes(total!.Value - confirmedFree!.Value)} utilizados{suffix}" : detail,
            Detail = detail,
            UsedPercent = percent,
            PercentText = confirmed ? $"{Math.Round(percent):0}%" : "—",
            Estimates = RecordingCapacity.Create(confirmedFree, preset, resolution)
        };
    }
}
