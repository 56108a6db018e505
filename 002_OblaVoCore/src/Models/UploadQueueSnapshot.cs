/*
 * Immutable record of upload queue counts, one per state. Every count must be set at construction,
 * while ProcedureId may be left null.
 */
namespace OblaVo.Core.Models;

public sealed record UploadQueueSnapshot
{
	public long? ProcedureId { get; init; }

	public required int Total { get; init; }

	public required int PreparingHash { get; init; }

	public required int Pending { get; init; }

	public required int Uploading { get; init; }

	public required int RetryScheduled { get; init; }

	public required int Succeeded { get; init; }

	public required int Failed { get; init; }

	public required int WaitingForDeletion { get; init; }

	public required int Deleted { get; init; }
}
