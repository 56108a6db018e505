/*
 * Defines the abstract base shared by every capture event and registers each concrete event record
 * under its own class name. System.Text.Json can then write and read these records polymorphically
 * through the base type.
 */
using System.Text.Json.Serialization;

namespace OblaVo.Capture.Contracts;

/// <summary>
/// Each discriminator string equals its type's name, so renaming a class changes the value written
/// to JSON. Payloads that carry the old name will then no longer deserialize.
/// </summary>
[JsonDerivedType(typeof(SessionReadyEvent), nameof(SessionReadyEvent))]
[JsonDerivedType(typeof(PreviewStateEvent), nameof(PreviewStateEvent))]
[JsonDerivedType(typeof(PreviewFrameEvent), nameof(PreviewFrameEvent))]
[JsonDerivedType(typeof(PhotoCapturedEvent), nameof(PhotoCapturedEvent))]
[JsonDerivedType(typeof(RecordingSegmentEvent), nameof(RecordingSegmentEvent))]
[JsonDerivedType(typeof(HardwareCapabilityEvent), nameof(HardwareCapabilityEvent))]
[JsonDerivedType(typeof(ExposureReadinessEvent), nameof(ExposureReadinessEvent))]
[JsonDerivedType(typeof(CaptureErrorEvent), nameof(CaptureErrorEvent))]
[JsonDerivedType(typeof(OperationAccepted), nameof(OperationAccepted))]
[JsonDerivedType(typeof(OperationRejected), nameof(OperationRejected))]
public abstract record CaptureEvent
{
    /// <summary>
    /// Object initializers must set this value, and System.Text.Json rejects JSON that lacks it.
    /// </summary>
    public required string EventId { get; init; }
    public long? CorrelationSequence { get; init; }
    public DateTimeOffset Timestamp { get; init; }
}
