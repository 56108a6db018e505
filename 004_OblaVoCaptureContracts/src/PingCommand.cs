namespace OblaVo.Capture.Contracts;

public sealed record PingCommand : CaptureCommand;
