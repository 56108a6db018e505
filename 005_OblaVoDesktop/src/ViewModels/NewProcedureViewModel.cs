/*
 * Backs the new-procedure form. It holds every patient and procedure field as a bindable property,
 * loads the autocomplete lists and capture devices when InitializeAsync is called, and turns the
 * form into a ProcedureDraftUiModel on save. Both save commands run SaveAsync, which blocks
 * re-entry with IsSaving and validates the form. It then creates the procedure through the
 * procedure service and stores the typed professional, registry, location and health-plan values
 * in settings as future suggestions. Finally it either shows a confirmation dialog or hands the
 * new id to the capture callback. Results and failures are reported through StatusMessage and
 * StatusIsError.
 */
using System.Collections.ObjectModel;
using OblaVo.Desktop.Infrastructure;
using OblaVo.Desktop.Models;
using OblaVo.Desktop.Services;

namespace OblaVo.Desktop.ViewModels;

public sealed class NewProcedureViewModel : PageViewModel
{
    private readonly IProcedureUiService _procedureService;
    private readonly ICaptureUiService _captureService;
    private readonly ISettingsUiService _settingsService;
    private readonly IUserDialogService _dialogService;
    /// <summary>
    /// Called after a successful save-and-capture with the new procedure id, the patient name and
    /// the procedure name, in that order.
    /// </summary>
    private readonly Action<long, string, string> _openCapture;

    private DateTime? _birthDate;
    private CaptureDeviceOption? _selectedCaptureDevice;
    private bool _statusIsError;
    private bool _isSaving;

    public NewProcedureViewModel(
        IProcedureUiService procedureService,
        ICaptureUiService captureService,
        ISettingsUiService settingsService,
        IUserDialogService dialogService,
        Action<long, string, string> openCapture)
        : base("Novo procedimento", "Cadastre os dados clínicos sem perder nenhum campo do OblaVo legado.")
    {
        _procedureService = procedureService;
        _captureService = captureService;
        _settingsService = settingsService;
        _dialogService = dialogService;
        _openCapture = openCapture;
        // Both save commands are disabled while IsSaving is true. ShowUnexpectedError is passed to
        // them so that errors they report appear in the status line.
        SaveCommand = new AsyncRelayCommand(() => SaveAsync(false), () => !IsSaving, ShowUnexpectedError);
        SaveAndCaptureCommand = new AsyncRelayCommand(() => SaveAsync(true), () => !IsSaving, ShowUnexpectedError);
        // Clearing is also blocked during a save, so the fields cannot be reset while a save is
        // under way.
        ClearCommand = new RelayCommand(ResetForm, () => !IsSaving);
    }

    /// <summary>
    /// BuildDraft maps only "Masculino" to "M"; any other value becomes "F".
    /// </summary>
    public IReadOnlyList<string> SexOptions { get; } = ["Masculino", "Feminino"];

    public IReadOnlyList<string> ProcedureTypes { get; } =
        ["Cirurgia", "Exame", "Consulta", "Outros"];

    public ObservableCollection<CaptureDeviceOption> CaptureDevices { get; } = [];
    /// <summary>
    /// Filled from settings by LoadProcedureNameSuggestionsAsync, which clears each list first, so
    /// repeated loads do not duplicate entries.
    /// </summary>
    public ObservableCollection<string> ProcedureNameSuggestions { get; } = [];
    public ObservableCollection<string> ProfessionalNameSuggestions { get; } = [];
    public ObservableCollection<string> ProfessionalRegistrySuggestions { get; } = [];
    public ObservableCollection<string> LocationSuggestions { get; } = [];
    public ObservableCollection<string> HealthPlanSuggestions { get; } = [];

    public IReadOnlyList<string> RegistryTypes { get; } =
        ["CRM", "CRO", "CRMV", "RQE (especialista)", "Especialista", "Outros"];

    public AsyncRelayCommand SaveCommand { get; }

    public AsyncRelayCommand SaveAndCaptureCommand { get; }

    public RelayCommand ClearCommand { get; }

