/*
 * StartAsync returns the session object that PublishPreviewFrameAsync and StopAsync then take, so
 * frames can be published only between a start and its stop. GetStatusAsync needs no session.
 */
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

public interface IOblaVoVirtualCameraService
{
    Task<OblaVoVirtualCameraStatus> GetStatusAsync(CancellationToken cancellationToken);

    Task<OblaVoVirtualCameraSession> StartAsync(OblaVoVirtualCameraStartRequest request, CancellationToken cancellationToken);

    Task<OblaVoVirtualCameraFrameResult> PublishPreviewFrameAsync(
        OblaVoVirtualCameraSession session,
        PreviewFrameEventArgs frame,
        CancellationToken cancellationToken);

    Task StopAsync(OblaVoVirtualCameraSession session, CancellationToken cancellationToken);
}
