/*
 * Presents one media asset in the UI. It turns the asset's data into display text, loads a
 * thumbnail on demand, tracks the asset's transfer state and exposes six async commands. Whether
 * each command can run depends on whether the file is present and whether a removal or repair is
 * in progress. Thumbnail loading is reference counted: AcquirePreviewAsync loads for the first
 * visible owner only, ReleasePreview cancels once the count drops back to zero, and CancelPreview
 * drops everything at once. Any state change that affects availability raises CanExecuteChanged
 * and notifications for the dependent properties, so bound controls refresh.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using OblaVo.Desktop.Infrastructure;
using OblaVo.Desktop.Services;

namespace OblaVo.Desktop.Models;

public sealed class MediaPresentationUiModel : ObservableObject
{
    private System.Windows.Media.Imaging.BitmapSource? _thumbnail;
    private bool _fileAvailable;
    private readonly IMediaPresentationService _presentationService;
    /// <summary>
    /// Token source of the thumbnail load in flight. AcquirePreviewAsync compares it by reference,
    /// so a load that was cancelled or replaced never writes its result.
    /// </summary>
    private CancellationTokenSource? _previewLifetime;
    /// <summary>
    /// Number of callers that currently hold the preview through AcquirePreviewAsync and have not
    /// released it yet.
    /// </summary>
    private int _visibleOwners;
    private MediaTransferUiModel _transfer;
    /// <summary>
    /// Callbacks supplied by the owner. When canRemove is null, RemoveLocal is disabled, and a null
    /// editVideo or repairVideo disables that command.
    /// </summary>
    private readonly Func<MediaPresentationUiModel, bool>? _canRemove;
    private readonly Func<MediaPresentationUiModel, string>? _removalHint;
    private readonly Func<MediaPresentationUiModel, Task>? _openContainingFolder;
    private readonly Func<MediaPresentationUiModel, Task>? _editVideo;
    private readonly Func<MediaPresentationUiModel, Task>? _repairVideo;
    private readonly Func<MediaPresentationUiModel, Task>? _sendWhatsApp;
    private bool _isRemovingLocal;
    private bool _isRepairing;
    private string _previewStatus = "Carregando miniatura…";

    public MediaPresentationUiModel(
        MediaAssetUiModel asset,
        Func<MediaPresentationUiModel, Task> open,
        IMediaPresentationService presentationService,
        Func<MediaPresentationUiModel, Task>? removeLocal = null,
        Func<MediaPresentationUiModel, bool>? canRemove = null,
        Func<MediaPresentationUiModel, string>? removalHint = null,
        Func<MediaPresentationUiModel, Task>? openContainingFolder = null,
        Func<MediaPresentationUiModel, Task>? editVideo = null,
        Func<MediaPresentationUiModel, Task>? repairVideo = null,
        Func<MediaPresentationUiModel, Task>? sendWhatsApp = null)
    {
        Asset = asset ?? throw new ArgumentNullException(nameof(asset));
        _presentationService = presentationService
            ?? throw new ArgumentNullException(nameof(presentationService));
        _transfer = asset.Transfer;
        _fileAvailable = asset.Exists;
        _canRemove = canRemove;
        _removalHint = removalHint;
        _openContainingFolder = openContainingFolder;
        _editVideo = editVideo;
        _repairVideo = repairVideo;
        _sendWhatsApp = sendWhatsApp;
        // CanExecute predicates read live state each time they are queried, so every setter that
        // changes a flag they use must call NotifyCanExecuteChanged.
        OpenCommand = new AsyncRelayCommand(() => open(this), () => FileAvailable && !IsRemovingLocal && !IsRepairing);
        OpenContainingFolderCommand = new AsyncRelayCommand(() => _openContainingFolder?.Invoke(this) ?? Task.CompletedTask, () => FileAvailable && !IsRemovingLocal && !IsRepairing && !string.IsNullOrWhiteSpace(Asset.FilePath));
        EditVideoCommand = new AsyncRelayCommand(() => _editVideo?.Invoke(this) ?? Task.CompletedTask, () => IsVideo && FileAvailable && !IsRemovingLocal && !IsRepairing && _editVideo is not null);
        RepairVideoCommand = new AsyncRelayCommand(() => _repairVideo?.Invoke(this) ?? Task.CompletedTask, () => CanRepairVideo && _repairVideo is not null);
        // Removal needs the canRemove callback to be present and to return true. A null callback
        // gives false through the null-coalescing operator.
        RemoveLocalCommand = new AsyncRelayCommand(() => removeLocal?.Invoke(this) ?? Task.CompletedTask, () => !IsRemovingLocal && !IsRepairing && (_canRemove?.Invoke(this) ?? false));
        SendWhatsAppCommand = new AsyncRelayCommand(() => _sendWhatsApp?.Invoke(this) ?? Task.CompletedTask, () => ShowSendWhatsApp && FileAvailable && !IsRemovingLocal && !IsRepairing);
    }

    public MediaAssetUiModel Asset { get; }
    /// <summary>
    /// Keeps only the final path segment, so "pasta/foto.jpg" becomes "foto.jpg".
    /// </summary>
    public string Name => Path.GetFileName(Asset.Name);
    public string Kind => Asset.Kind;
    /// <summary>
    /// Accepts the accented and the plain spelling in any letter case. Any other kind is shown as
    /// an image.
    /// </summary>
    public bool IsVideo => string.Equals(Kind, "Vídeo", StringComparison.OrdinalIgnoreCase) || string.Equals(Kind, "Video", StringComparison.OrdinalIgnoreCase);
    public string OpenText => IsVideo ? "Reproduzir vídeo" : "Abrir imagem";
    public string OpenGlyph => IsVideo ? "\uE714" : "\uE722";
    public string PlaceholderText => IsVideo ? "VÍDEO" : "IMAGEM";
    /// <summary>
    /// CreatedAt is converted to local time before formatting. A null date gives the fallback text.
    /// </summary>
    public string CreatedText => Asset.CreatedAt?.LocalDateTime.ToString("dd/MM/yyyy HH:mm") ?? "Data não informada";
    /// <summary>
    /// These three texts switch to the missing-file message while FileAvailable is false, and the
    /// FileAvailable setter raises change notifications for them.
    /// </summary>
    public string FileSizeText => FileAvailable ? Asset.FileSizeText : "Arquivo local ausente";
    public string ResolutionText => FileAvailable ? Asset.ResolutionText : "Arquivo local ausente";
    public string DurationText => FileAvailable ? Asset.DurationText : "Arquivo local ausente";
    /// <summary>
    /// Unlike ShowRepairVideo, this also checks the in-progress flags. The repair button therefore
    /// stays visible but disabled while a removal or repair is running.
    /// </summary>
    public bool CanRepairVideo => IsVideo && FileAvailable && !IsRemovingLocal && !IsRepairing && Asset.NeedsRepair;
    public bool ShowRepairVideo => IsVideo && FileAvailable && Asset.NeedsRepair;
    public string RepairVideoText => IsRepairing ? "Reparando..." : "Reparar vídeo";
    /// <summary>
    /// With PrintOrder 3 this reads "... ordem 3". A null order shows "não informada".
    /// </summary>
    public string ReportText => Asset.IncludeInReport
        ? $"Incluir no relatório · ordem {Asset.PrintOrder?.ToString() ?? "não informada"}"
        : "Não selecionada para o relatório";
    public string Caption => string.IsNullOrWhiteSpace(Asset.Caption) ? "Sem legenda" : Asset.Caption;
    public MediaTransferUiModel Transfer
    {
        get => _transfer;
        // The setter is private, so the transfer state changes only through ApplyTransfer.
        private set => SetProperty(ref _transfer, value);
    }

    public AsyncRelayCommand OpenCommand { get; }
    public AsyncRelayCommand OpenContainingFolderCommand { get; }
    public AsyncRelayCommand EditVideoCommand { get; }
    public AsyncRelayCommand RepairVideoCommand { get; }
    public AsyncRelayCommand RemoveLocalCommand { get; }
    public AsyncRelayCommand SendWhatsAppCommand { get; }
    public bool ShowSendWhatsApp => _sendWhatsApp is not null;
    /// <summary>
    /// The hint is recomputed on every read. NotifyLocalRemovalAvailability raises its change so
    /// the UI reads it again.
    /// </summary>
    public string LocalRemovalHint => _removalHint?.Invoke(this)
        ?? "Remoção local indisponível neste contexto.";
    public bool IsRemovingLocal
    {
        get => _isRemovingLocal;
        set
        {
            // Availability is refreshed only when SetProperty reports an actual change.
            if (SetProperty(ref _isRemovingLocal, value))
            {
                NotifyLocalRemovalAvailability();
            }
        }
    }

    public System.Windows.Media.Imaging.BitmapSource? Thumbnail
    {
        get => _thumbnail;
        private set => SetProperty(ref _thumbnail, value);
    }

    public string PreviewStatus
    {
        get => _previewStatus;
        private set => SetProperty(ref _previewStatus, value);
    }

    public bool FileAvailable
    {
        get => _fileAvailable;
        private set
        {
            // A change in file presence affects every command predicate and all the size,
            // resolution, duration and repair texts, so each of them is notified.
            if (SetProperty(ref _fileAvailable, value))
            {
                OpenCommand.NotifyCanExecuteChanged();
                OpenContainingFolderCommand.NotifyCanExecuteChanged();
                EditVideoCommand.NotifyCanExecuteChanged();
                RepairVideoCommand.NotifyCanExecuteChanged();
                SendWhatsAppCommand.NotifyCanExecuteChanged();
                NotifyLocalRemovalAvailability();
                OnPropertyChanged(nameof(FileSizeText));
                OnPropertyChanged(nameof(ResolutionText));
                OnPropertyChanged(nameof(DurationText));
                OnPropertyChanged(nameof(CanRepairVideo));
                OnPropertyChanged(nameof(ShowRepairVideo));
            }
        }
    }

    public bool IsRepairing
    {
        get => _isRepairing;
        set
        {
            // Repair state feeds every command predicate, and it also feeds the label that
            // switches to "Reparando...".
            if (SetProperty(ref _isRepairing, value))
            {
                RepairVideoCommand.NotifyCanExecuteChanged();
                RemoveLocalCommand.NotifyCanExecuteChanged();
                OpenCommand.NotifyCanExecuteChanged();
                OpenContainingFolderCommand.NotifyCanExecuteChanged();
                EditVideoCommand.NotifyCanExecuteChanged();
                SendWhatsAppCommand.NotifyCanExecuteChanged();
                OnPropertyChanged(nameof(CanRepairVideo));
                OnPropertyChanged(nameof(ShowRepairVideo));
                OnPropertyChanged(nameof(RepairVideoText));
            }
        }
    }

    /// <summary>
    /// Used both by the thumbnail load and by ApplyTransfer. Setting FileAvailable here triggers
    /// its notifications.
    /// </summary>
    public void ApplyPreview(System.Windows.Media.Imaging.BitmapSource? thumbnail, bool fileAvailable, string status)
    {
        Thumbnail = thumbnail;
        FileAvailable = fileAvailable;
        PreviewStatus = status;
    }

    /// <summary>
    /// Stores the new transfer and re-queries removal availability. When the copy was removed
    /// locally, it cancels any preview and marks the file unavailable, which disables the
    /// file-based commands.
    /// </summary>
    public void ApplyTransfer(MediaTransferUiModel transfer)
    {
        Transfer = transfer;
        NotifyLocalRemovalAvailability();
        if (transfer.RemovedLocally)
        {
            CancelPreview();
            ApplyPreview(null, false, "Cópia local removida após a transferência verificada.");
            return;
        }
    }

    public async Task AcquirePreviewAsync()
    {
        // The increment comes before the comparison, so only the call that takes the count from 0
        // to 1 loads. A second owner takes it to 2 and returns at once, sharing the same
        // thumbnail.
        if (++_visibleOwners != 1)
        {
            return;
        }

        // Stored in the field so that ReleasePreview or CancelPreview can cancel this specific
        // load.
        var lifetime = new CancellationTokenSource();
        _previewLifetime = lifetime;
        PreviewStatus = "Carregando miniatura…";
        try
        {
            var preview = await _presentationService.LoadThumbnailAsync(Asset, lifetime.Token)
                .ConfigureAwait(true);
            // Discards stale results. For example, after acquire, then release (count 0, cancel),
            // then acquire again, the field holds a new source, so the first load's result is
            // ignored.
            if (ReferenceEquals(_previewLifetime, lifetime) && !lifetime.IsCancellationRequested)
            {
                ApplyPreview(preview.Image, preview.FileAvailable, preview.Status);
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            // A linha deixou de ser visível; nenhum estado visual antigo permanece associado.
        }
        catch
        {
            // For any other failure, only the status text changes, and only if this load is still
            // current. Thumbnail and FileAvailable keep their values.
            if (ReferenceEquals(_previewLifetime, lifetime))
            {
                PreviewStatus = "Miniatura indisponível. O arquivo original não foi alterado.";
            }
        }
    }

    public void ReleasePreview()
    {
        // Guards against a release with no matching acquire, so the count never goes below zero.
        if (_visibleOwners > 0 && --_visibleOwners == 0)
        {
            CancelPreview();
        }
    }

    public void CancelPreview()
    {
        // Resets the count regardless of how many owners remain, so the next acquire starts a
        // fresh load. The field is cleared before cancelling, which makes the in-flight load fail
        // its reference check.
        _visibleOwners = 0;
        var lifetime = _previewLifetime;
        _previewLifetime = null;
        lifetime?.Cancel();
        lifetime?.Dispose();
        // Only the image is dropped. PreviewStatus and FileAvailable keep their last values.
        Thumbnail = null;
    }

    /// <summary>
    /// Public, so the owner can call it when whatever its canRemove or removalHint callbacks depend
    /// on changes.
    /// </summary>
    public void NotifyLocalRemovalAvailability()
    {
        OpenCommand.NotifyCanExecuteChanged();
        OpenContainingFolderCommand.NotifyCanExecuteChanged();
        EditVideoCommand.NotifyCanExecuteChanged();
        RepairVideoCommand.NotifyCanExecuteChanged();
        RemoveLocalCommand.NotifyCanExecuteChanged();
        SendWhatsAppCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(LocalRemovalHint));
        OnPropertyChanged(nameof(CanRepairVideo));
        OnPropertyChanged(nameof(ShowRepairVideo));
    }
}

/// <summary>
/// Transfer state shown per asset: status and detail text, plus flags for a completed local removal
/// and a blocked removal.
/// </summary>
public sealed record MediaTransferUiModel(
    string Status,
    string Detail,
    bool RemovedLocally = false,
    bool LocalRemovalBlocked = false)
{
    public DateTimeOffset? LocalRemovalEligibleUtc { get; init; }

    /// <summary>
    /// Shared instances. Record equality compares by value, so equal transfers created elsewhere
    /// still match them.
    /// </summary>
    public static MediaTransferUiModel LocalOnly { get; } = new(
        "Não enfileirado nesta fila",
        "Nenhuma transferência foi confirmada pela fila atual.");

    public static MediaTransferUiModel LegacyReported { get; } = new(
        "Envio registrado pela versão anterior",
        "Registro histórico preservado; não revalidado pela fila atual.");
}

/// <summary>
/// Carries a new transfer state for the media record identified by its id and kind.
/// </summary>
public sealed record MediaTransferUpdate(
    long MediaRecordId,
    string Kind,
    MediaTransferUiModel Transfer);
