/*
 * Opens the standard Windows dialogs for choosing a folder, single media files, several sendable
 * files, and save destinations. Each method builds a new modal dialog, shows it, and returns the
 * chosen path only when ShowDialog returns true. When the user cancels, single-choice methods
 * return null and the multi-file method returns an empty array. A null initial directory is passed
 * as an empty string, which leaves the starting folder to the dialog's defaults.
 */
using OblaVo.Desktop;
using Microsoft.Win32;

namespace OblaVo.Desktop.Services;

/// <summary>Implementação Windows de seleção de imagem ou vídeo.</summary>
internal sealed class WindowsFilePickerService : IFilePickerService
{
    /// <summary>Solicita uma seleção ao usuário.</summary>
    /// <param name="title">Título da caixa.</param>
    /// <param name="initialDirectory">Pasta inicial opcional.</param>
    /// <returns>Caminho escolhido ou nulo.</returns>
    public string? SelectFolder(string title, string? initialDirectory = null)
    {
        // A folder dialog, unlike the file dialogs below, has no filter or existence check.
        var dialog = new OpenFolderDialog
        {
            Title = title,
            InitialDirectory = initialDirectory ?? string.Empty,
            Multiselect = false
        };

        // ShowDialog returns a nullable bool; comparing it with true treats both cancel and close
        // as no choice.
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }

    /// <inheritdoc />
    public string? SelectImage(string title, string? initialDirectory = null)
    {
        // Filter entries are label|patterns pairs; the trailing "all files" entry lets the user
        // pick any file, so callers cannot rely on the extension of the returned path.
        var dialog = new OpenFileDialog
        {
            Title = title,
            InitialDirectory = initialDirectory ?? string.Empty,
            Filter = "Imagens|*.png;*.jpg;*.jpeg;*.bmp|Todos os arquivos|*.*",
            Multiselect = false,
            CheckFileExists = true
        };

        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <inheritdoc />
    public string? SelectVideo(string title, string? initialDirectory = null)
    {
        // Same pattern as the image picker, with the list of video extensions.
        var dialog = new OpenFileDialog
        {
            Title = title,
            InitialDirectory = initialDirectory ?? string.Empty,
            Filter = "Vídeos|*.mp4;*.mov;*.m4v;*.avi;*.mkv;*.wmv|Todos os arquivos|*.*",
            Multiselect = false,
            CheckFileExists = true
        };

        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <inheritdoc />
    public string? SelectAudio(string title, string? initialDirectory = null)
    {
        // Same pattern again, with the list of audio extensions.
        var dialog = new OpenFileDialog
        {
            Title = title,
            InitialDirectory = initialDirectory ?? string.Empty,
            Filter = "Áudios|*.mp3;*.wav;*.m4a;*.aac;*.wma;*.flac;*.ogg|Todos os arquivos|*.*",
            Multiselect = false,
            CheckFileExists = true
        };

        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <inheritdoc />
    public string? SelectSaveVideo(string title, string suggestedFileName, string? initialDirectory = null)
    {
        // With AddExtension and DefaultExt, a typed name without an extension receives ".mp4";
        // OverwritePrompt asks before the user chooses an existing file. The dialog only returns a
        // path and creates no file.
        var dialog = new SaveFileDialog
        {
            Title = title,
            InitialDirectory = initialDirectory ?? string.Empty,
            FileName = suggestedFileName,
            DefaultExt = ".mp4",
            Filter = "MP4|*.mp4",
            AddExtension = true,
            OverwritePrompt = true
        };

        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <inheritdoc />
    public IReadOnlyList<string> SelectSendableFiles(string title, string? initialDirectory = null)
    {
        // The first filter entry combines all the categories below it, so the dialog opens showing
        // every supported type at once; the later entries narrow to one category.
        var dialog = new OpenFileDialog
        {
            Title = title,
            InitialDirectory = initialDirectory ?? string.Empty,
            Filter = "Laudos, imagens, vídeos e DICOM|" +
                "*.pdf;*.docx;*.doc;*.xlsx;*.pptx;*.txt;*.rtf;" +
                "*.png;*.jpg;*.jpeg;*.bmp;*.webp;*.gif;" +
                "*.mp4;*.mov;*.m4v;*.avi;*.mkv;*.wmv;*.webm;*.3gp;" +
                "*.dcm;*.dicom;*.ima|" +
                "Laudos e documentos|*.pdf;*.docx;*.doc;*.xlsx;*.pptx;*.txt;*.rtf|" +
                "Imagens|*.png;*.jpg;*.jpeg;*.bmp;*.webp;*.gif|" +
                "Vídeos|*.mp4;*.mov;*.m4v;*.avi;*.mkv;*.wmv;*.webm;*.3gp|" +
                "Imagens médicas (DICOM)|*.dcm;*.dicom;*.ima|" +
                "Todos os arquivos|*.*",
            Multiselect = true,
            CheckFileExists = true
        };

        // FileNames holds full paths in the user's selection; when cancelled, the method returns
        // an empty array rather than null, so callers can iterate without a null check.
        return dialog.ShowDialog() == true
            ? dialog.FileNames
            : Array.Empty<string>();
    }


    /// <summary>Solicita um arquivo com filtro explícito.</summary>
    public string? SelectFile(string title, string filter, string? initialDirectory = null)
    {
        // The caller's filter must follow the same label|pattern pair format; a malformed string
        // makes the Filter setter throw ArgumentException.
        var dialog = new OpenFileDialog
        {
            Title = title,
            InitialDirectory = initialDirectory ?? string.Empty,
            Filter = filter,
            Multiselect = false,
            CheckFileExists = true
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>Escolhe um destino de gravação com filtro explícito.</summary>
    public string? SelectSaveFile(string title, string suggestedFileName, string filter, string defaultExtension, string? initialDirectory = null)
    {
        // The caller supplies both the filter and the default extension; AddExtension appends that
        // extension when the typed name has none.
        var dialog = new SaveFileDialog
        {
            Title = title,
            InitialDirectory = initialDirectory ?? string.Empty,
            FileName = suggestedFileName, DefaultExt = defaultExtension,
            Filter = filter, AddExtension = true, OverwritePrompt = true
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }
}
