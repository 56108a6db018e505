/*
 * There are two start/stop pairs, and each stop takes the session its start returned.
 * StopPreviewAsync returns no result, while StopAsync on a reaction session returns one. Video and
 * audio source listings share one option type, and PreviewFrameReceived delivers frames as events.
 */
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

public interface IVideoEditorLiveReactionService
{
    event EventHandler<PreviewFrameEventArgs> PreviewFrameReceived;

    Task<IReadOnlyList<VideoEditorLiveSourceOption>> GetVideoSourcesAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<VideoEditorLiveSourceOption>> GetAudioSourcesAsync(CancellationToken cancellationToken);

    Task<VideoEditorLiveReactionPreviewSession> StartPreviewAsync(VideoEditorLiveReactionPreviewStartRequest request, CancellationToken cancellationToken);

    Task StopPreviewAsync(VideoEditorLiveReactionPreviewSession session, CancellationToken cancellationToken);

    Task<VideoEditorLiveReactionSession> StartAsync(VideoEditorLiveReactionStartRequest request, CancellationToken cancellationToken);

    Task<VideoEditorLiveReactionResult> StopAsync(VideoEditorLiveReactionSession session, CancellationToken cancellationToken);
}
