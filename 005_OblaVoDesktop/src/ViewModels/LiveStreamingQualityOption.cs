/*
 * Describes one live-streaming quality choice (name, label, resolution, frame rate, description)
 * and displays only its label as text.
 */
namespace OblaVo.Desktop.ViewModels;

public sealed record LiveStreamingQualityOption(
    string Name,
    string Label,
    int Width,
    int Height,
    double FramesPerSecond,
    string Description)
{
    public override string ToString() => Label;
}
