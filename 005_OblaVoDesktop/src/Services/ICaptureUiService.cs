using OblaVo.Capture.Contracts;
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

public interface ICaptureUiService
{
    CaptureUiState CurrentState { get; }

    event EventHandler<CaptureStateChangedEventArgs>? StateChanged;
    event EventHandler<PreviewFrameEventArgs>? PreviewFrameReceived;

    Task<IReadOnlyList<CaptureDeviceOption>> GetVideoDevicesAsync(CancellationToken cancellationToken);
    Task<IReadOnlyList<AudioDeviceOption>> GetAudioDevicesAsync(CancellationToken cancellationToken);

    Task StartPreviewAsync(string deviceId, CancellationToken cancellationToken);
    Task StopPreviewAsync(CancellationToken cancellationToken);
    Task StartRecordingAsync(long? procedureId, CancellationToken cancellationToken);
    Task StopRecordingAsync(CancellationToken cancellationToken);
    Task CaptureImageAsync(long? procedureId, CancellationToken cancellationToken);

    /// <summary>
    /// Default treats video sources as the same list as video devices.
    /// </summary>
    Task<IReadOnlyList<CaptureDeviceOption>> GetVideoSourcesAsync(CancellationToken cancellationToken) => GetVideoDevicesAsync(cancellationToken);
    /// <summary>
    /// Default reports no adjustable controls: empty controls list, default values and a message
    /// saying so.
    /// </summary>
    Task<CameraImageSettingsSnapshot> GetCameraImageSettingsAsync(string deviceId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new CameraImageSettingsSnapshot { DeviceIndex = 0, DeviceName = string.Empty, Controls = Array.Empty<CameraImageControlInfo>(), CurrentValues = new CameraImageAdjustmentValues(), AppliedValues = new CameraImageAdjustmentValues(), Message = "Este serviço de captura não informou ajustes de imagem." });
    }
    /// <summary>
    /// Default applies nothing; it echoes the requested values back as current and applied, or
    /// defaults when they are null.
    /// </summary>
    Task<CameraImageSettingsSnapshot> ApplyCameraImageSettingsAsync(string deviceId, CameraImageAdjustmentValues adjustments, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new CameraImageSettingsSnapshot { DeviceIndex = 0, DeviceName = string.Empty, Controls = Array.Empty<CameraImageControlInfo>(), CurrentValues = adjustments ?? new CameraImageAdjustmentValues(), AppliedValues = adjustments ?? new CameraImageAdjustmentValues(), Message = "Este serviço de captura não informou ajustes de imagem." });
    }
    /// <summary>
    /// Default opens no driver dialog and returns an empty snapshot with an explanatory message.
    /// </summary>
    Task<CameraImageSettingsSnapshot> ShowCameraDriverSettingsAsync(string deviceId, long ownerWindowHandle, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new CameraImageSettingsSnapshot { DeviceIndex = 0, DeviceName = string.Empty, Controls = Array.Empty<CameraImageControlInfo>(), CurrentValues = new CameraImageAdjustmentValues(), AppliedValues = new CameraImageAdjustmentValues(), Message = "Este serviço de captura não abriu ajustes nativos do driver." });
    }
    /// <summary>
    /// Default live preview is the plain preview.
    /// </summary>
    Task StartLivePreviewAsync(string deviceId, CancellationToken cancellationToken) => StartPreviewAsync(deviceId, cancellationToken);
}
