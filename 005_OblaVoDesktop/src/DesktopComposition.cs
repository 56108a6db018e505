using OblaVo.Core;
using OblaVo.Core.Media;
using OblaVo.Core.Storage;
using OblaVo.Desktop.Services;
using OblaVo.Desktop.Services.WhatsApp;
using OblaVo.Desktop.ViewModels;

namespace OblaVo.Desktop;

/// <summary>
/// Raiz de composição do OblaVo: cria a pasta de dados, o banco e cada serviço que a janela
/// principal usa, e encerra o que iniciou. Os campos *Atual ficam prontos antes do view model,
/// porque as telas de câmera os leem já no construtor.
/// </summary>
internal static class DesktopComposition
{
    private static ApplicationUpdateUiService? _updateService;
    private static IWhatsAppUiService? _whatsAppService;

    public static ISettingsUiService? SettingsUiServiceAtual { get; private set; }

    public static SuggestionService? SuggestionServiceAtual { get; private set; }

    public static IFilePickerService? FilePickerServiceAtual { get; private set; }

    public static ComplementaryFileImporter? ComplementaryFileImporterAtual { get; private set; }

    public static ICaptureUiService? CaptureUiServiceAtual { get; private set; }

    public static OblaVoCameraAutoConnectService? CameraAssistenteAtual { get; private set; }

    public static MainWindowViewModel CreateMainWindowViewModel()
    {
        var paths = OblaVoPaths.ResolveDefault();
        paths.EnsureCreated();
        OblaVoLog.LimparLogsAntigos();
        var repository = new OblaVoRepository(new OblaVoDatabase(paths));
        var startup = repository.InitializeAsync();
        var settings = new PersistentSettingsUiService(paths, repository, startup);
        // O servidor de licenças não faz parte deste código: o serviço desligado sempre recusa.
        ICloudLicenseUiService cloudLicense = DisabledCloudLicenseUiService.Instance;
        var laudo = new LaudoService(repository, paths);
        var procedures = CreateProcedureService(repository, paths, settings, startup, laudo);
        var recordingGuard = new TrialRecordingGuard(cloudLicense, settings, repository);
        var capture = new CaptureHostUiService(settings, procedures, recordingGuard);
        _whatsAppService = new WhatsAppUiService(paths, cloudLicense, settings);
        var demoProcedures = new DemoProcedureUiService(procedures);
        var auditoria = new AuditoriaService(repository);
        var equipamentos = new EquipamentosUiService(repository);
        var filePicker = new WindowsFilePickerService();
        _updateService = new ApplicationUpdateUiService(paths);
        // Não há transporte de envio para a nuvem nesta versão: nada entra na fila de envio.
        CloudUploadStatus.Set("Envio para a nuvem indisponível nesta versão; as mídias ficam guardadas neste computador.");

        SettingsUiServiceAtual = settings;
        FilePickerServiceAtual = filePicker;
        ComplementaryFileImporterAtual = new ComplementaryFileImporter(repository, paths);
        CaptureUiServiceAtual = capture;
        CameraAssistenteAtual = new OblaVoCameraAutoConnectService(settings);
        SuggestionServiceAtual = new SuggestionService(repository, settings);

        var viewModel = new MainWindowViewModel(
            procedures,
            capture,
            settings,
            new WindowsUserDialogService(),
            filePicker,
            new LatestUploadStatusService(repository, settings, startup),
            new MediaPresentationService(),
            cloudLicense,
            _updateService,
            DisabledOblaVoVirtualCameraService.Instance,
            demoProcedures,
            videoFrameStripService: null,
            _whatsAppService,
            laudo,
            new CertificadosUiService(paths),
            equipamentos,
            new PrescricaoUiService(repository),
            new HistoricoPacienteService(repository),
            auditoria,
            new LixeiraService(repository, auditoria),
            new PainelContadoresService(repository, equipamentos),
            new EmailUiService(paths));

        CameraAssistenteAtual.Iniciar();
        SuggestionServiceAtual.Iniciar();
        _ = EnvioDeLogsService.TentarEnviarPendentesAsync(CancellationToken.None);
        return viewModel;
    }

    /// <summary>
    /// O serviço de exames como o programa o monta (também na janela de envio em massa): com o laudo
    /// e sem fila de envio, porque esta versão não tem transporte para a nuvem.
    /// </summary>
    internal static SqliteProcedureUiService CreateProcedureService(OblaVoRepository repository, OblaVoPaths paths, ISettingsUiService settings, Task startup, LaudoService? laudo = null)
        => new(repository, paths, settings, null, laudo ?? new LaudoService(repository, paths), startup);

    public static async Task ShutdownAsync()
    {
        CameraAssistenteAtual?.Parar();
        SuggestionServiceAtual?.Dispose();
        if (CaptureUiServiceAtual is IAsyncDisposable capture)
            await capture.DisposeAsync().ConfigureAwait(false);
        else
            (CaptureUiServiceAtual as IDisposable)?.Dispose();
        _whatsAppService?.Dispose();
        _updateService?.Dispose();
        OblaVoLog.Info("Shell", "OblaVo encerrado.");
    }
}
