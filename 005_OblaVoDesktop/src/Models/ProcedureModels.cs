/*
 * UI models for procedures: a list-row record, an immutable upload-queue summary and a mutable
 * details object bound to views. The list row and the details object raise PropertyChanged only
 * from the members that invoke it by hand; the details object's plain auto-properties change
 * silently. Both start their UploadQueue at the shared LocalOnly summary. The details object's
 * media lists are swapped together through ApplyMediaSnapshot, which also announces the size
 * properties because those are recomputed on every read.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace OblaVo.Desktop.Models;

public sealed record ProcedureListItemUiModel(
    long Id,
    string PatientName,
    DateTimeOffset? ProcedureDate,
    string ProcedureName,
    string Crm,
    string Status,
    int ImageCount,
    int VideoCount) : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public UploadQueueUiModel UploadQueue
    {
        get;
        set
        {
            // UploadQueueUiModel is a record, so this compares by value: a fresh instance with the
            // same state, texts and counts raises no event.
            if (EqualityComparer<UploadQueueUiModel>.Default.Equals(field, value))
            {
                return;
            }

            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UploadQueue)));
        }
    } = UploadQueueUiModel.LocalOnly;
}

public sealed record UploadQueueUiModel
{
    /// <summary>
    /// One shared instance whose counts all stay zero; any model without queue data points here.
    /// </summary>
    public static UploadQueueUiModel LocalOnly { get; } = new()
    {
        State = UploadQueueDisplayState.LocalOnly,
        StatusText = "Sem itens na fila atual",
        Description = "Nenhum item nesta fila. Consulte o estado individual; registros de envio antigo não foram revalidados."
    };

    /// <summary>
    /// The three required members must be set in every object initializer, while the counts default
    /// to zero when omitted.
    /// </summary>
    public required UploadQueueDisplayState State { get; init; }

    public required string StatusText { get; init; }

    public required string Description { get; init; }

    public int Total { get; init; }

    public int Preparing { get; init; }

    public int Pending { get; init; }

    public int Uploading { get; init; }

    public int Retrying { get; init; }

    public int Confirmed { get; init; }

    public int WaitingForDeletion { get; init; }

    public int Deleted { get; init; }

    public int Failed { get; init; }
}

public sealed class ProcedureDetailsUiModel : INotifyPropertyChanged
{
    /// <summary>
    /// Starting from empty arrays keeps the size properties working before any snapshot is applied.
    /// </summary>
    private IReadOnlyList<MediaAssetUiModel> _images = Array.Empty<MediaAssetUiModel>();

    private IReadOnlyList<MediaAssetUiModel> _videos = Array.Empty<MediaAssetUiModel>();

    public long Id { get; init; }

    public string PatientName { get; set; } = string.Empty;

    public string Email { get; set; } = string.Empty;

    public string Phone { get; set; } = string.Empty;

    public string Sex { get; set; } = string.Empty;

    public string Height { get; set; } = string.Empty;

    public string Weight { get; set; } = string.Empty;

    public string Age { get; set; } = string.Empty;

    public string BloodPressure { get; set; } = string.Empty;

    public string BodyMassIndex { get; set; } = string.Empty;

    public string HealthPlan { get; set; } = string.Empty;

    public string PatientCode { get; set; } = string.Empty;

    public DateTimeOffset? ProcedureDate { get; set; }

    public DateTime? BirthDate { get; set; }

    public string ProcedureType { get; set; } = string.Empty;

    public string ProcedureName { get; set; } = string.Empty;

    public string Crm { get; set; } = string.Empty;

    public string Location { get; set; } = string.Empty;

    public string ReportCode { get; set; } = string.Empty;

    public string AttendanceCode { get; set; } = string.Empty;

    public string Observations { get; set; } = string.Empty;

    public int LegacyStreamType { get; set; }

    public int LegacyCloudId { get; set; }

    public string LegacyRecordingCode { get; set; } = string.Empty;

    public string UploadStatus
    {
        get;
        set
        {
            // Only this property and UploadQueue notify; changing the patient or procedure fields
            // does not refresh bound views.
            SetField(ref field, value);
        }
    } = string.Empty;

    public UploadQueueUiModel UploadQueue
    {
        get;
        set
        {
            SetField(ref field, value);
        }
    } = UploadQueueUiModel.LocalOnly;

    public DateTimeOffset? UploadStartedAt { get; set; }

    public DateTimeOffset? UploadFinishedAt { get; set; }

    public IReadOnlyList<MediaAssetUiModel> Images
    {
        get => _images;
        init => _images = value;
    }

    public IReadOnlyList<MediaAssetUiModel> Videos
    {
        get => _videos;
        init => _videos = value;
    }

    public long LocalMediaSizeBytes
    {
        get
        {
            // Counts only items that exist and have a known, non-negative size. For example, an
            // existing 100-byte image, an existing 50-byte video and a video with a null size give
            // 150.
            return Images
                .Concat(Videos)
                .Where(static item => item.Exists && item.FileSizeBytes is { } sizeBytes && sizeBytes >= 0)
                .Sum(static item => item.FileSizeBytes!.Value);
        }
    }

    public string LocalMediaSizeText => FileSizeText.Format(LocalMediaSizeBytes);

    public string LocalMediaSizeSummary
    {
        get
        {
            // Decided by item count, not size, so a listing whose files are all missing still
            // shows a size line, formatted from zero bytes.
            return Images.Count + Videos.Count == 0
                ? "Sem mídia local nesta listagem"
                : $"Tamanho local: {LocalMediaSizeText}";
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Sets both lists without any equality check, then raises all five events every time; the size
    /// events matter because those getters have no fields of their own to set.
    /// </summary>
    public void ApplyMediaSnapshot(
        IReadOnlyList<MediaAssetUiModel> images,
        IReadOnlyList<MediaAssetUiModel> videos)
    {
        _images = images;
        _videos = videos;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Images)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Videos)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LocalMediaSizeBytes)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LocalMediaSizeText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LocalMediaSizeSummary)));
    }

    /// <summary>
    /// CallerMemberName fills propertyName from the calling setter, so the event carries that
    /// property's name. Equal values return early without raising anything.
    /// </summary>
    private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
