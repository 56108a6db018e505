/*
 * Three stop outcomes; Cancel is zero, so default(RecordingStopDecision) equals Cancel.
 */
namespace OblaVo.Desktop.Services;

public enum RecordingStopDecision
{
    Cancel,
    StopOnly,
    FinishProcedure
}
