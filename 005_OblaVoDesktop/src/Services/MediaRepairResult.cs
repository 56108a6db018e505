/*
 * Record holding a media repair outcome: success flag, output path and message.
 */
namespace OblaVo.Desktop.Services;

public sealed record MediaRepairResult(
    bool Success,
    string OutputPath,
    string Message);
