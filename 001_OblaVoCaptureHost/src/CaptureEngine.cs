using OblaVo.Capture.Contracts;

namespace OblaVo.CaptureHost;

internal sealed record EngineCommandResult(
    bool Success,
    string? ErrorCode = null,
    string? Message = null,
    CameraImageSettingsSnapshot? CameraImageSettings = null,
    bool ShutdownRequested = false)
{
    public static EngineCommandResult Ok(string? message = null) => new(true, Message: message);

    public static EngineCommandResult Fail(string errorCode, string message) => new(false, errorCode, message);
}

internal sealed record CaptureEngineSnapshot
{
    public CaptureState CaptureState { get; init; }
    public long FramesCaptured { get; init; }
    public DateTimeOffset? LastFrameUtc { get; init; }
    public bool IsRecording { get; init; }
    public string? RecordingSessionId { get; init; }
    public long RecordingFramesWritten { get; init; }
    public DateTimeOffset? LastRecordingFrameUtc { get; init; }
    public long? RecordingFreeDiskBytes { get; init; }
    public RecordingStorageState RecordingStorageState { get; init; }
    public long ReadFailures { get; init; }
    public long FailuresReported { get; init; }
    public string? CurrentSegmentPath { get; init; }
}

internal sealed class CaptureEngine : IAsyncDisposable
{
    private readonly Action<CaptureEvent> _publish;

    public CaptureEngine(Action<CaptureEvent> publish)
    {
        _publish = publish;
    }

    public Task<EngineCommandResult> ExecuteAsync(CaptureCommand command, CancellationToken cancellationToken) =>
        Task.FromResult(command switch
        {
            PingCommand => EngineCommandResult.Ok(),
            ShutdownCommand => new EngineCommandResult(true, ShutdownRequested: true),
            _ => EngineCommandResult.Fail("unsupported_command", command.GetType().Name)
        });

    public CaptureEngineSnapshot GetSnapshot() => new();

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
