/*
 * Defines the contract the desktop UI uses to drive capture. Through it the UI lists video and
 * audio devices, starts and stops a preview on one device, and records or takes a still tied to an
 * optional procedure id. It learns about changes through StateChanged and PreviewFrameReceived,
 * and CurrentState exposes the latest state. Several members have default bodies, so
 * implementations may leave them out. GetVideoSourcesAsync and StartLivePreviewAsync forward to
 * GetVideoDevicesAsync and StartPreviewAsync. The three camera-image-settings methods return a
 * fixed snapshot with device index 0, no controls and a Portuguese message, without touching any
 * device.
 */
using OblaVo.Capture.Contracts;
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

public interface ICaptureUiService
{
    CaptureUiState CurrentState { get; }

    event EventHandler<CaptureStateChangedEventArgs>? StateChanged;
    event EventHandler<PreviewFrameEventArgs>? PreviewFrameReceived;

    Task<IReadOnlyList<CaptureDeviceOption>> GetVideoDevicesAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AudioDeviceOption>> GetAudioDevicesAsync(CancellationToken cancellationToken = default);

    Task StartPreviewAsync(string deviceId, CancellationToken cancellationToken = default);
    Task StopPreviewAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The procedure id is nullable, so a recording can be requested with no procedure attached;
    /// CaptureImageAsync takes the same optional id.
    /// </summary>
    Task StartRecordingAsync(long? procedureId, CancellationToken cancellationToken = default);
    Task StopRecordingAsync(CancellationToken cancellationToken = default);
    Task CaptureImageAsync(long? procedureId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<CaptureDeviceOption>> GetVideoSourcesAsync(CancellationToken cancellationToken = default) => GetVideoDevicesAsync(cancellationToken);
    Task<CameraImageSettingsSnapshot> GetCameraImageSettingsAsync(string deviceId, CancellationToken cancellationToken = default)
    {
        // The method is not async, so an already cancelled token throws right away instead of
        // producing a faulted task.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new CameraImageSettingsSnapshot { DeviceIndex = 0, DeviceName = string.Empty, Controls = Array.Empty<CameraImageControlInfo>(), CurrentValues = new CameraImageAdjustmentValues(), AppliedValues = new CameraImageAdjustmentValues(), Message = "Este serviço de captura não informou ajustes de imagem." });
    }
    Task<CameraImageSettingsSnapshot> ApplyCameraImageSettingsAsync(string deviceId, CameraImageAdjustmentValues adjustments, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The requested adjustments are echoed back as both current and applied values, or fresh
        // defaults when null. Callers therefore see their own input, although nothing reached a
        // device.
        return Task.FromResult(new CameraImageSettingsSnapshot { DeviceIndex = 0, DeviceName = string.Empty, Controls = Array.Empty<CameraImageControlInfo>(), CurrentValues = adjustments ?? new CameraImageAdjustmentValues(), AppliedValues = adjustments ?? new CameraImageAdjustmentValues(), Message = "Este serviço de captura não informou ajustes de imagem." });
    }
    /// <summary>
    /// This default ignores the owner window handle, and its message reports that no native driver
    /// dialog was opened.
    /// </summary>
    Task<CameraImageSettingsSnapshot> ShowCameraDriverSettingsAsync(string deviceId, long ownerWindowHandle, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new CameraImageSettingsSnapshot { DeviceIndex = 0, DeviceName = string.Empty, Controls = Array.Empty<CameraImageControlInfo>(), CurrentValues = new CameraImageAdjustmentValues(), AppliedValues = new CameraImageAdjustmentValues(), Message = "Este serviço de captura não abriu ajustes nativos do driver." });
    }
    Task StartLivePreviewAsync(string deviceId, CancellationToken cancellationToken = default) => StartPreviewAsync(deviceId, cancellationToken);
}
