/*
 * Handles export and autosave for the video editor. ExportAsync saves the edit, settles the output
 * path, builds a VideoEditorExportRequest from the timeline collections and runs the export
 * service. It shares a per-run CancellationTokenSource with CancelExport through
 * _exportCancellation and sends progress strings through ApplyExportProgress. OnProjectChanged
 * calls QueueProjectAutosave, whose two-second DispatcherTimer ends in SaveProjectNow writing a
 * snapshot to _savedEditPath. TryRestoreSavedEdit and DiscardSavedEdit read that snapshot back or
 * delete it. ClearProject detaches item handlers and resets all timeline and procedure state, and
 * small static helpers format paths, times and percentages.
 */
using System;
using System.Buffers;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using OblaVo.Capture.Contracts;
using OblaVo.Desktop.Models;
using OblaVo.Desktop.Services;

namespace OblaVo.Desktop.ViewModels;

public sealed partial class VideoEditorViewModel
{
    /// <summary>
    /// Throws when there is no video. A blank output path that ChooseOutput does not fill ends the
    /// call quietly, before any progress state is touched. Exceptions other than this run's
    /// cancellation reach the caller, but only after the finally block has reset IsExporting and
    /// disposed the token source.
    /// </summary>
    private async Task ExportAsync()
    {
        if (!HasVideo)
        {
            throw new InvalidOperationException("Adicione pelo menos um vídeo antes de exportar.");
        }

        // Runs before IsExporting is set, because SaveProjectNow returns early while an export is
        // running, so this is the last save the edit gets before the encoder starts.
        SaveProjectNow();

        if (string.IsNullOrWhiteSpace(OutputPath))
        {
            ChooseOutput();
            if (string.IsNullOrWhiteSpace(OutputPath))
            {
                return;
            }
        }

        // In a procedure context the destination is moved into the procedure folder, even when the
        // user picked a path elsewhere.
        if (HasProcedureContext)
        {
            EnsureProcedureOutputPath();
        }

        // The first clip's SourcePath is passed as the main source. MediaClips are sorted by start
        // time, and ties go to the higher track first, so clips at 5 s on tracks 0 and 1 export as
        // track 1 then track 0. Pen strokes go into the same list after the watermarks, and only
        // timeline-visible audio is included.
        var request = new VideoEditorExportRequest(
            VideoClips[0].SourcePath,
            OutputPath,
            SelectedEncoder.Mode,
            CreateTextOverlaysForExport())
        {
            MediaClips = VideoClips
                .OrderBy(clip => clip.TimelineStartSeconds)
                .ThenByDescending(clip => clip.VideoTrackIndex)
                .Select(clip => clip.ToClip())
                .ToList(),
            ReactionClips = CreateReactionClipsForExport(),
            WatermarkOverlays = CreateWatermarkOverlaysForExport().Concat(CreatePenStrokeOverlaysForExport()).ToList(),
            AnnotationOverlays = CreateAnnotationOverlaysForExport(),
            AudioClips = AudioClips.Where(clip => clip.IsTimelineVisible).Select(clip => clip.ToClip()).ToList(),
            FrameAspect = SelectedFrameAspect.Aspect,
            FrameWidth = GetExportFrameDimensions().Item1,
            FrameHeight = GetExportFrameDimensions().Item2,
            Metadata = _procedureMetadata
        };

        // Progress state is shown before the service call. The token source is stored in the field
        // so CancelExport can reach it while the await is pending.
        HasExportProgress = true;
        ExportProgressPercent = 0;
        ExportProgressText = "1 exportação na fila.";
        var exportCancellation = new CancellationTokenSource();
        _exportCancellation = exportCancellation;
        IsExporting = true;
        try
        {
            // Progress<T> posts each report to the synchronization context captured here, so
            // ApplyExportProgress updates bound properties on the UI thread.
            var progress = new Progress<string>(ApplyExportProgress);
            var result = await _exportService.ExportAsync(request, progress, exportCancellation.Token).ConfigureAwait(true);
            // Clears the field only if it still refers to this run's source, so a newer run's
            // source is never dropped. Clearing it here turns off Cancel during catalog
            // registration, which runs with CancellationToken.None and cannot be cancelled.
            if (ReferenceEquals(_exportCancellation, exportCancellation))
            {
                _exportCancellation = null;
                CancelExportCommand.NotifyCanExecuteChanged();
            }

            var cloudSuffix = string.Empty;
            // Registration runs only when both a procedure id and a catalog service are present;
            // otherwise the suffix stays empty.
            if (_procedureId is { } procedureId && _catalogService is not null)
            {
                var registration = await _catalogService.RegisterEditedVideoAsync(
                        procedureId,
                        result.OutputPath,
                        CancellationToken.None)
                    .ConfigureAwait(true);
                cloudSuffix = registration.EnqueuedForCloud
                    ? " · registrado no procedimento e enfileirado para nuvem"
                    : " · registrado no procedimento";
            }

            ExportProgressPercent = 100;
            ExportProgressText = "Concluído: " + Path.GetFileName(result.OutputPath) + ".";
            // Converts ByteLength to mebibytes with one decimal in the current culture; 5,242,880
            // bytes shows as 5.0 MB.
            StatusMessage = $"Exportado: {Path.GetFileName(result.OutputPath)} · {result.ByteLength / 1024d / 1024d:N1} MB · {result.EncoderName}{cloudSuffix}.";
            OpenOutputFolderCommand.NotifyCanExecuteChanged();
        }
        catch (OperationCanceledException) when (exportCancellation.IsCancellationRequested)
        {
            ExportProgressPercent = 0;
            ExportProgressText = "Exportação cancelada. O vídeo original foi preservado.";
            StatusMessage = "Exportação cancelada pelo usuário. Nenhum arquivo original foi alterado.";
            HasExportProgress = true;
        }
        finally
        {
            // Same ownership check as above. The field is cleared before Dispose, so CancelExport
            // can no longer reach a disposed source through it.
            if (ReferenceEquals(_exportCancellation, exportCancellation))
            {
                _exportCancellation = null;
            }

            IsExporting = false;
            CancelExportCommand.NotifyCanExecuteChanged();
            exportCancellation.Dispose();
        }
    }

