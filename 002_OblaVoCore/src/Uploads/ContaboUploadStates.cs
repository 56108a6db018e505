/*
 * String constants for two upload status values: uploading and completed.
 */
namespace OblaVo.Core.Uploads;

public static class ContaboUploadStates
{
    public const string Uploading = "uploading";
    public const string Completed = "completed";
}
