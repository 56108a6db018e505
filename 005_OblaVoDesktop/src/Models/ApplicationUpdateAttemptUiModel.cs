/*
 * Immutable record pairing an update version and installer path with its request time.
 */
namespace OblaVo.Desktop.Models;

public sealed record ApplicationUpdateAttemptUiModel(
    string Version,
    string InstallerPath,
    DateTimeOffset RequestedUtc);
