namespace OblaVo.Capture.Contracts;

public sealed record ShutdownCommand : CaptureCommand;