    /// <summary>
    /// Defaults to today and to the current time formatted as HH:mm; ResetForm restores the same
    /// defaults.
    /// </summary>
    private DateTime _procedureDate = DateTime.Today;
    public DateTime ProcedureDate { get => _procedureDate; set => SetProperty(ref _procedureDate, value); }
    private string _procedureTime = DateTime.Now.ToString("HH:mm");
    public string ProcedureTime { get => _procedureTime; set => SetProperty(ref _procedureTime, value); }
    private string _patientName = string.Empty;
    public string PatientName { get => _patientName; set => SetProperty(ref _patientName, value); }
    private string _email = string.Empty;
    public string Email { get => _email; set => SetProperty(ref _email, value); }
    private string _phone = string.Empty;
    public string Phone { get => _phone; set => SetProperty(ref _phone, value); }
    public DateTime? BirthDate { get => _birthDate; set => SetProperty(ref _birthDate, value); }
    private string _selectedSex = "Masculino";
    public string SelectedSex { get => _selectedSex; set => SetProperty(ref _selectedSex, value); }
    private string _height = string.Empty;
    public string Height { get => _height; set => SetProperty(ref _height, value); }
    private string _weight = string.Empty;
    public string Weight { get => _weight; set => SetProperty(ref _weight, value); }
    private string _age = string.Empty;
    public string Age { get => _age; set => SetProperty(ref _age, value); }
    private string _bloodPressure = string.Empty;
    public string BloodPressure { get => _bloodPressure; set => SetProperty(ref _bloodPressure, value); }
    private string _bodyMassIndex = string.Empty;
    public string BodyMassIndex { get => _bodyMassIndex; set => SetProperty(ref _bodyMassIndex, value); }
    private string _healthPlan = string.Empty;
    public string HealthPlan { get => _healthPlan; set => SetProperty(ref _healthPlan, value); }
    private string _patientCode = string.Empty;
    public string PatientCode { get => _patientCode; set => SetProperty(ref _patientCode, value); }
    private string _selectedProcedureType = "Cirurgia";
    public string SelectedProcedureType { get => _selectedProcedureType; set => SetProperty(ref _selectedProcedureType, value); }
    private string _procedureName = string.Empty;
    public string ProcedureName { get => _procedureName; set => SetProperty(ref _procedureName, value); }
    private string _crm = string.Empty;
    /// <summary>
    /// Holds the registry number for whichever SelectedRegistryType is chosen, and is remembered
    /// under the "profissional-registro" suggestion key.
    /// </summary>
    public string Crm { get => _crm; set => SetProperty(ref _crm, value); }
    private string _professionalName = string.Empty;
    public string ProfessionalName
    {
        get => _professionalName;
        set
        {
            if (SetProperty(ref _professionalName, value))
            {
                OnPropertyChanged(nameof(RegistryFieldLabel));
            }
        }
    }
    private string _selectedRegistryType = "CRM";
    /// <summary>
    /// A null or blank value is stored as "CRM". Each actual change is written to settings at once
    /// without being awaited, so a failure there only shows in the status line.
    /// </summary>
    public string SelectedRegistryType
    {
        get => _selectedRegistryType;
        set
        {
            if (SetProperty(ref _selectedRegistryType, string.IsNullOrWhiteSpace(value) ? "CRM" : value))
            {
                OnPropertyChanged(nameof(RegistryFieldLabel));
                _ = PersistRegistryTypeAsync();
            }
        }
    }
    /// <summary>
    /// For example, with "CRO" selected the label reads "REGISTRO (CRO) — OPCIONAL".
    /// </summary>
    public string RegistryFieldLabel =>
        "REGISTRO (" + (string.IsNullOrWhiteSpace(_selectedRegistryType) ? "CRM" : _selectedRegistryType) + ") — OPCIONAL";
    private string _location = string.Empty;
    public string Location { get => _location; set => SetProperty(ref _location, value); }
    private string _reportCode = string.Empty;
    public string ReportCode { get => _reportCode; set => SetProperty(ref _reportCode, value); }
    private string _attendanceCode = string.Empty;
    public string AttendanceCode { get => _attendanceCode; set => SetProperty(ref _attendanceCode, value); }
    private string _observations = string.Empty;
    public string Observations { get => _observations; set => SetProperty(ref _observations, value); }
    public CaptureDeviceOption? SelectedCaptureDevice
    {
        get => _selectedCaptureDevice;
        set => SetProperty(ref _selectedCaptureDevice, value);
    }

