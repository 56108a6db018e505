/*
 * Two immutable records carry application update data to the UI. The first holds the outcome of a
 * check or download: versions, installer location, SHA-256 hash, notes and a message. The second
 * reports download progress.
 */
namespace OblaVo.Desktop.Models;

public sealed record ApplicationUpdateUiModel
{
    public bool Success { get; init; }
    public bool IsUpdateAvailable { get; init; }
    public string CurrentVersion { get; init; } = string.Empty;
    public string LatestVersion { get; init; } = string.Empty;
    public string InstallerUrl { get; init; } = string.Empty;
    public string InstallerPath { get; init; } = string.Empty;
    public string Sha256 { get; init; } = string.Empty;
    public string Notes { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
}

public sealed record ApplicationUpdateProgressUiModel
{
    /// <summary>
    /// Nullable so a progress report can leave out the percentage. Nothing here ties it to
    /// BytesReceived or TotalBytes.
    /// </summary>
    public int? Percent { get; init; }
    public long BytesReceived { get; init; }
    public long TotalBytes { get; init; }
    public string Message { get; init; } = string.Empty;
}
