/*
 * Drives the reaction-camera image adjustments and the reaction recording flow for the video
 * editor view model. Per-source enhancement presets are read from and written back to the settings
 * service, keyed by a normalized id|name string. Slider fields are pushed from the active
 * enhancement while a syncing flag is set, so programmatic updates only raise notifications. User
 * slider edits rebuild the active enhancement and schedule a debounced 450 ms preview restart.
 * Explicit actions (improve, reset, save, toggle, compare) cancel that debounce and restart the
 * preview directly, by stopping the old preview session and starting a new one with the chosen
 * enhancement. Recording needs an open preview: the first start call only opens it, a later call
 * swaps it for a recording session, and stopping turns a valid output file into a timeline clip.
 */
namespace OblaVo.Desktop.ViewModels;

public sealed partial class VideoEditorViewModel
{
    /// <summary>
    /// Reloads settings, refreshes the cached auto-enhancement flags and their bound texts, then
    /// applies the stored preset for the selected source. With no source selected, it clears the
    /// active enhancement and resets the sliders to neutral values. Any exception from loading or
    /// applying is swallowed and reported only through the status text. The preview itself is not
    /// restarted here.
    /// </summary>
    private async Task ApplySavedReactionEnhancementForSelectedSourceAsync()
    {
        if (SelectedReactionVideoSource is null)
        {
            _activeReactionEnhancement = null;
            SyncReactionImageAdjustmentsFromEnhancement(null);
            return;
        }

        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the property notifications
            // below are raised where the await began.
            var settings = await _settingsService
                .LoadAsync(CancellationToken.None)
                .ConfigureAwait(true);

            _reactionCameraAutoEnhancementEnabled = settings.ReactionCameraAutoEnhancementEnabled;
            _reactionCameraEnhancementPreferenceDecided = settings.ReactionCameraAutoEnhancementPreferenceDecided;
            _reactionEnhancementPreferencesLoaded = true;
            OnPropertyChanged(nameof(ReactionCameraAutoEnhancementEnabled));
            OnPropertyChanged(nameof(ReactionCameraAutoEnhancementText));
            OnPropertyChanged(nameof(ReactionImageEnhancementButtonText));

            ApplySavedReactionEnhancement(settings);
        }
        catch
        {
            ReactionImageEnhancementStatus = "Não foi possível consultar a melhoria salva para esta câmera ou entrada.";
        }
    }

    /// <summary>
    /// A stored preset becomes active only when auto enhancement is on and the stored enhancement
    /// is both enabled and visibly different from neutral. Otherwise the active enhancement is
    /// dropped and the sliders go back to brightness 0, contrast 1, saturation 1, gamma 1 and
    /// sharpness 0. The status text then depends only on whether auto enhancement is on.
    /// </summary>
    private void ApplySavedReactionEnhancement(Models.DesktopSettingsUiModel settings)
    {
        if (SelectedReactionVideoSource is null)
        {
            _activeReactionEnhancement = null;
            return;
        }

        // Returns the newest preset whose key matches this source, or null when none matches.
        var preset = FindReactionEnhancementPreset(settings, SelectedReactionVideoSource);
        if (ReactionCameraAutoEnhancementEnabled &&
            preset?.Enhancement is { Enabled: true, HasVisibleEffect: true } enhancement)
        {
            _activeReactionEnhancement = enhancement;
            SyncReactionImageAdjustmentsFromEnhancement(enhancement);
            ReactionImageEnhancementStatus = "Ajuste salvo para esta câmera ou entrada. Ao preparar, a prévia já abrirá tratada.";
            return;
        }

        _activeReactionEnhancement = null;
        SyncReactionImageAdjustmentsFromEnhancement(null);
        ReactionImageEnhancementStatus = ReactionCameraAutoEnhancementEnabled
            ? "Melhoria automática ativada. Prepare a câmera ou entrada e clique em Recalibrar imagem para criar um ajuste desta entrada."
            : "Prepare a câmera ou entrada e clique em Melhorar imagem para calibrar automaticamente.";
    }

    /// <summary>
    /// Auto-calibrates from the current preview frame. Each step that can fail (no source, no frame
    /// yet, failed analysis, nothing to correct) stops with its own status message before any state
    /// is changed. Right after the preview is opened here, the frame check can still fail, and the
    /// user is then asked to click again.
    /// </summary>
    private async Task ImproveReactionImageAsync()
    {
        if (SelectedReactionVideoSource is null)
        {
            ReactionImageEnhancementStatus = "Escolha a câmera ou entrada de vídeo antes de melhorar a imagem.";
            return;
        }

        await EnsureReactionEnhancementPreferencesLoadedAsync().ConfigureAwait(true);

        if (!IsReactionCameraPreviewActive)
        {
            await PrepareReactionCameraPreviewAsync().ConfigureAwait(true);
        }

        if (!HasLiveReactionPreviewFrame)
        {
            ReactionImageEnhancementStatus = "Aguarde a imagem aparecer na prévia e clique novamente em Melhorar imagem.";
            return;
        }

        // A null analysis means the current frame could not be measured. The enhancement is only
        // built from a non-null result.
        var analysis = AnalyzeLiveReactionPreviewFrame();
        if (analysis is null)
        {
            ReactionImageEnhancementStatus = "Não foi possível analisar o quadro atual. Aguarde outro frame e tente novamente.";
            return;
        }

        var enhancement = BuildReactionCameraEnhancement(analysis);
        // An analysis that needs no visible correction leaves the active enhancement and any saved
        // preset untouched.
        if (!enhancement.HasVisibleEffect)
        {
            ReactionImageEnhancementStatus = "A imagem já está equilibrada. Nenhuma correção pesada foi aplicada.";
            return;
        }

        _activeReactionEnhancement = enhancement;
        SyncReactionImageAdjustmentsFromEnhancement(enhancement);
        // Compare mode is switched off without its own restart, because the preview is restarted
        // with the new enhancement right after.
        SetReactionImageCompareMode(false, false);
        ReactionImageEnhancementStatus = "Aplicando melhoria na prévia...";
        await RestartReactionCameraPreviewWithEnhancementAsync(enhancement).ConfigureAwait(true);

        // The dialog appears only while no preference has been recorded. Marking the preference
        // decided makes later calls skip it, and the answer becomes the auto-enhancement flag.
        if (!_reactionCameraEnhancementPreferenceDecided)
        {
            var confirmed = _dialogService.Confirm(
                "Deseja usar automaticamente este ajuste de imagem nas próximas gravações desta câmera ou entrada de vídeo?",
                "Ajuste de imagem");
            _reactionCameraEnhancementPreferenceDecided = true;
            _reactionCameraAutoEnhancementEnabled = confirmed;
            OnPropertyChanged(nameof(ReactionCameraAutoEnhancementEnabled));
            OnPropertyChanged(nameof(ReactionCameraAutoEnhancementText));
            OnPropertyChanged(nameof(ReactionImageEnhancementButtonText));
        }

        // savePreset follows the auto flag. When the user declined, nothing is stored for the
        // source, and because removePresetWhenNotSaving is false, an existing preset for the
        // source stays. Only the global flags are written in that case.
        await SaveReactionCameraEnhancementPreferenceAsync(
                enhancement,
                ReactionCameraAutoEnhancementEnabled,
                false)
            .ConfigureAwait(true);

        ReactionImageEnhancementStatus = ReactionCameraAutoEnhancementEnabled
            ? "Ajuste aplicado, salvo e será usado automaticamente nas próximas gravações desta câmera ou entrada."
            : "Melhoria aplicada somente nesta narração. Você pode ativar o uso automático quando quiser.";
    }

    /// <summary>
    /// Returns the source to the original image and records the choice. The pending debounce is
    /// cancelled first so a queued refresh cannot reapply the old enhancement. Setting decided=true
    /// with auto=false stops the confirmation dialog from appearing later. Saving with savePreset
    /// false and removal true deletes the stored preset of the selected source.
    /// </summary>
    private async Task ResetReactionImageAdjustmentsAsync()
    {
        CancelPendingReactionImagePreviewRefresh();
        _activeReactionEnhancement = null;
        SyncReactionImageAdjustmentsFromEnhancement(null);
        SetReactionImageCompareMode(false, false);
        _reactionCameraEnhancementPreferenceDecided = true;
        _reactionCameraAutoEnhancementEnabled = false;
        OnPropertyChanged(nameof(ReactionCameraAutoEnhancementEnabled));
        OnPropertyChanged(nameof(ReactionCameraAutoEnhancementText));
        OnPropertyChanged(nameof(ReactionImageEnhancementButtonText));
        await SaveReactionCameraEnhancementPreferenceAsync(null, false, true).ConfigureAwait(true);

        // The preview is restarted only when one is running. Otherwise only the stored state
        // changes.
        if (IsReactionCameraPreviewActive && SelectedReactionVideoSource is not null)
        {
            ReactionImageEnhancementStatus = "Voltando para imagem original...";
            await RestartReactionCameraPreviewWithEnhancementAsync(null).ConfigureAwait(true);
        }

        ReactionImageEnhancementStatus = "Imagem original ativa para esta câmera ou entrada.";
    }

    /// <summary>
    /// Stores the current slider values as the preset for the selected source.
    /// BuildReactionImageEnhancementFromSliders returns null for neutral sliders. In that case the
    /// pattern below is false, auto enhancement is turned off, and the removal flag deletes any
    /// previous preset instead of adding one.
    /// </summary>
    private async Task SaveCurrentReactionImagePresetAsync()
    {
        if (SelectedReactionVideoSource is null)
        {
            ReactionImageEnhancementStatus = "Escolha a câmera ou entrada de vídeo antes de salvar.";
            return;
        }

        // Cancelling first keeps a queued debounce from restarting the preview while the save is
        // awaited.
        CancelPendingReactionImagePreviewRefresh();
        var enhancement = BuildReactionImageEnhancementFromSliders();
        _activeReactionEnhancement = enhancement;
        _reactionCameraEnhancementPreferenceDecided = true;
        _reactionCameraAutoEnhancementEnabled = enhancement is { Enabled: true, HasVisibleEffect: true };
        OnPropertyChanged(nameof(ReactionCameraAutoEnhancementEnabled));
        OnPropertyChanged(nameof(ReactionCameraAutoEnhancementText));
        OnPropertyChanged(nameof(ReactionImageEnhancementButtonText));
        await SaveReactionCameraEnhancementPreferenceAsync(
                enhancement,
                enhancement is { Enabled: true, HasVisibleEffect: true },
                true)
            .ConfigureAwait(true);

        // A running recording is left alone. RestartReactionCameraPreviewWithEnhancementAsync also
        // returns early while recording.
        if (IsReactionCameraPreviewActive &&
            SelectedReactionVideoSource is not null &&
            !IsRecordingReaction)
        {
            await RestartReactionCameraPreviewWithEnhancementAsync(enhancement).ConfigureAwait(true);
        }

        ReactionImageEnhancementStatus = enhancement is { Enabled: true, HasVisibleEffect: true }
            ? "Ajuste salvo para esta câmera ou entrada de vídeo. Da próxima vez, esta mesma entrada já abre com esse visual."
            : "Ajuste original salvo. Esta câmera ou entrada será gravada sem correção de imagem.";
    }

    /// <summary>
    /// Applies a user-driven slider change. Differences under 0.0001 are ignored, so 1.00005
    /// against 1.0 raises nothing and triggers nothing. While the syncing flag is set, the change
    /// is only notified. Otherwise compare mode is turned off, the active enhancement is rebuilt
    /// from all sliders (possibly to null), a status text is chosen by recording and preview state,
    /// and a debounced preview refresh is queued.
    /// </summary>
    private void SetReactionImageAdjustment(
        ref double target,
        double value,
        string propertyName,
        string displayPropertyName)
    {
        if (Math.Abs(target - value) < 0.0001)
        {
            return;
        }

        target = value;
        OnPropertyChanged(propertyName);
        OnPropertyChanged(displayPropertyName);

        // During a programmatic sync, only the field and its notifications change. No rebuild or
        // restart happens.
        if (_isSyncingReactionImageAdjustments)
        {
            return;
        }

        SetReactionImageCompareMode(false, false);
        _activeReactionEnhancement = BuildReactionImageEnhancementFromSliders();
        ReactionImageEnhancementStatus = IsRecordingReaction
            ? "Ajuste definido. Para proteger a gravação em andamento, ele será usado na próxima prévia ou gravação."
            : IsReactionCameraPreviewActive
                ? "Ajuste alterado. Atualizando a prévia..."
                : "Ajuste pronto. Clique em Preparar câmera para ver a imagem no vídeo.";
        // Returns without effect when no preview can be refreshed right now. The rebuilt
        // enhancement is then used by the next preview or recording.
        ScheduleReactionImagePreviewRefresh();
    }

    /// <summary>
    /// Pushes an enhancement's values into the slider fields, with null mapped to neutral defaults
    /// (0 for brightness and sharpness, 1 for the rest). The flag is set so that any
    /// SetReactionImageAdjustment call reached during these notifications only notifies. The
    /// finally block clears the flag even if a handler throws.
    /// </summary>
    private void SyncReactionImageAdjustmentsFromEnhancement(
        Models.VideoEditorCameraEnhancementSettings? enhancement)
    {
        _isSyncingReactionImageAdjustments = true;
        try
        {
            SetReactionImageAdjustmentValue(
                ref _reactionImageBrightness,
                enhancement?.Brightness ?? 0,
                nameof(ReactionImageBrightness),
                nameof(ReactionImageBrightnessText));
            SetReactionImageAdjustmentValue(
                ref _reactionImageContrast,
                enhancement?.Contrast ?? 1,
                nameof(ReactionImageContrast),
                nameof(ReactionImageContrastText));
            SetReactionImageAdjustmentValue(
                ref _reactionImageSaturation,
                enhancement?.Saturation ?? 1,
                nameof(ReactionImageSaturation),
                nameof(ReactionImageSaturationText));
            SetReactionImageAdjustmentValue(
                ref _reactionImageGamma,
                enhancement?.Gamma ?? 1,
                nameof(ReactionImageGamma),
                nameof(ReactionImageGammaText));
            SetReactionImageAdjustmentValue(
                ref _reactionImageSharpness,
                enhancement?.Sharpness ?? 0,
                nameof(ReactionImageSharpness),
                nameof(ReactionImageSharpnessText));
        }
        finally
        {
            _isSyncingReactionImageAdjustments = false;
        }
    }

    /// <summary>
    /// Same tolerance check and notifications as SetReactionImageAdjustment, without the rebuild,
    /// status or refresh side effects.
    /// </summary>
    private void SetReactionImageAdjustmentValue(
        ref double target,
        double value,
        string propertyName,
        string displayPropertyName)
    {
        if (Math.Abs(target - value) < 0.0001)
        {
            return;
        }

        target = value;
        OnPropertyChanged(propertyName);
        OnPropertyChanged(displayPropertyName);
    }

    /// <summary>
    /// Builds an enhancement from the slider values, clamping each one into a fixed range. For
    /// example, brightness 0.35 becomes 0.20 and contrast 0.5 becomes 0.70. The colour balances and
    /// the analysis figures (MeanLuma, LumaSpan, MeanSaturation) have no sliders, so they are
    /// carried over from the current active enhancement, or 0 when there is none.
    /// </summary>
    private Models.VideoEditorCameraEnhancementSettings? BuildReactionImageEnhancementFromSliders()
    {
        var current = _activeReactionEnhancement;
        var enhancement = new Models.VideoEditorCameraEnhancementSettings(
            true,
            Math.Clamp(ReactionImageBrightness, -0.20, 0.20),
            Math.Clamp(ReactionImageContrast, 0.70, 1.60),
            Math.Clamp(ReactionImageSaturation, 0.50, 1.70),
            Math.Clamp(ReactionImageGamma, 0.70, 1.40),
            Math.Clamp(current?.RedBalance ?? 0, -0.05, 0.05),
            Math.Clamp(current?.GreenBalance ?? 0, -0.05, 0.05),
            Math.Clamp(current?.BlueBalance ?? 0, -0.05, 0.05),
            Math.Clamp(ReactionImageSharpness, 0, 0.60),
            current?.MeanLuma ?? 0,
            current?.LumaSpan ?? 0,
            current?.MeanSaturation ?? 0);

        // Returning null for a neutral result means callers treat it the same as no enhancement.
        return enhancement.HasVisibleEffect ? enhancement : null;
    }

    /// <summary>
    /// Debounces preview restarts after slider edits. Each call cancels the previous pending
    /// refresh, so a burst of edits produces one restart 450 ms after the last edit. Nothing is
    /// queued while recording, while a preview is being prepared, without an active preview or
    /// without a source.
    /// </summary>
    private void ScheduleReactionImagePreviewRefresh()
    {
        if (!IsReactionCameraPreviewActive ||
            IsRecordingReaction ||
            IsPreparingReactionPreview ||
            SelectedReactionVideoSource is null)
        {
            return;
        }

        CancelPendingReactionImagePreviewRefresh();
        var refresh = new CancellationTokenSource();
        _reactionImagePreviewRefreshDebounce = refresh;
        // The task is not awaited. It handles its own exceptions and disposes its own token
        // source.
        _ = RefreshReactionImagePreviewAfterDelayAsync(refresh);
    }

    /// <summary>
    /// Waits out the debounce and then checks the state again, because recording, preparing or
    /// source selection may have changed during the wait. Compare mode wins over the active
    /// enhancement. Cancellation from a newer edit ends the method silently, and other exceptions
    /// are shown to the user.
    /// </summary>
    private async Task RefreshReactionImagePreviewAfterDelayAsync(CancellationTokenSource refresh)
    {
        try
        {
            await Task.Delay(450, refresh.Token).ConfigureAwait(true);
            // Also covers a cancellation that lands after the delay has already completed.
            if (refresh.IsCancellationRequested ||
                IsRecordingReaction ||
                IsPreparingReactionPreview ||
                !IsReactionCameraPreviewActive ||
                SelectedReactionVideoSource is null)
            {
                return;
            }

            var enhancement = IsComparingReactionImageWithoutFilters
                ? null
                : _activeReactionEnhancement is { Enabled: true, HasVisibleEffect: true }
                    ? _activeReactionEnhancement
                    : null;
            await RestartReactionCameraPreviewWithEnhancementAsync(enhancement).ConfigureAwait(true);
            // The status is skipped when a newer edit cancelled this refresh during the restart,
            // so its own result can report instead.
            if (!refresh.IsCancellationRequested)
            {
                ReactionImageEnhancementStatus = enhancement is null
                    ? "Prévia original ativa para comparação."
                    : "Prévia atualizada com o ajuste desta câmera ou entrada.";
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            ShowError(exception);
        }
        finally
        {
            // The field is cleared only if it still refers to this token source. A newer debounce
            // installed in the meantime is kept.
            if (ReferenceEquals(_reactionImagePreviewRefreshDebounce, refresh))
            {
                _reactionImagePreviewRefreshDebounce = null;
            }
            refresh.Dispose();
        }
    }

    /// <summary>
    /// Clears the field before cancelling, so the finally block of the running refresh sees a
    /// different reference and leaves the field alone. Disposal is left to that refresh task.
    /// </summary>
    private void CancelPendingReactionImagePreviewRefresh()
    {
        var refresh = _reactionImagePreviewRefreshDebounce;
        _reactionImagePreviewRefreshDebounce = null;
        refresh?.Cancel();
    }

    /// <summary>
    /// Sets the compare flag while the syncing flag is held. Any adjustment path reached through
    /// that property change then behaves as a sync. The previous flag value is restored rather than
    /// false, so a call nested inside a sync does not end the sync early.
    /// </summary>
    private void SetReactionImageCompareMode(bool enabled, bool restartPreview)
    {
        var wasSyncing = _isSyncingReactionImageAdjustments;
        _isSyncingReactionImageAdjustments = true;
        try
        {
            IsComparingReactionImageWithoutFilters = enabled;
        }
        finally
        {
            _isSyncingReactionImageAdjustments = wasSyncing;
        }

        if (restartPreview)
        {
            // The property value is read back after the assignment and passed on. The task is not
            // awaited, and its errors go through ShowError.
            _ = ApplyReactionImageCompareModeAsync(IsComparingReactionImageWithoutFilters);
        }
    }

    /// <summary>
    /// Restarts the preview either without filters or with the visible active enhancement. When
    /// comparison is not possible or no source is selected, compare mode is forced off without a
    /// restart. A pending debounce is cancelled so it cannot overwrite the compared view.
    /// </summary>
    private async Task ApplyReactionImageCompareModeAsync(bool compareWithoutFilters)
    {
        if (!CanCompareReactionImageWithoutFilters || SelectedReactionVideoSource is null)
        {
            SetReactionImageCompareMode(false, false);
            return;
        }

        try
        {
            CancelPendingReactionImagePreviewRefresh();
            var enhancement = compareWithoutFilters
                ? null
                : _activeReactionEnhancement is { Enabled: true, HasVisibleEffect: true }
                    ? _activeReactionEnhancement
                    : null;
            ReactionImageEnhancementStatus = compareWithoutFilters
                ? "Mostrando a imagem original para comparação..."
                : "Voltando para o ajuste salvo...";
            await RestartReactionCameraPreviewWithEnhancementAsync(enhancement).ConfigureAwait(true);
            ReactionImageEnhancementStatus = compareWithoutFilters
                ? "Comparação ativa: imagem original, sem ajuste."
                : enhancement is null
                    ? "Imagem original ativa."
                    : "Ajuste salvo ativo novamente.";
        }
        catch (Exception exception)
        {
            ShowError(exception);
        }
    }

    /// <summary>
    /// Swaps the preview session for one with the given enhancement, where null means the original
    /// image. It does nothing while recording, so the recording camera is not disturbed. The old
    /// session is detached before its stop is awaited. An exception from StartPreviewAsync
    /// propagates to the caller, with the old preview already stopped.
    /// </summary>
    private async Task RestartReactionCameraPreviewWithEnhancementAsync(
        Models.VideoEditorCameraEnhancementSettings? enhancement)
    {
        if (SelectedReactionVideoSource is null || IsRecordingReaction)
        {
            return;
        }

        var previousPreview = _activeReactionPreviewSession;
        if (previousPreview is not null)
        {
            SetReactionPreviewSession(null);
            await _liveReactionService.StopPreviewAsync(previousPreview, CancellationToken.None)
                .ConfigureAwait(true);
        }

        // Clearing the frame keeps an image from the stopped session from staying on screen.
        LiveReactionPreviewFrame = null;
        var preview = await _liveReactionService.StartPreviewAsync(
                new Services.VideoEditorLiveReactionPreviewStartRequest(
                    SelectedReactionVideoSource,
                    enhancement),
                CancellationToken.None)
            .ConfigureAwait(true);

        SetReactionPreviewSession(preview);
        LiveReactionPreview.IsVisible = true;
        LiveReactionPreview.IsSelected = true;
        OnPropertyChanged(nameof(IsLiveReactionPreviewVisible));
    }

    /// <summary>
    /// Persists the toggle state and updates the preview to match. savePreset is true only when
    /// enabling with a visible active enhancement, and the removal flag is false. Disabling
    /// therefore keeps the stored preset of the source. The flags written come from the current
    /// view model state.
    /// </summary>
    private async Task ApplyReactionCameraEnhancementToggleAsync(bool enabled)
    {
        await SaveReactionCameraEnhancementPreferenceAsync(
                _activeReactionEnhancement,
                enabled && _activeReactionEnhancement is { Enabled: true, HasVisibleEffect: true },
                false)
            .ConfigureAwait(true);

        if (!IsReactionCameraPreviewActive || SelectedReactionVideoSource is null)
        {
            ReactionImageEnhancementStatus = enabled
                ? "Melhoria automática ativada. Prepare a câmera e clique em Recalibrar imagem se quiser ajustar a imagem atual."
                : "Melhoria automática desativada. A próxima gravação usará a imagem original.";
            return;
        }

        if (!enabled)
        {
            _activeReactionEnhancement = null;
            SyncReactionImageAdjustmentsFromEnhancement(null);
            SetReactionImageCompareMode(false, false);
            ReactionImageEnhancementStatus = "Melhoria automática desativada. Reabrindo prévia original...";
            await RestartReactionCameraPreviewWithEnhancementAsync(null).ConfigureAwait(true);
            ReactionImageEnhancementStatus = "Preview original ativo. Clique em Melhorar imagem para calibrar novamente.";
            return;
        }

        // Reloads settings so the stored preset of the source becomes active. That method only
        // applies it while auto enhancement is on.
        await ApplySavedReactionEnhancementForSelectedSourceAsync().ConfigureAwait(true);
        var enhancement = _activeReactionEnhancement;
        if (enhancement is { Enabled: true, HasVisibleEffect: true })
        {
            ReactionImageEnhancementStatus = "Melhoria automática ativada. Reabrindo prévia tratada...";
            await RestartReactionCameraPreviewWithEnhancementAsync(enhancement).ConfigureAwait(true);
            ReactionImageEnhancementStatus = "Preview melhorado ativo.";
        }
        else
        {
            ReactionImageEnhancementStatus = "Melhoria automática ativada. Clique em Recalibrar imagem para criar um ajuste desta câmera ou entrada.";
        }
    }

    /// <summary>
    /// Loads the whole settings object, updates it and saves it back. When saving or removal is
    /// requested for a selected source, every preset with the same key (case-insensitive) is
    /// removed first, so this method keeps one preset per key. A new preset is added only when
    /// saving a visible enhancement, so savePreset true with a null enhancement just deletes it.
    /// With both flags false, only the global flags change.
    /// </summary>
    private async Task SaveReactionCameraEnhancementPreferenceAsync(
        Models.VideoEditorCameraEnhancementSettings? enhancement,
        bool savePreset,
        bool removePresetWhenNotSaving = false)
    {
        var settings = await _settingsService.LoadAsync(CancellationToken.None).ConfigureAwait(true);
        settings.ReactionCameraAutoEnhancementEnabled = ReactionCameraAutoEnhancementEnabled;
        settings.ReactionCameraAutoEnhancementPreferenceDecided = _reactionCameraEnhancementPreferenceDecided;

        if (SelectedReactionVideoSource is not null && (savePreset || removePresetWhenNotSaving))
        {
            var sourceKey = BuildReactionSourceKey(SelectedReactionVideoSource);
            settings.ReactionCameraEnhancementPresets.RemoveAll(item =>
                string.Equals(item.SourceKey, sourceKey, StringComparison.OrdinalIgnoreCase));

            if (savePreset && enhancement is { Enabled: true, HasVisibleEffect: true })
            {
                settings.ReactionCameraEnhancementPresets.Add(new Models.VideoEditorCameraEnhancementPresetSettings
                {
                    SourceKey = sourceKey,
                    SourceId = SelectedReactionVideoSource.Id,
                    SourceName = SelectedReactionVideoSource.Name,
                    Enhancement = enhancement,
                    SavedUtc = DateTimeOffset.UtcNow
                });
            }
        }

        await _settingsService.SaveAsync(settings, CancellationToken.None).ConfigureAwait(true);
    }

    /// <summary>
    /// Duplicates with the same key are resolved by taking the latest SavedUtc.
    /// </summary>
    private Models.VideoEditorCameraEnhancementPresetSettings? FindReactionEnhancementPreset(
        Models.DesktopSettingsUiModel settings,
        Services.VideoEditorLiveSourceOption source)
    {
        var sourceKey = BuildReactionSourceKey(source);
        return settings.ReactionCameraEnhancementPresets
            .Where(item => string.Equals(item.SourceKey, sourceKey, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(item => item.SavedUtc)
            .FirstOrDefault();
    }

    /// <summary>
    /// Normalizes id and name by trimming and upper-casing them invariantly, with blank parts
    /// replaced by "-". For example, id "abc" and name " My Cam " give "ABC|MY CAM", and a blank id
    /// with the same name gives "-|MY CAM".
    /// </summary>
    private static string BuildReactionSourceKey(Services.VideoEditorLiveSourceOption source)
    {
        var id = string.IsNullOrWhiteSpace(source.Id) ? "-" : source.Id.Trim().ToUpperInvariant();
        var name = string.IsNullOrWhiteSpace(source.Name) ? "-" : source.Name.Trim().ToUpperInvariant();
        return id + "|" + name;
    }

    /// <summary>
    /// Two-step start: when no preview is active, this call only opens it and returns. A second
    /// call then begins the recording.
    /// </summary>
    private async Task StartReactionRecordingAsync()
    {
        if (SelectedReactionVideoSource is null)
        {
            ReactionRecordingStatus = "Escolha a câmera ou entrada de vídeo antes de iniciar.";
            return;
        }

        if (!IsReactionCameraPreviewActive)
        {
            await PrepareReactionCameraPreviewAsync().ConfigureAwait(true);
            return;
        }

        await BeginReactionRecordingAfterPreviewAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Opens a setup preview, applying the active enhancement only when it is visible.
    /// IsPreparingReactionPreview stays true during the await, which blocks debounced refreshes. On
    /// failure the preview is hidden and detached before the exception is rethrown. The finally
    /// block always clears the preparing flag.
    /// </summary>
    private async Task PrepareReactionCameraPreviewAsync()
    {
        if (SelectedReactionVideoSource is null)
        {
            ReactionRecordingStatus = "Escolha a câmera ou entrada de vídeo antes de iniciar.";
            return;
        }

        await EnsureReactionEnhancementPreferencesLoadedAsync().ConfigureAwait(true);
        SetReactionImageCompareMode(false, false);
        var previewEnhancement = _activeReactionEnhancement is
            {
                Enabled: true,
                HasVisibleEffect: true
            }
            ? _activeReactionEnhancement
            : null;
        IsPreparingReactionPreview = true;
        ReactionRecordingStatus = "Abrindo a câmera ou entrada de vídeo para você se posicionar antes de gravar...";
        LiveReactionPreview.SourceName = SelectedReactionVideoSource.Name;
        PositionLiveReactionPreviewForSetup();
        LiveReactionPreviewFrame = null;
        try
        {
            var preview = await _liveReactionService.StartPreviewAsync(new Services.VideoEditorLiveReactionPreviewStartRequest(
                    SelectedReactionVideoSource,
                    previewEnhancement),
                CancellationToken.None).ConfigureAwait(true);
            SetReactionPreviewSession(preview);
            ReactionRecordingStatus = "Posicione a janelinha no vídeo, escolha o formato e confira a iluminação. Quando estiver pronto, clique em Iniciar gravação.";
            if (previewEnhancement is not null)
            {
                ReactionImageEnhancementStatus = "Melhoria automática aplicada na prévia.";
            }

            StatusMessage = "Câmera ou entrada pronta para posicionamento antes da gravação.";
        }
        catch
        {
            SetReactionPreviewSession(null);
            LiveReactionPreview.IsVisible = false;
            LiveReactionPreview.IsSelected = false;
            LiveReactionPreviewFrame = null;
            OnPropertyChanged(nameof(IsLiveReactionPreviewVisible));
            throw;
        }
        finally
        {
            IsPreparingReactionPreview = false;
        }
    }

    /// <summary>
    /// Replaces the preview with a recording session. The debounce and compare mode are cleared
    /// first, and the preview session is stopped before the recording session is started for the
    /// same source. The timeline position is captured as the clip start. The file name uses local
    /// time to the millisecond with the invariant culture. On failure, the recording state and
    /// preview are reset and the exception is rethrown.
    /// </summary>
    private async Task BeginReactionRecordingAfterPreviewAsync()
    {
        if (SelectedReactionVideoSource is null)
        {
            ReactionRecordingStatus = "Escolha a câmera ou entrada de vídeo antes de iniciar.";
            return;
        }

        CancelPendingReactionImagePreviewRefresh();
        SetReactionImageCompareMode(false, false);
        var previewSession = _activeReactionPreviewSession;
        if (previewSession is not null)
        {
            ReactionRecordingStatus = "Iniciando gravação. Preparando a câmera para gravar junto com o vídeo...";
            SetReactionPreviewSession(null);
            await _liveReactionService.StopPreviewAsync(previewSession, CancellationToken.None)
                .ConfigureAwait(true);
        }

        // When audio recording is off, no audio source is passed at all.
        var selectedAudioSource = RecordReactionAudio ? SelectedReactionAudioSource : null;
        _activeReactionRecordingStartSeconds = TimelinePositionSeconds;
        var outputDirectory = ResolveReactionRecordingOutputDirectory();
        var request = new Services.VideoEditorLiveReactionStartRequest(
            SelectedReactionVideoSource,
            selectedAudioSource,
            outputDirectory,
            "narracao-camera-" + DateTime.Now.ToString("yyyyMMdd-HHmmssfff", System.Globalization.CultureInfo.InvariantCulture) + ".mp4",
            _activeReactionEnhancement is { Enabled: true, HasVisibleEffect: true }
                ? _activeReactionEnhancement
                : null);

        ReactionRecordingStatus = "Abrindo a câmera ou entrada de vídeo para gravar o comentário...";
        IsRecordingReaction = true;
        LiveReactionPreview.SourceName = SelectedReactionVideoSource.Name;
        LiveReactionPreview.IsVisible = true;
        LiveReactionPreview.IsSelected = true;
        OnPropertyChanged(nameof(IsLiveReactionPreviewVisible));

        try
        {
            _activeReactionRecordingSession = await _liveReactionService.StartAsync(request, CancellationToken.None).ConfigureAwait(true);
            // A non-empty AudioSourceName means audio is recording. No audio requested means a
            // silent recording was intended. Otherwise the chosen microphone failed to open.
            ReactionRecordingStatus = !string.IsNullOrWhiteSpace(_activeReactionRecordingSession.AudioSourceName)
                ? "Gravando com áudio. Arraste a janelinha no vídeo para posicionar; use a alça no canto para mudar o tamanho."
                : selectedAudioSource is null
                    ? "Gravando sem áudio. Arraste a janelinha no vídeo para posicionar; use a alça no canto para mudar o tamanho."
                    : "O vídeo abriu, mas o microfone selecionado não abriu. Gravando sem áudio. Arraste a janelinha no vídeo para posicionar.";
            StatusMessage = "Comentário com vídeo em gravação.";
            // Playback is requested only after the session has started, so the timeline runs while
            // the comment is recorded.
            PlayRequested?.Invoke(this, EventArgs.Empty);
        }
        catch
        {
            _activeReactionRecordingSession = null;
            IsRecordingReaction = false;
            LiveReactionPreview.IsVisible = false;
            LiveReactionPreview.IsSelected = false;
            LiveReactionPreviewFrame = null;
            OnPropertyChanged(nameof(IsLiveReactionPreviewVisible));
            RefreshCommands();
            throw;
        }
    }

    /// <summary>
    /// Without a recording session, this cancels the preview instead. Otherwise it stops the
    /// session, clears the recording state and pauses playback. A result counts as valid only when
    /// it succeeded, has a non-empty path and that file exists. A valid result becomes a clip at
    /// the captured start time.
    /// </summary>
    private async Task StopReactionRecordingAsync()
    {
        var session = _activeReactionRecordingSession;
        if (session is null)
        {
            await CancelReactionCameraPreviewAsync().ConfigureAwait(true);
            IsRecordingReaction = false;
            return;
        }

        ReactionRecordingStatus = "Finalizando o comentário e colocando no vídeo...";
        // If StopAsync throws, the method exits here, and the session field and recording flag
        // keep their current values.
        var result = await _liveReactionService.StopAsync(session, CancellationToken.None).ConfigureAwait(true);
        _activeReactionRecordingSession = null;
        IsRecordingReaction = false;
        PauseRequested?.Invoke(this, EventArgs.Empty);

        if (!result.Success || string.IsNullOrWhiteSpace(result.OutputPath) || !System.IO.File.Exists(result.OutputPath))
        {
            LiveReactionPreview.IsVisible = false;
            LiveReactionPreview.IsSelected = false;
            LiveReactionPreviewFrame = null;
            OnPropertyChanged(nameof(IsLiveReactionPreviewVisible));
            ReactionRecordingStatus = result.Message;
            StatusMessage = "O comentário com vídeo não foi adicionado porque a gravação não gerou um arquivo válido.";
            RefreshCommands();
            return;
        }

        // The snapshot is taken before the clip is added, so an undo removes the clip.
        SaveUndoSnapshot();
        var reactionClip = AddReactionClipFromFile(
            result.OutputPath,
            session.StartedAt,
            _activeReactionRecordingStartSeconds,
            result.Duration,
            !string.IsNullOrWhiteSpace(session.AudioSourceName));

        // The position and size of the live preview are copied to the new clip before the preview
        // is hidden.
        LiveReactionPreview.CopyTo(reactionClip);
        LiveReactionPreview.IsVisible = false;
        LiveReactionPreview.IsSelected = false;
        LiveReactionPreviewFrame = null;
        OnPropertyChanged(nameof(IsLiveReactionPreviewVisible));
        SelectedReactionClip = reactionClip;
        ReactionRecordingStatus = "Comentário com vídeo gravado e colocado no vídeo. Você ainda pode arrastar a janelinha para ajustar.";
        StatusMessage = "Comentário com vídeo adicionado ao vídeo.";
        OnProjectChanged();
        RefreshCommands();
    }
}
