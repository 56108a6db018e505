/*
 * Immutable display model for one media file that turns raw metadata into Portuguese status texts
 * for size, resolution and duration. When Exists is false, each text reports the local file as
 * absent instead. Video detection accepts the kind with or without the accent, ignoring case, and
 * controls both the duration text and the repair flag.
 */
using System;
using System.Globalization;

namespace OblaVo.Desktop.Models;

public sealed record MediaAssetUiModel(
    long Id,
    string Name,
    string Kind,
    DateTimeOffset? CreatedAt,
    string FilePath,
    bool Exists,
    bool IncludeInReport,
    int? PrintOrder,
    string Caption,
    long? FileSizeBytes = null,
    int? PixelWidth = null,
    int? PixelHeight = null,
    TimeSpan? Duration = null)
{
    /// <summary>
    /// Stays LocalOnly unless an object initializer or with-expression sets it.
    /// </summary>
    public MediaTransferUiModel Transfer { get; init; } = MediaTransferUiModel.LocalOnly;

    public bool IsVideo =>
        string.Equals(Kind, "Vídeo", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(Kind, "Video", StringComparison.OrdinalIgnoreCase);

    public string FileSizeText =>
        !Exists ? "Arquivo local ausente"
        : OblaVo.Desktop.Models.FileSizeText.Format(FileSizeBytes, "Tamanho não confirmado");

    public bool HasResolution =>
        Exists &&
        PixelWidth is > 0 &&
        PixelHeight is > 0;

    public string ResolutionText =>
        HasResolution
            ? $"{PixelWidth!.Value.ToString(CultureInfo.InvariantCulture)} × {PixelHeight!.Value.ToString(CultureInfo.InvariantCulture)}"
            : Exists ? "Resolução não informada" : "Arquivo local ausente";

    public bool HasDuration =>
        Exists && IsVideo && Duration is { TotalSeconds: > 0 };

    /// <summary>
    /// True for an existing video whose duration is missing or zero seconds.
    /// </summary>
    public bool NeedsRepair =>
        Exists && IsVideo && !HasDuration;

    public string DurationText =>
        !Exists ? "Arquivo local ausente"
        : IsVideo ? HasDuration ? FormatDuration(Duration!.Value) : "Duração não confirmada"
        : string.Empty;

    /// <summary>
    /// At one hour or more, 3725 s gives "1:02:05". Below that, total minutes are used, so 125 s
    /// gives "02:05".
    /// </summary>
    private static string FormatDuration(TimeSpan duration) =>
        duration.TotalHours >= 1
            ? string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", (int)duration.TotalHours, duration.Minutes, duration.Seconds)
            : string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}", (int)duration.TotalMinutes, duration.Seconds);
}
