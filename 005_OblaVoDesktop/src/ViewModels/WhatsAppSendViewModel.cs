/*
 * Backs the WhatsApp send window. The constructor plans the initial files through the service,
 * preselects attachment options and fills the caption from the caller or the first template. A
 * contact picked in the status panel is copied into the phone and name fields. SendAsync refuses
 * while any file failed planning; otherwise it gathers file and attachment paths without
 * duplicates, resolves or saves the recipient, and reports progress in Message. IsSending and
 * every command's CanExecute depend on _sending, and cancelling goes through it.
 */
using System.Collections.ObjectModel;
using OblaVo.Desktop.Infrastructure;
using OblaVo.Desktop.Services;
using OblaVo.Desktop.Services.WhatsApp;

namespace OblaVo.Desktop.ViewModels;

/// <summary>
/// View model of the send window: the files to send (each planned by the service), the optional
/// attachments, the message built from a template, the recipient and the send with its progress.
/// </summary>
public sealed class WhatsAppSendViewModel : ObservableObject, IDisposable
{
    private readonly IWhatsAppUiService _service;
    private readonly IUserDialogService _dialogService;
    private readonly IFilePickerService _filePicker;
    private readonly WhatsAppMessageContext _context;
    /// <summary>
    /// Holds a value only while a send runs.
    /// </summary>
    private CancellationTokenSource? _sending;
    private WhatsAppMessageTemplate? _selectedTemplate;
    private WhatsAppSendFileItem? _selectedFile;
    private string _caption;
    private string _phone;
    private string _recipientName;
    private string _message = string.Empty;
    /// <summary>
    /// Set once by Dispose; SendCommand's CanExecute checks it.
    /// </summary>
    private bool _isDisposed;

    public WhatsAppSendViewModel(
        IWhatsAppUiService service,
        IUserDialogService dialogService,
        IFilePickerService filePicker,
        IEnumerable<string>? files,
        string? caption,
        string? phone,
        string? name,
        WhatsAppMessageContext? context,
        IReadOnlyList<WhatsAppSendAttachmentOption>? attachments,
        WhatsAppMessageTemplateStore? templateStore)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        _filePicker = filePicker ?? throw new ArgumentNullException(nameof(filePicker));
        _context = context ?? new WhatsAppMessageContext();
        _phone = phone ?? string.Empty;
        _recipientName = name ?? string.Empty;
        Status = new WhatsAppStatusViewModel(service, dialogService);
        // The window picks saved contacts through the status panel's selection.
        Status.PropertyChanged += OnStatusPropertyChanged;
        Attachments = attachments ?? [];
        // An option starts included only when it is both marked and available.
        foreach (var option in Attachments) option.Incluir = option.Marcado && option.Disponivel;
        var store = templateStore ?? WhatsAppMessageTemplateStore.CreateDefault();
        store.Load();
        // Built-in templates come before the saved ones, so index 0 is the first built-in
        // template.
        Templates = [.. WhatsAppMessageTemplates.Padrao, .. store.Templates];
        // Files go through AddFile, so duplicates are dropped and files that cannot be planned are
        // listed with their error.
        foreach (var file in files ?? []) AddFile(file);
        // Without a text from the caller, the default template is filled with the procedure's data.
        _caption = caption ?? (context is null ? string.Empty : WhatsAppMessageTemplates.Aplicar(Templates[0].Texto, _context));

