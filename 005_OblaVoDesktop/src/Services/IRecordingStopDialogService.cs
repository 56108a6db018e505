/*
 * A synchronous prompt taking two names and returning one of three stop decisions.
 */
namespace OblaVo.Desktop.Services;

public interface IRecordingStopDialogService
{
    RecordingStopDecision AskRecordingStopDecision(string patientName, string procedureName);
}
