/*
 * Describes one numbered recording segment and its state. It records the file path, codec and
 * compression choices, start and optional completion times, frame and byte counts, and timing and
 * metadata flags.
 */
namespace OblaVo.Capture.Contracts;

public sealed record RecordingSegmentEvent : CaptureEvent
{
    public RecordingSegmentState State { get; init; }

    public int SegmentNumber { get; init; }

    public int Width { get; init; }

    public int Height { get; init; }

    public required string FilePath { get; init; }

    public string? Codec { get; init; }

    public string? CompressionProfile { get; init; }

    public bool CompressionFallback { get; init; }

    public DateTimeOffset StartedUtc { get; init; }

    /// <summary>
    /// This is null when no completion time is set. StartedUtc cannot be null, so it defaults to
    /// DateTimeOffset.MinValue if it is unset.
    /// </summary>
    public DateTimeOffset? CompletedUtc { get; init; }

    public long FramesWritten { get; init; }

    public long ByteLength { get; init; }

    public bool TimingVerified { get; init; }

    public double? MediaDurationSeconds { get; init; }

    public bool MetadataWritten { get; init; }

    public string? Reason { get; init; }
}