    /// <summary>
    /// Does nothing when no export is running or cancel was already requested. Otherwise it updates
    /// the texts first, then signals the token that ExportAsync is awaiting.
    /// </summary>
    private void CancelExport()
    {
        var cancellation = _exportCancellation;
        if (cancellation is null || cancellation.IsCancellationRequested)
        {
            return;
        }

        ExportProgressText = "Cancelando exportação...";
        StatusMessage = "Cancelando exportação...";
        cancellation.Cancel();
        CancelExportCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Structured messages are ExportProgressPrefix followed by "percent|text". For example, a
    /// payload of "42.5|Codificando" sets 42.5 % and the text "Codificando". The number is parsed
    /// with the invariant culture, so it must use a dot. separator &gt; 0 requires a non-empty
    /// number part.
    /// </summary>
    private void ApplyExportProgress(string message)
    {
        if (message.StartsWith(ExportProgressPrefix, StringComparison.Ordinal))
        {
            var payload = message[ExportProgressPrefix.Length..];
            var separator = payload.IndexOf('|');
            if (separator > 0 &&
                double.TryParse(
                    payload[..separator],
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var percent))
            {
                ExportProgressPercent = percent;
                ExportProgressText = payload[(separator + 1)..];
                StatusMessage = ExportProgressText;
                HasExportProgress = true;
                return;
            }
        }

        // Any other message, or one whose number fails to parse, is shown as-is without changing
        // the percentage.
        ExportProgressText = message;
        StatusMessage = message;
        // A plain message never turns the progress panel on while idle; it only keeps it as it
        // was.
        HasExportProgress = IsExporting || HasExportProgress;
    }

    /// <summary>
    /// If the procedure folder is blank or gone, a new path is always created. Otherwise the output
    /// must sit inside that folder or a new path replaces it.
    /// </summary>
    private void EnsureProcedureOutputPath()
    {
        if (string.IsNullOrWhiteSpace(_procedureFolder) || !Directory.Exists(_procedureFolder))
        {
            OutputPath = CreateProcedureOutputPath();
            return;
        }

        var fullOutput = Path.GetFullPath(OutputPath);
        var fullProcedureFolder = Path.GetFullPath(_procedureFolder);
        // Adding the trailing separator stops a sibling such as "proc12" from matching the prefix
        // "proc1". The comparison ignores case, as Windows paths do.
        var procedureFolderWithSeparator = fullProcedureFolder.EndsWith(Path.DirectorySeparatorChar)
            ? fullProcedureFolder
            : fullProcedureFolder + Path.DirectorySeparatorChar;
        if (!fullOutput.StartsWith(procedureFolderWithSeparator, StringComparison.OrdinalIgnoreCase))
        {
            OutputPath = CreateProcedureOutputPath();
            StatusMessage = "Destino ajustado para a pasta original do procedimento.";
        }
    }

    /// <summary>
    /// Does nothing unless the exported file exists. explorer.exe /select opens the folder with the
    /// file highlighted, and embedded quotes are escaped with backslashes.
    /// </summary>
    private void OpenOutputFolder()
    {
        if (!File.Exists(OutputPath))
        {
            return;
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = "explorer.exe",
            Arguments = $"/select,\"{OutputPath.Replace("\"", "\\\"", StringComparison.Ordinal)}\"",
            UseShellExecute = true
        });
    }

    private void ClearProject()
    {
        // Sem áudio selecionado até os clipes serem recriados — o bind seguiria apontando para o
        // áudio removido e o combo do painel faria snap para o índice 0.
        IsOriginalAudioSelected = false;
        // ObservableCollection.Clear raises only a Reset without the old items, so handlers must
        // be detached here first or the removed items would keep calling into this view model.
        foreach (var item in VideoClips)
        {
            item.PropertyChanged -= OnClipPropertyChanged;
        }

        foreach (var item in ReactionClips)
        {
            item.PropertyChanged -= OnVisualOverlayPropertyChanged;
        }

        foreach (var item in AudioClips)
        {
            item.PropertyChanged -= OnAudioPropertyChanged;
        }

        foreach (var item in TextLayers)
        {
            item.PropertyChanged -= OnOverlayPropertyChanged;
        }

        foreach (var item in WatermarkLayers)
        {
            item.PropertyChanged -= OnVisualOverlayPropertyChanged;
        }

        foreach (var item in AnnotationLayers)
        {
            item.PropertyChanged -= OnOverlayPropertyChanged;
        }

        VideoClips.Clear();
        ReactionClips.Clear();
        AudioClips.Clear();
        TextLayers.Clear();
        WatermarkLayers.Clear();
        AnnotationLayers.Clear();
        TimelineTicks.Clear();
        // While a snapshot is being restored, the undo and redo history is kept, so only a real
        // clear wipes it.
        if (!_restoringSnapshot)
        {
            _undoSnapshots.Clear();
            _redoSnapshots.Clear();
            RefreshUndoRedoState();
        }

        SelectedClip = null;
        SelectedAudioClip = null;
        SelectedLayer = null;
        SelectedAnnotation = null;
        SelectedReactionClip = null;
        SelectedWatermark = null;
        _selectedTimelineItem = null;
        _procedureId = null;
        _patientName = string.Empty;
        _procedureName = string.Empty;
        _procedureFolder = string.Empty;
        _procedureMetadata = null;
        OutputPath = string.Empty;
        SetTimelinePlayheadSeconds(0);
        PlaybackPositionSeconds = 0;
        DurationSeconds = 0;
        RefreshTimelineLayout();
        OnPropertyChanged(nameof(HasVideo));
        OnPropertyChanged(nameof(IsFloatingToolPanelVisible));
        OnPropertyChanged(nameof(LayerCountText));
        // Queues an autosave, but SaveProjectNow returns when VideoClips is empty, so an empty
        // project never overwrites an existing saved edit.
        OnProjectChanged();
    }

    /// <summary>
    /// Re-evaluates CanExecute on the editor's commands, including the selection-dependent group,
    /// after a broad state change such as restoring a snapshot.
    /// </summary>
    private void RefreshCommands()
    {
        OpenVideoCommand.NotifyCanExecuteChanged();
        ChooseOutputCommand.NotifyCanExecuteChanged();
        PlayCommand.NotifyCanExecuteChanged();
        PauseCommand.NotifyCanExecuteChanged();
        StopCommand.NotifyCanExecuteChanged();
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
        OpenClipPanelCommand.NotifyCanExecuteChanged();
        OpenTextPanelCommand.NotifyCanExecuteChanged();
        OpenDadosPanelCommand.NotifyCanExecuteChanged();
        InserirDadosPacienteCommand.NotifyCanExecuteChanged();
        InserirDadosProfissionalCommand.NotifyCanExecuteChanged();
        InserirDadosDataCommand.NotifyCanExecuteChanged();
        InserirDadosProcedimentoCommand.NotifyCanExecuteChanged();
        InserirDadosCompletosCommand.NotifyCanExecuteChanged();
        InserirCabecalhoDadosCommand.NotifyCanExecuteChanged();
        AplicarPosicaoDadosCommand.NotifyCanExecuteChanged();
        OpenNarrationPanelCommand.NotifyCanExecuteChanged();
        OpenMusicPanelCommand.NotifyCanExecuteChanged();
        OpenElementsPanelCommand.NotifyCanExecuteChanged();
        OpenWebcamPanelCommand.NotifyCanExecuteChanged();
        OpenWatermarkPanelCommand.NotifyCanExecuteChanged();
        OpenExportPanelCommand.NotifyCanExecuteChanged();
        SplitAudioCommand.NotifyCanExecuteChanged();
        RemoveAudioCommand.NotifyCanExecuteChanged();
        RefreshSelectionCommands();
        AddNarrationCommand.NotifyCanExecuteChanged();
        AddMusicCommand.NotifyCanExecuteChanged();
        AddLibraryMusicCommand.NotifyCanExecuteChanged();
        RefreshReactionSourcesCommand.NotifyCanExecuteChanged();
        StartReactionRecordingCommand.NotifyCanExecuteChanged();
        StopReactionRecordingCommand.NotifyCanExecuteChanged();
        ImproveReactionImageCommand.NotifyCanExecuteChanged();
        ResetReactionImageCommand.NotifyCanExecuteChanged();
        SaveReactionImagePresetCommand.NotifyCanExecuteChanged();
        AddWatermarkCommand.NotifyCanExecuteChanged();
        AddTextLayerCommand.NotifyCanExecuteChanged();
        DiscardSavedEditCommand.NotifyCanExecuteChanged();
        AddArrowCommand.NotifyCanExecuteChanged();
        AddInfoCommand.NotifyCanExecuteChanged();
        AddBoxCommand.NotifyCanExecuteChanged();
        AddCircleCommand.NotifyCanExecuteChanged();
        AddMarkerCommand.NotifyCanExecuteChanged();
        AddLineCommand.NotifyCanExecuteChanged();
        AddPointCommand.NotifyCanExecuteChanged();
        AddAngleCommand.NotifyCanExecuteChanged();
        AddLabelCommand.NotifyCanExecuteChanged();
        TimelineSelectToolCommand.NotifyCanExecuteChanged();
        CycleTransitionCommand.NotifyCanExecuteChanged();
        RemoveLayerCommand.NotifyCanExecuteChanged();
        RemoveAnnotationCommand.NotifyCanExecuteChanged();
        RemoveReactionCommand.NotifyCanExecuteChanged();
        RemoveWatermarkCommand.NotifyCanExecuteChanged();
        ExportCommand.NotifyCanExecuteChanged();
        CancelExportCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The subset tied to the current clip and selection range, which is cheaper to refresh when
    /// only the selection moves.
    /// </summary>
    private void RefreshSelectionCommands()
    {
        SplitClipCommand.NotifyCanExecuteChanged();
        RemoveClipCommand.NotifyCanExecuteChanged();
        CopySelectionCommand.NotifyCanExecuteChanged();
        PasteCommand.NotifyCanExecuteChanged();
        SetSelectionStartCommand.NotifyCanExecuteChanged();
        SetSelectionEndCommand.NotifyCanExecuteChanged();
        AddLibraryMusicCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Puts the exception message in the status bar and also shows it in a modal error dialog.
    /// </summary>
    private void ShowError(Exception exception)
    {
        StatusMessage = "Falha: " + exception.Message;
        _dialogService.ShowError(exception.Message, "OblaVo");
    }

    /// <summary>
    /// Asks the store on every read and is not cached, so callers raise PropertyChanged by hand
    /// after saves and deletes.
    /// </summary>
    public bool HasSavedEdit => _projectStore.Exists(_savedEditPath);

    /// <summary>
    /// Grava a edição atual agora.
    /// </summary>
    public void SaveProjectNow()
    {
        // Skips saving with no save path, no clips, or an export running; in each case the last
        // snapshot on disk stays as it was.
        if (string.IsNullOrWhiteSpace(_savedEditPath) || VideoClips.Count == 0 || IsExporting)
        {
            return;
        }

        // If TrySave reports failure, nothing is notified and no message is shown.
        if (_projectStore.TrySave(_savedEditPath, CaptureSnapshot()))
        {
            OnPropertyChanged(nameof(HasSavedEdit));
            DiscardSavedEditCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Retoma a edição salva do procedimento (no máximo uma vez por carregamento). Devolve true se
    /// retomou; false se não havia nada, se ela está ilegível ou se o vídeo mudou.
    /// </summary>
    public bool TryRestoreSavedEdit()
    {
        // The flag is set before loading, so a failed or unreadable attempt still uses up the
        // single restore for this load.
        if (_hasRestoredSavedEdit || string.IsNullOrWhiteSpace(_savedEditPath) || !HasSavedEdit)
        {
            return false;
        }

        _hasRestoredSavedEdit = true;
        var project = _projectStore.TryLoad(_savedEditPath);
        if (project is null)
        {
            StatusMessage = "A edição salva deste procedimento está ilegível; o editor abriu do zero (o arquivo foi mantido para diagnóstico).";
            return false;
        }

        // Clips with a blank SourcePath are not checked; any clip naming a file that is no longer
        // there rejects the whole snapshot.
        if (project.Clips.Any(clip => !string.IsNullOrWhiteSpace(clip.SourcePath) && !File.Exists(clip.SourcePath)))
        {
            StatusMessage = "A edição salva usa um vídeo que não está mais nesta pasta; o editor abriu do zero.";
            return false;
        }

        // Only these three exception types become a status message; any other exception from
        // RestoreSnapshot reaches the caller.
        try
        {
            RestoreSnapshot(project);
            StatusMessage = "Edição retomada de onde você parou (salva automaticamente neste computador).";
            RefreshCommands();
            return true;
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or IndexOutOfRangeException)
        {
            StatusMessage = "Não foi possível retomar a edição salva: " + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Creates the Background-priority timer on the first call and reuses it after. Each tick stops
    /// the timer before saving, so a burst of edits gives one save. Changes at 0 s, 1 s and 1.5 s
    /// save at about 3.5 s.
    /// </summary>
    private void QueueProjectAutosave()
    {
        if (string.IsNullOrWhiteSpace(_savedEditPath) || _restoringSnapshot || IsExporting)
        {
            return;
        }

        if (_projectAutosaveTimer is null)
        {
            _projectAutosaveTimer = new System.Windows.Threading.DispatcherTimer(
                System.Windows.Threading.DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(2)
            };
            _projectAutosaveTimer.Tick += (_, _) =>
            {
                _projectAutosaveTimer?.Stop();
                SaveProjectNow();
            };
        }

        // Sem tick acumulado de propósito: cada mudança recomeça a contagem (debounce).
        _projectAutosaveTimer.Stop();
        _projectAutosaveTimer.Start();
    }

    /// <summary>
    /// Asks for confirmation, deletes the stored edit, then reloads the last loaded procedure from
    /// cached details. With no cached details it only deletes and updates the UI.
    /// </summary>
    private void DiscardSavedEdit()
    {
        if (!HasSavedEdit)
        {
            StatusMessage = "Não há edição salva deste procedimento.";
            return;
        }

        if (!_dialogService.Confirm(
                "Apagar a edição salva deste procedimento e abrir do zero? O vídeo original não é alterado.",
                "Editor de vídeo"))
        {
            return;
        }

        _projectStore.Delete(_savedEditPath);
        // Recarrega o procedimento atual. Nenhum arquivo original é tocado.
        var preservedDetails = _lastLoadedDetails;
        var preservedVideos = _lastLoadedVideos;
        var preservedFolder = _lastLoadedProcedureFolder;
        var demoWasApplied = _demoProjectAppliedToCurrentProcedure;
        if (preservedDetails is not null)
        {
            LoadProcedure(preservedDetails, preservedFolder, preservedVideos);
            if (demoWasApplied)
            {
                ApplyDemoExampleProject();
            }
        }

        OnPropertyChanged(nameof(HasSavedEdit));
        DiscardSavedEditCommand.NotifyCanExecuteChanged();
        StatusMessage = "Edição salva apagada. O editor abriu do zero.";
    }

    /// <summary>
    /// Central hook after any edit: it schedules an autosave, refreshes the header and visibility
    /// bindings, and recalculates the export estimate.
    /// </summary>
    private void OnProjectChanged()
    {
        QueueProjectAutosave();
        OnPropertyChanged(nameof(ProjectTitle));
        OnPropertyChanged(nameof(ProjectSubtitle));
        OnPropertyChanged(nameof(HasVideo));
        OnPropertyChanged(nameof(IsFloatingToolPanelVisible));
        OnPropertyChanged(nameof(HasProcedureContext));
        RefreshExportEstimate();
    }

    /// <summary>
    /// Uses the procedure folder when set; otherwise the selected clip's folder, or the user's
    /// Videos folder when no directory comes from that. The folder is created if missing. The name
    /// joins the procedure id, or "avulso", with a local yyyyMMdd-HHmmss timestamp.
    /// </summary>
    private string CreateProcedureOutputPath()
    {
        var folder = string.IsNullOrWhiteSpace(_procedureFolder)
            ? Path.GetDirectoryName(SelectedClip?.SourcePath ?? string.Empty) ?? Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)
            : _procedureFolder;
        Directory.CreateDirectory(folder);
        var fileName = $"editado-procedimento-{_procedureId?.ToString(CultureInfo.InvariantCulture) ?? "avulso"}-{DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}.mp4";
        return Path.Combine(folder, fileName);
    }

    /// <summary>
    /// Places the output next to the source with "-editado" added and always a .mp4 extension, so
    /// "aula.mov" becomes "aula-editado.mp4".
    /// </summary>
    private static string CreateStandaloneOutputPath(string sourcePath)
    {
        var folder = Path.GetDirectoryName(sourcePath) ?? Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
        var name = Path.GetFileNameWithoutExtension(sourcePath);
        return Path.Combine(folder, name + "-editado.mp4");
    }

    /// <summary>
    /// Negative input is clamped to zero. Under an hour it prints minutes and seconds, so 75 gives
    /// "01:15"; 3725 gives "01:02:05".
    /// </summary>
    private static string FormatSeconds(double seconds)
    {
        var span = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return span.TotalHours >= 1
            ? span.ToString(@"hh\:mm\:ss")
            : span.ToString(@"mm\:ss");
    }

    /// <summary>
    /// Scales a fraction to a whole percent, with "+" only for positive values. Math.Round rounds
    /// halves to even, so 0.125 gives "+12%", -0.3 gives "-30%" and 0 gives "0%". The checked cast
    /// throws OverflowException outside the int range.
    /// </summary>
    private static string FormatSignedPercent(double value)
    {
        var percent = checked((int)Math.Round(value * 100d));
        return percent <= 0
            ? percent.ToString(CultureInfo.InvariantCulture) + "%"
            : "+" + percent.ToString(CultureInfo.InvariantCulture) + "%";
    }

    /// <summary>
    /// Unsigned version of the same scaling: 0.85 gives "85%".
    /// </summary>
    private static string FormatRatioPercent(double value)
    {
        return checked((int)Math.Round(value * 100d)).ToString(CultureInfo.InvariantCulture) + "%";
    }

    /// <summary>
    /// Returns the fallback for null, empty or whitespace input; otherwise the value trimmed at
    /// both ends.
    /// </summary>
    private static string TextOrDefault(string value, string fallback)
    {
        return string.IsNullOrWhiteSpace(value)
            ? fallback
            : value.Trim();
    }

    /// <summary>
    /// Holds the raw bytes of one reaction preview frame.
    /// </summary>
    private sealed record PendingReactionPreviewFrame(byte[] Bytes);

    private sealed partial record ReactionPreviewAnalysis(
        double MeanLuma,
        int LowLuma,
        int HighLuma,
        int LumaSpan,
        double MeanSaturation,
        double MeanRed,
        double MeanGreen,
        double MeanBlue,
        double ShadowRatio,
        double HighlightRatio);
}
