/*
 * Reports a completed still capture and links it to its command through CommandId. The image comes
 * as an output path, inline JPEG text, or both, and either may be null.
 */
namespace OblaVo.Capture.Contracts;

public sealed record PhotoCapturedEvent : CaptureEvent
{
    public required string CommandId { get; init; }

    public int Width { get; init; }

    public int Height { get; init; }

    public int ByteLength { get; init; }

    public string? OutputPath { get; init; }

    public string? JpegBase64 { get; init; }

    public bool MetadataWritten { get; init; }
}
