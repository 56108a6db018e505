/*
 * Two interfaces cover user interaction: one for messages and yes/no confirmation, the other for
 * folder, media and file pickers that return a path or null. Default members give the
 * update-progress dialog, multi-file picker and filtered pickers fallbacks, so implementers may
 * omit them.
 */
namespace OblaVo.Desktop.Services;

public interface IUserDialogService
{
    void ShowInformation(string message, string title = "OblaVo");

    void ShowError(string message, string title = "OblaVo");

    bool Confirm(string message, string title = "OblaVo");

    /// <summary>
    /// Callers need a null check, because implementations that don't override this provide no
    /// progress dialog.
    /// </summary>
    IUpdateProgressDialog? ShowUpdateProgress(string title, string initialMessage)
        => null;
}

public interface IFilePickerService
{
    string? SelectFolder(string title, string? initialDirectory = null);

    string? SelectImage(string title, string? initialDirectory = null);

    string? SelectVideo(string title, string? initialDirectory = null);

    string? SelectAudio(string title, string? initialDirectory = null);

    string? SelectSaveVideo(string title, string suggestedFileName, string? initialDirectory = null);

    /// <summary>
    /// The fallback returns an empty array rather than null.
    /// </summary>
    IReadOnlyList<string> SelectSendableFiles(string title, string? initialDirectory = null)
        => Array.Empty<string>();

    string? SelectFile(string title, string filter, string? initialDirectory = null) => null;

    string? SelectSaveFile(string title, string suggestedFileName, string filter, string defaultExtension, string? initialDirectory = null) => null;
}
