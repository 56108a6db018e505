/*
 * Event payload carrying a capture UI state snapshot that is fixed at construction.
 */
namespace OblaVo.Desktop.Models;

public sealed class CaptureStateChangedEventArgs : EventArgs
{
    public CaptureStateChangedEventArgs(CaptureUiState state)
        => State = state;

    public CaptureUiState State { get; }
}