        AddFilesCommand = new AsyncRelayCommand(AddFilesAsync, () => !IsSending);
        // CanExecute guarantees a selected entry before this removal runs.
        RemoveFileCommand = new RelayCommand(() => Files.Remove(SelectedFile!), () => !IsSending && SelectedFile is not null);
        SendCommand = new AsyncRelayCommand(SendAsync, () => !IsSending && !_isDisposed);
        // Only signals the token; the handlers in SendAsync reset the state afterwards.
        CancelCommand = new RelayCommand(() => _sending?.Cancel(), () => IsSending);
    }

    public WhatsAppStatusViewModel Status { get; }

    public ObservableCollection<WhatsAppSendFileItem> Files { get; } = [];

    public IReadOnlyList<WhatsAppSendAttachmentOption> Attachments { get; }

    public IReadOnlyList<WhatsAppMessageTemplate> Templates { get; }

    public string AjudaDosCampos => WhatsAppMessageTemplates.AjudaDosCampos;

    public WhatsAppMessageTemplate? SelectedTemplate
    {
        get => _selectedTemplate;
        set
        {
            // Choosing a template replaces any typed caption, while clearing the selection keeps
            // the text.
            if (SetProperty(ref _selectedTemplate, value) && value is not null)
                Caption = WhatsAppMessageTemplates.Aplicar(value.Texto, _context);
        }
    }

    public string Caption
    {
        get => _caption;
        set => SetProperty(ref _caption, value);
    }

    public WhatsAppSendFileItem? SelectedFile
    {
        get => _selectedFile;
        set
        {
            // Remove is enabled only while an entry is selected, so its state is refreshed on
            // every change.
            if (SetProperty(ref _selectedFile, value)) RemoveFileCommand.NotifyCanExecuteChanged();
        }
    }

    public string Phone
    {
        get => _phone;
        set => SetProperty(ref _phone, value);
    }

    public string RecipientName
    {
        get => _recipientName;
        set => SetProperty(ref _recipientName, value);
    }

    public bool IsSending => _sending is not null;

    /// <summary>Progress of the send, then its outcome.</summary>
    public string Message
    {
        get => _message;
        private set => SetProperty(ref _message, value);
    }

    public AsyncRelayCommand AddFilesCommand { get; }
    public RelayCommand RemoveFileCommand { get; }
    public AsyncRelayCommand SendCommand { get; }
    public RelayCommand CancelCommand { get; }

    private void AddFile(string path)
    {
        // Paths are compared ignoring case, so "C:\a.mp4" and "c:\A.MP4" give one entry.
        if (Files.Any(item => string.Equals(item.FilePath, path, StringComparison.OrdinalIgnoreCase))) return;
        try
        {
            var plan = _service.PlanFile(path);
            Files.Add(new WhatsAppSendFileItem
            {
                FilePath = plan.FilePath,
                FileName = plan.FileName,
                KindText = WhatsAppMediaPolicy.DescribeKind(plan.Kind),
                SizeText = WhatsAppMediaPolicy.FormatBytes(plan.SizeBytes),
                PlanText = plan.Summary,
                NeedsCompression = plan.NeedsCompression,
            });
        }
        catch (WhatsAppEngineException exception)
        {
            // The file stays in the list with the error message, so the user can see why and
            // remove it before sending.
            Files.Add(new WhatsAppSendFileItem
            {
                FilePath = path,
                FileName = Path.GetFileName(path),
                KindText = WhatsAppMediaPolicy.DescribeKind(WhatsAppMediaPolicy.Classify(path)),
                SizeText = string.Empty,
                PlanText = string.Empty,
                ErrorText = exception.Message,
            });
        }
    }

    private Task AddFilesAsync()
    {
        foreach (var file in _filePicker.SelectSendableFiles("Arquivos para enviar pelo WhatsApp")) AddFile(file);
        return Task.CompletedTask;
    }

    private async Task SendAsync()
    {
        // A single entry with an error blocks the whole send.
        if (Files.Any(item => item.HasError))
        {
            _dialogService.ShowError("Remova da lista os arquivos que não podem ser enviados.", "WhatsApp");
            return;
        }

        // The token source is created before NotifyCommands, so IsSending is already true and the
        // commands disable.
        _sending = new CancellationTokenSource();
        NotifyCommands();
        try
        {
            var paths = Files.Select(item => item.FilePath).ToList();
            foreach (var option in Attachments.Where(option => option.Incluir))
            {
                // The included list is rebuilt on each send. It uses the fixed files when there
                // are any or when no generator exists; otherwise it uses the generator's output.
                option.Incluidos.Clear();
                option.Incluidos.AddRange(option.Arquivos.Count > 0 || option.GerarAsync is null ? option.Arquivos : await option.GerarAsync().ConfigureAwait(true));
                option.Detalhe = option.Incluidos.Count == 0 ? "Nada a anexar." : $"{option.Incluidos.Count} arquivo(s).";
                // Paths already in the list are skipped, ignoring case.
                paths.AddRange(option.Incluidos.Where(path => !paths.Contains(path, StringComparer.OrdinalIgnoreCase)));
            }

            // The typed number wins over the picked entry, and is kept in the recipient book.
            var recipient = Status.SelectedRecipient is { } picked && WhatsAppMediaPolicy.NormalizePhone(Phone) == picked.Phone
                ? picked
                : _service.SaveRecipient(RecipientName, Phone, string.Empty);
            var request = new WhatsAppSendRequest { Recipient = recipient, FilePaths = paths, Caption = Caption, VideoLimitBytes = _service.VideoLimitBytes };
            // Progress<T> created here posts each report to the UI thread. Phase "Enviando" with
            // file "a.mp4", file 2 of 3 at 45.4 gives "Enviando a.mp4 (2/3) 45%"; a report without
            // a file name shows only the phase.
            var progress = new Progress<WhatsAppSendProgress>(step =>
                Message = string.IsNullOrEmpty(step.FileName) ? step.Phase : $"{step.Phase} {step.FileName} ({step.FileIndex}/{step.FileCount}) {step.Percent:0}%");
            var result = await _service.SendAsync(request, progress, _sending.Token).ConfigureAwait(true);
            // Only failed files are listed, one per line, and they are appended to the summary in
            // the error dialog.
            var failures = string.Join(Environment.NewLine, result.Files.Where(file => !file.Success).Select(file => $"{file.FileName}: {file.Message}"));
            if (result.Success) _dialogService.ShowInformation(result.Summary, "WhatsApp");
            else _dialogService.ShowError(result.Summary + Environment.NewLine + failures, "WhatsApp");
            Message = result.Summary;
        }
        catch (WhatsAppEngineException exception)
        {
            Message = exception.Message;
            _dialogService.ShowError(exception.Message, "WhatsApp");
        }
        catch (OperationCanceledException)
        {
            // OperationCanceledException also covers TaskCanceledException; a cancelled send shows
            // only a status line and no dialog.
            Message = "Envio cancelado.";
        }
        finally
        {
            // Runs on every outcome, so the commands are re-enabled even after an exception not
            // caught above.
            _sending.Dispose();
            _sending = null;
            NotifyCommands();
        }
    }

    private void NotifyCommands()
    {
        OnPropertyChanged(nameof(IsSending));
        AddFilesCommand.NotifyCanExecuteChanged();
        RemoveFileCommand.NotifyCanExecuteChanged();
        SendCommand.NotifyCanExecuteChanged();
        CancelCommand.NotifyCanExecuteChanged();
    }

    private void OnStatusPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only a newly selected, non-null contact is copied, so clearing the selection leaves the
        // typed fields as they are.
        if (e.PropertyName != nameof(WhatsAppStatusViewModel.SelectedRecipient) || Status.SelectedRecipient is not { } picked) return;
        Phone = picked.Phone;
        RecipientName = picked.Name;
    }

    public void Dispose()
    {
        // A second call does nothing. The first call cancels any running send and detaches from
        // the status panel before disposing it.
        if (_isDisposed) return;
        _isDisposed = true;
        _sending?.Cancel();
        Status.PropertyChanged -= OnStatusPropertyChanged;
        Status.Dispose();
    }
}
