/*
 * Loads frames from one video path at a list of double positions.
 */
namespace OblaVo.Desktop.Services;

public interface IVideoFrameStripService
{
    Task<IReadOnlyList<VideoFrameStripFrame>> LoadFramesAsync(string videoPath, IReadOnlyList<double> positions, CancellationToken cancellationToken);
}
