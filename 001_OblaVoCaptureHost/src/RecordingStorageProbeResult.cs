/*
 * Free-space probe outcome: available bytes if known, native error code, timeout flag.
 */
namespace OblaVo.CaptureHost;

public sealed record RecordingStorageProbeResult(
    long? AvailableBytes,
    int? NativeErrorCode = null,
    bool QueryTimedOut = false);
