using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

/// <summary>
/// Virtual camera service used while the OblaVo virtual camera driver (the native DLL that the
/// setup program registers) is not part of this build: the camera reports itself not installed
/// and a start is refused with that message.
/// </summary>
internal sealed class DisabledOblaVoVirtualCameraService : IOblaVoVirtualCameraService
{
    private const string NotInstalledMessage = "A câmera virtual OblaVo não está instalada neste computador.";

    public static DisabledOblaVoVirtualCameraService Instance { get; } = new();

    private DisabledOblaVoVirtualCameraService()
    {
    }

    public Task<OblaVoVirtualCameraStatus> GetStatusAsync(CancellationToken cancellationToken)
        => Task.FromResult(new OblaVoVirtualCameraStatus(
            OblaVoVirtualCameraAvailability.NotInstalled,
            string.Empty,
            NotInstalledMessage,
            "Use a tela limpa da transmissão e compartilhe essa janela na reunião.",
            string.Empty,
            false,
            []));

    public Task<OblaVoVirtualCameraSession> StartAsync(OblaVoVirtualCameraStartRequest request, CancellationToken cancellationToken)
        => Task.FromException<OblaVoVirtualCameraSession>(new InvalidOperationException(NotInstalledMessage));

    public Task<OblaVoVirtualCameraFrameResult> PublishPreviewFrameAsync(OblaVoVirtualCameraSession session, PreviewFrameEventArgs frame, CancellationToken cancellationToken)
        => Task.FromResult(new OblaVoVirtualCameraFrameResult(false, false, 0, NotInstalledMessage));

    public Task StopAsync(OblaVoVirtualCameraSession session, CancellationToken cancellationToken)
        => Task.CompletedTask;
}