    private string _statusMessage = string.Empty;

    /// <summary>
    /// Each change of message is also written to the log; setting the same text twice logs it once.
    /// </summary>
    public string StatusMessage
    {
        get => _statusMessage;
        private set
        {
            if (SetProperty(ref _statusMessage, value))
            {
                OblaVoLog.Info("Novo procedimento", value);
            }
        }
    }

    public bool StatusIsError
    {
        get => _statusIsError;
        private set => SetProperty(ref _statusIsError, value);
    }

    /// <summary>
    /// Changing this refreshes the enabled state of all three commands, which is what disables the
    /// buttons during a save.
    /// </summary>
    public bool IsSaving
    {
        get => _isSaving;
        private set
        {
            if (SetProperty(ref _isSaving, value))
            {
                SaveCommand.NotifyCanExecuteChanged();
                SaveAndCaptureCommand.NotifyCanExecuteChanged();
                ClearCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Suggestions load first, then devices. ConfigureAwait(true) resumes on the captured context,
    /// where the bound collections are edited. Errors from loading settings are not caught here and
    /// reach the caller, while device errors become a status message.
    /// </summary>
    public async Task InitializeAsync()
    {
        await LoadProcedureNameSuggestionsAsync().ConfigureAwait(true);
        await RefreshCaptureDevicesAsync().ConfigureAwait(true);
    }

    private async Task LoadProcedureNameSuggestionsAsync()
    {
        var settings = await _settingsService.LoadAsync(CancellationToken.None).ConfigureAwait(true);
        ProcedureNameSuggestions.Clear();

        foreach (var name in ProcedureNameCatalog.Parse(settings.ProcedureNames))
        {
            ProcedureNameSuggestions.Add(name);
        }

        PreencherSugestoes(ProfessionalNameSuggestions, settings, "profissional-nome");
        PreencherSugestoes(ProfessionalRegistrySuggestions, settings, "profissional-registro");
        PreencherSugestoes(LocationSuggestions, settings, "procedimento-local");
        PreencherSugestoes(HealthPlanSuggestions, settings, "procedimento-convenio");
        // The loaded type is assigned through the property setter, so when it differs from the
        // current value it is also saved back to settings.
        SelectedRegistryType = string.IsNullOrWhiteSpace(settings.ProfessionalRegistryType) ? "CRM" : settings.ProfessionalRegistryType;
        // A name the user has already typed is kept; otherwise the saved default professional name
        // fills the field.
        ProfessionalName = string.IsNullOrWhiteSpace(ProfessionalName) ? settings.ProfessionalName : ProfessionalName;
    }

    private static void PreencherSugestoes(ObservableCollection<string> destino, DesktopSettingsUiModel settings, string campo)
    {
        destino.Clear();

        foreach (var sugestao in FieldSuggestions.Merge(settings.FieldSuggestions, campo, null))
        {
            destino.Add(sugestao);
        }
    }

    /// <summary>
    /// Loads the whole settings object, changes only the registry type and saves it back, so the
    /// other settings are written back as they were loaded.
    /// </summary>
    private async Task PersistRegistryTypeAsync()
    {
        try
        {
            var settings = await _settingsService.LoadAsync(CancellationToken.None).ConfigureAwait(true);
            settings.ProfessionalRegistryType = SelectedRegistryType;
            await _settingsService.SaveAsync(settings, CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            SetStatus($"Não foi possível gravar o tipo de registro: {exception.Message}", true);
        }
    }

    /// <summary>
    /// Runs after the procedure is created. Each of the four fields is passed with its current list
    /// to FieldSuggestions.Remember, and the result replaces that key's list. A failure here does
    /// not undo the saved procedure.
    /// </summary>
    private async Task RememberTypedValuesAsync()
    {
        try
        {
            var settings = await _settingsService.LoadAsync(CancellationToken.None).ConfigureAwait(true);
            settings.ProfessionalRegistryType = SelectedRegistryType;
            settings.FieldSuggestions["profissional-nome"] = FieldSuggestions.Remember(LerSugestoes(settings, "profissional-nome"), ProfessionalName);
            settings.FieldSuggestions["profissional-registro"] = FieldSuggestions.Remember(LerSugestoes(settings, "profissional-registro"), Crm);
            settings.FieldSuggestions["procedimento-local"] = FieldSuggestions.Remember(LerSugestoes(settings, "procedimento-local"), Location);
            settings.FieldSuggestions["procedimento-convenio"] = FieldSuggestions.Remember(LerSugestoes(settings, "procedimento-convenio"), HealthPlan);

            // A blank name never overwrites the saved default. A non-blank one is trimmed and
            // becomes the default that LoadProcedureNameSuggestionsAsync loads next time.
            if (!string.IsNullOrWhiteSpace(ProfessionalName))
            {
                settings.ProfessionalName = ProfessionalName.Trim();
            }

            await _settingsService.SaveAsync(settings, CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            SetStatus($"O procedimento foi salvo, mas não consegui guardar os dados para o autocompletar: {exception.Message}", true);
        }
    }

    /// <summary>
    /// Gives Remember an empty list when a field has never stored suggestions, instead of failing
    /// on a missing key.
    /// </summary>
    private static IReadOnlyList<string> LerSugestoes(DesktopSettingsUiModel settings, string campo)
    {
        if (!settings.FieldSuggestions.TryGetValue(campo, out var sugestoes))
        {
            return new List<string>();
        }

        return sugestoes;
    }

    /// <summary>
    /// Replaces the device list and picks a preferred device with no prior choice. The status then
    /// says whether nothing was found, a built-in webcam was chosen or a capture card was chosen.
    /// If the device query throws, the earlier list and selection stay as they were.
    /// </summary>
    private async Task RefreshCaptureDevicesAsync()
    {
        try
        {
            var devices = await _captureService.GetVideoDevicesAsync(CancellationToken.None).ConfigureAwait(true);
            CaptureDevices.Clear();

            foreach (var device in devices)
            {
                CaptureDevices.Add(device);
            }

            SelectedCaptureDevice = CaptureDeviceSelectionPolicy.SelectPreferred(CaptureDevices, null);

            if (SelectedCaptureDevice is null)
            {
                SetStatus("Nenhuma webcam ou placa de captura detectada.", true);
            }
            else if (CaptureDeviceSelectionPolicy.IsLikelyIntegratedCamera(SelectedCaptureDevice))
            {
                SetStatus(
                    $"Webcam selecionada: {SelectedCaptureDevice.Name}. Você pode gravar com ela para experimentar o OblaVo.",
                    false);
            }
            else
            {
                SetStatus($"Placa de captura selecionada automaticamente: {SelectedCaptureDevice.Name}.", false);
            }
        }
        catch (Exception exception)
        {
            SetStatus($"Não foi possível consultar a placa USB: {exception.Message}", true);
        }
    }

    /// <summary>
    /// Used by both save commands; openCapture chooses between the confirmation dialog and handing
    /// off to capture.
    /// </summary>
    private async Task SaveAsync(bool openCapture)
    {
        if (IsSaving)
        {
            return;
        }

        // Set before the device refresh, so a second command cannot start while this one awaits.
        IsSaving = true;

        // Save-and-capture reads the devices again first, so Validate sees a device plugged in
        // after the form opened. This also replaces the current status line.
        if (openCapture)
        {
            await RefreshCaptureDevicesAsync().ConfigureAwait(true);
        }

        // Validate runs before the try block, so its early exit has to clear IsSaving itself.
        if (!Validate(openCapture))
        {
            IsSaving = false;
            return;
        }

        try
        {
            var draft = BuildDraft();
            // If creation throws, nothing is remembered or opened. The finally block still clears
            // IsSaving, and the exception leaves this method.
            var procedureId = await _procedureService.CreateAsync(draft, CancellationToken.None).ConfigureAwait(true);
            await RememberTypedValuesAsync().ConfigureAwait(true);
            // This message is set after RememberTypedValuesAsync, so it replaces any status that
            // method set.
            SetStatus($"Procedimento #{procedureId} salvo com sucesso.", false);

            if (openCapture)
            {
                _openCapture(procedureId, draft.PatientName, draft.ProcedureName);
            }
            else
            {
                _dialogService.ShowInformation("Procedimento salvo com sucesso.", "OblaVo");
            }
        }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>
    /// Checks run in order and stop at the first failure, whose message alone is shown: the device
    /// (only for save-and-capture), then the e-mail, then the time.
    /// </summary>
    private bool Validate(bool openCapture)
    {
        if (openCapture && SelectedCaptureDevice is null)
        {
            SetStatus("Selecione a webcam ou placa de captura.", true);
            return false;
        }

        // An empty e-mail is allowed; a non-empty one only needs an '@' somewhere in it.
        if (!string.IsNullOrWhiteSpace(Email) && !Email.Contains('@', StringComparison.Ordinal))
        {
            SetStatus("Informe um e-mail válido ou deixe o campo vazio.", true);
            return false;
        }

        // TimeSpan.TryParse also accepts day-prefixed input such as "1.02:00" (26 hours) and
        // negative values, so the range check keeps the time within one day; "14:30" passes.
        if (!TimeSpan.TryParse(ProcedureTime, out var time) || time < TimeSpan.Zero || time >= TimeSpan.FromDays(1))
        {
            SetStatus("Informe a hora no formato HH:mm.", true);
            return false;
        }

        return true;
    }

    private ProcedureDraftUiModel BuildDraft()
    {
        // The parse result is ignored because Validate has already accepted the same text. With
        // "14:30", the date's midnight plus 14 h 30 min becomes the procedure moment, marked as
        // local time.
        TimeSpan.TryParse(ProcedureTime, out var time);
        var date = ProcedureDate.Date;

        // Text fields are trimmed, a blank patient name becomes "Não Informado", and a missing
        // device gives an empty device id.
        return new(
            new DateTimeOffset(DateTime.SpecifyKind(date.Add(time), DateTimeKind.Local)),
            string.IsNullOrWhiteSpace(PatientName) ? "Não Informado" : PatientName.Trim(),
            Email.Trim(),
            Phone.Trim(),
            BirthDate,
            SelectedSex == "Masculino" ? "M" : "F",
            Height.Trim(),
            Weight.Trim(),
            Age.Trim(),
            BloodPressure.Trim(),
            BodyMassIndex.Trim(),
            HealthPlan.Trim(),
            PatientCode.Trim(),
            SelectedProcedureType,
            ProcedureName.Trim(),
            Crm.Trim(),
            Location.Trim(),
            ReportCode.Trim(),
            AttendanceCode.Trim(),
            Observations.Trim(),
            SelectedCaptureDevice?.Id ?? string.Empty);
    }

    /// <summary>
    /// The professional name, registry type and selected capture device are not reset, so they
    /// carry over to the next procedure.
    /// </summary>
    private void ResetForm()
    {
        ProcedureDate = DateTime.Today;
        ProcedureTime = DateTime.Now.ToString("HH:mm");
        PatientName = string.Empty;
        Email = string.Empty;
        Phone = string.Empty;
        BirthDate = null;
        SelectedSex = "Masculino";
        Height = string.Empty;
        Weight = string.Empty;
        Age = string.Empty;
        BloodPressure = string.Empty;
        BodyMassIndex = string.Empty;
        HealthPlan = string.Empty;
        PatientCode = string.Empty;
        SelectedProcedureType = "Cirurgia";
        ProcedureName = string.Empty;
        Crm = string.Empty;
        Location = string.Empty;
        ReportCode = string.Empty;
        AttendanceCode = string.Empty;
        Observations = string.Empty;
        StatusMessage = string.Empty;
        StatusIsError = false;
    }

    /// <summary>
    /// The error flag is set before the message, so anything reacting to the message change already
    /// sees the matching flag.
    /// </summary>
    private void SetStatus(string message, bool isError)
    {
        StatusIsError = isError;
        StatusMessage = message;
    }

    /// <summary>
    /// Prefixes the exception's message so the status line reads as a failed save.
    /// </summary>
    private void ShowUnexpectedError(Exception exception)
    {
        SetStatus($"Não foi possível salvar: {exception.Message}", true);
    }
}
