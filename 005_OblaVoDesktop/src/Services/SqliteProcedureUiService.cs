/*
 * Connects the desktop UI to the SQLite-backed OblaVo repository. It turns drafts into procedure
 * rows, lists and loads procedures with their visible images and videos, and turns upload-queue
 * snapshots and per-media upload items into display models. Nearly every repository-using entry
 * point first awaits one shared initialization task, so database setup must finish before any
 * query runs. Local deletion of a single media item or a whole procedure is inspected and carried
 * out by the repository; this class supplies the procedure's media folder and a flag saying
 * whether cloud settings and a cloud id are missing. Adding media or registering an edited video
 * follows one path: validate the file, confine it to the procedure folder, write metadata, create
 * the database record and, when a queue service exists, enqueue the upload.
 */
using OblaVo.Core;
using OblaVo.Core.Models;
using OblaVo.Core.Storage;
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

/// <summary>
/// One object serves several UI-facing interfaces over the same repository and settings service.
/// Stored dates and text are converted to and from the repository's Portuguese-named string fields
/// here.
/// </summary>
internal sealed class SqliteProcedureUiService : IProcedureUiService, IMediaTransferUiService, ILocalMediaRemovalUiService, IProcedureCatalogChangeSource
            , IVideoEditorCatalogService
{
    private readonly OblaVoRepository _repository;
    private readonly OblaVoPaths _paths;
    private readonly ISettingsUiService _settingsService;
    /// <summary>
    /// Task that EnsureInitializedAsync awaits before any repository work. The same task is handed
    /// to the catalog change monitor, so both wait on one initialization run.
    /// </summary>
    private readonly Task _initialization;
    /// <summary>
    /// Optional. When null, AddMediaAsync and RegisterEditedVideoAsync still create the database
    /// record but report that nothing was enqueued.
    /// </summary>
    private readonly UploadQueueEnqueueService? _uploadQueueEnqueueService;
    /// <summary>
    /// Optional. When null, report export runs without report data or trace entries.
    /// </summary>
    private readonly LaudoService? _laudoService;
    /// <summary>
    /// pt-BR culture used for every date string written or parsed by this class, which gives the
    /// day-first dd/MM/yyyy order.
    /// </summary>
    private static readonly System.Globalization.CultureInfo BrazilianCulture = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Convenience constructor that leaves out both the upload queue and the report service.
    /// </summary>
    public SqliteProcedureUiService(OblaVoRepository repository, OblaVoPaths paths, ISettingsUiService settingsService, Task? initialization = null)
        : this(repository, paths, settingsService, null, null, initialization) { }

    public SqliteProcedureUiService(
        OblaVoRepository repository,
        OblaVoPaths paths,
        ISettingsUiService settingsService,
        UploadQueueEnqueueService? uploadQueueEnqueueService,
        LaudoService? laudoService = null,
        Task? initialization = null)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _uploadQueueEnqueueService = uploadQueueEnqueueService;
        _laudoService = laudoService;
        // With no task supplied, repository initialization starts right here in the constructor
        // and the resulting task is kept. Every later call awaits that same task instead of
        // initializing again, so a faulted initialization resurfaces on each call.
        _initialization = initialization ?? repository.InitializeAsync();
    }

    /// <summary>
    /// The monitor gets the raw connection string, the shared initialization task and a delegate
    /// that reads the automatic-deletion preference each time it is called, not a value captured
    /// now.
    /// </summary>
    public IProcedureCatalogChangeMonitor CreateCatalogChangeMonitor() =>
        new SqliteProcedureCatalogChangeMonitor(
            _repository.Database.ConnectionString,
            _initialization,
            token => AutomaticDeletionUiPolicy.ReadPreferenceAsync(_settingsService, token));

    public async Task<ManualMediaRemovalPreview> InspectLocalRemovalAsync(long procedureId, MediaAssetUiModel media, CancellationToken token)
    {
        await EnsureInitializedAsync(token).ConfigureAwait(false);
        // The cloud flag is computed per call from the current settings and procedure row, so it
        // reflects the state at inspection time.
        var cloudUnconfigured = await IsCloudUnconfiguredForLocalDeletionAsync(procedureId, token).ConfigureAwait(false);
        var request = LocalMediaRemovalRequest.Create(procedureId, media);
        // GetMediaFolderAsync also creates the procedure directory when it is missing, so
        // inspecting can leave an empty folder on disk.
        return await _repository.InspectLocalMediaDeletionAsync(request, cloudUnconfigured, await GetMediaFolderAsync(procedureId, token).ConfigureAwait(false), token).ConfigureAwait(false);
    }

    /// <summary>
    /// Recomputes the cloud flag and media folder at deletion time rather than reusing the ones
    /// from an earlier inspection, so a settings change in between is taken into account.
    /// </summary>
    public async Task<LocalMediaDeletionResult> DeleteLocalMediaAsync(long procedureId, MediaAssetUiModel media, CancellationToken token)
    {
        await EnsureInitializedAsync(token).ConfigureAwait(false);
        var cloudUnconfigured = await IsCloudUnconfiguredForLocalDeletionAsync(procedureId, token).ConfigureAwait(false);
        var request = LocalMediaRemovalRequest.Create(procedureId, media);
        return await _repository.DeleteMediaLocallyAsync(request, cloudUnconfigured, await GetMediaFolderAsync(procedureId, token).ConfigureAwait(false), token).ConfigureAwait(false);
    }

    public async Task<long> CreateAsync(
        ProcedureDraftUiModel draft,
        CancellationToken cancellationToken)
    {
        // Rejects a null draft before waiting on initialization.
        ArgumentNullException.ThrowIfNull(draft);

        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);

        // New procedures start with the deleted, upload, stream-type and cloud-id fields all at
        // zero. The procedure date is stored as local time in dd/MM/yyyy HH:mm:ss, and the birth
        // date as date only in dd/MM/yyyy.
        var procedure = new Procedimento
        {
            Data = FormatDate(draft.ProcedureDate),
            Nome = draft.PatientName,
            Email = draft.Email,
            Telefone = draft.Phone,
            DataNascimento = draft.BirthDate?.ToString("dd/MM/yyyy", BrazilianCulture),
            Sexo = draft.Sex,
            Altura = draft.Height,
            Peso = draft.Weight,
            Idade = draft.Age,
            Pressao = draft.BloodPressure,
            IMC = draft.BodyMassIndex,
            Convenio = draft.HealthPlan,
            CPaciente = draft.PatientCode,
            Tipo = draft.ProcedureType,
            NomeProcedimento = draft.ProcedureName,
            CRM = draft.Crm,
            Local = draft.Location,
            CodOblavo = draft.ReportCode,
            CAtendimento = draft.AttendanceCode,
            Obs = draft.Observations,
            Deletado = 0,
            Upload = 0,
            TipoStream = 0,
            IdProcedimentoCloud = 0,
        };

        return await _repository.CreateProcedureAsync(procedure, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<ProcedureListItemUiModel>> SearchAsync(
        string searchText,
        CancellationToken cancellationToken)
    {
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        // The preference is read once per search and reused for every row, so all rows share one
        // snapshot of it.
        var automaticDeletionEnabled = await AutomaticDeletionUiPolicy.ReadPreferenceAsync(
                _settingsService,
                cancellationToken)
            .ConfigureAwait(false);
        // At most 250 procedures come back. Procedures whose media were all removed are hidden by
        // the query itself.
        var procedures = await _repository
            .QueryProceduresAsync(
                new ProcedureQuery
                {
                    SearchText = searchText,
                    Limit = 250,
                    HideProceduresWithOnlyRemovedMedia = true,
                },
                cancellationToken)
            .ConfigureAwait(false);

        var result = new List<ProcedureListItemUiModel>(procedures.Count);
        // Each row costs three more repository reads (images, videos, queue snapshot), so a full
        // page of 250 means 750 extra reads after the list query.
        foreach (var procedure in procedures)
        {
            // Cancellation is checked between rows, so a long listing stops at the next row
            // instead of finishing the page.
            cancellationToken.ThrowIfCancellationRequested();
            var images = await _repository.GetVisibleImagesAsync(procedure.IdProcedimento, cancellationToken).ConfigureAwait(false);
            var videos = await _repository.GetVisibleVideosAsync(procedure.IdProcedimento, cancellationToken).ConfigureAwait(false);
            var uploadQueue = await GetUploadQueueCoreAsync(
                    procedure.IdProcedimento,
                    automaticDeletionEnabled,
                    cancellationToken)
                .ConfigureAwait(false);
            // A blank patient name shows "Não informado". A blank procedure name falls back to the
            // type, and then to "Procedimento" when the type is null. The status text and the
            // queue model come from the same snapshot.
            result.Add(new ProcedureListItemUiModel(
                procedure.IdProcedimento,
                Text(procedure.Nome, "Não informado"),
                ParseDate(procedure.Data),
                Text(procedure.NomeProcedimento, procedure.Tipo ?? "Procedimento"),
                Text(procedure.CRM),
                uploadQueue.StatusText,
                images.Count,
                videos.Count) { UploadQueue = uploadQueue });
        }

        return result;
    }

    public async Task<ProcedureDetailsUiModel?> GetByIdAsync(
        long procedureId,
        CancellationToken cancellationToken)
    {
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        // A missing procedure gives null rather than an exception; ExportReportCoreAsync turns
        // that null into an error.
        var procedure = await _repository.GetProcedureAsync(procedureId, cancellationToken: cancellationToken).ConfigureAwait(false);
        if (procedure is null)
        {
            return null;
        }

        var images = await _repository.GetVisibleImagesAsync(procedureId, cancellationToken).ConfigureAwait(false);
        var videos = await _repository.GetVisibleVideosAsync(procedureId, cancellationToken).ConfigureAwait(false);
        // Settings are loaded once. AutomaticDelete drives both the queue text and the per-media
        // transfer text, and ProceduresFolder is the root used to resolve media file paths.
        var settings = await _settingsService.LoadAsync(cancellationToken).ConfigureAwait(false);
        var uploadQueue = await GetUploadQueueCoreAsync(
                procedureId,
                settings.AutomaticDelete,
                cancellationToken)
            .ConfigureAwait(false);
        var mediaRoot = settings.ProceduresFolder;
        var transfers = await GetMediaTransferStatesCoreAsync(
                procedureId,
                settings.AutomaticDelete,
                cancellationToken)
            .ConfigureAwait(false);
        // The two legacy numeric fields use checked casts, so a stored value outside int range
        // throws OverflowException instead of wrapping. The upload start and finish dates go
        // through the same lenient ParseDate as the other dates.
        return new ProcedureDetailsUiModel
        {
            Id = procedure.IdProcedimento,
            ProcedureDate = ParseDate(procedure.Data),
            PatientName = Text(procedure.Nome),
            Email = Text(procedure.Email),
            Phone = Text(procedure.Telefone),
            BirthDate = ParseDate(procedure.DataNascimento)?.Date,
            Sex = Text(procedure.Sexo),
            Height = Text(procedure.Altura),
            Weight = Text(procedure.Peso),
            Age = Text(procedure.Idade),
            BloodPressure = Text(procedure.Pressao),
            BodyMassIndex = Text(procedure.IMC),
            HealthPlan = Text(procedure.Convenio),
            PatientCode = Text(procedure.CPaciente),
            ProcedureType = Text(procedure.Tipo),
            ProcedureName = Text(procedure.NomeProcedimento),
            Crm = Text(procedure.CRM),
            Location = Text(procedure.Local),
            ReportCode = Text(procedure.CodOblavo),
            AttendanceCode = Text(procedure.CAtendimento),
            Observations = Text(procedure.Obs),
            LegacyRecordingCode = Text(procedure.RecCode),
            LegacyStreamType = checked((int)(procedure.TipoStream ?? 0L)),
            LegacyCloudId = checked((int)(procedure.IdProcedimentoCloud ?? 0L)),
            UploadStatus = uploadQueue.StatusText,
            UploadQueue = uploadQueue,
            UploadStartedAt = ParseDate(procedure.DataInicioUpload),
            UploadFinishedAt = ParseDate(procedure.DataFimUpload),
            Images = images
                .Select(item => MapImage(procedureId, item, mediaRoot) with
                {
                    Transfer = transfers.FirstOrDefault(transfer =>
                            transfer.Kind == "Imagem" && transfer.MediaRecordId == item.IdProcedimentoImagem)
                        ?.Transfer ?? MediaTransferUiModel.LocalOnly,
                })
                .ToArray(),
            Videos = videos
                .Select(item => MapVideo(procedureId, item, mediaRoot) with
                {
                    Transfer = transfers.FirstOrDefault(transfer =>
                            transfer.Kind == "Vídeo" && transfer.MediaRecordId == item.IdProcedimentoVideo)
                        ?.Transfer ?? MediaTransferUiModel.LocalOnly,
                })
                .ToArray(),
        };
    }

    /// <summary>
    /// Public form that reads the current automatic-deletion preference before building the
    /// per-media states.
    /// </summary>
    public async Task<IReadOnlyList<MediaTransferUpdate>> GetMediaTransferStatesAsync(
        long procedureId,
        CancellationToken cancellationToken)
    {
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        var automaticDeletionEnabled = await AutomaticDeletionUiPolicy.ReadPreferenceAsync(_settingsService, cancellationToken).ConfigureAwait(false);

        return await GetMediaTransferStatesCoreAsync(procedureId, automaticDeletionEnabled, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The preference is nullable, and null means unknown. MediaTransferPresentation.Map receives
    /// it as is, and it never makes this method throw.
    /// </summary>
    private async Task<IReadOnlyList<MediaTransferUpdate>> GetMediaTransferStatesCoreAsync(
        long procedureId,
        bool? automaticDeletionEnabled,
        CancellationToken cancellationToken)
    {

        // Queue items without a media record id cannot be matched to a gallery item and are
        // dropped. The rest are grouped by kind and record id, and only the newest per group is
        // kept. For example, two items for image 7 with the same UpdatedUtc and ids 10 and 12
        // leave only item 12.
        var activeItems = await _repository.GetUploadItemsByProcedureAsync(procedureId, cancellationToken).ConfigureAwait(false);
        var result = activeItems
            .Where(item => item.MediaRecordId is not null)
            .GroupBy(item => new { item.MediaKind, item.MediaRecordId })
            .Select(group => group
                .OrderByDescending(item => item.UpdatedUtc)
                .ThenByDescending(item => item.Id)
                .First())
            .Select(item => new MediaTransferUpdate(
                item.MediaRecordId!.Value,
                item.MediaKind == UploadMediaKind.Image ? "Imagem" : "Vídeo",
                MediaTransferPresentation.Map(item, automaticDeletionEnabled)))
            .ToList();
        // Ids that already have a queue item, split by the same kind strings that GetByIdAsync
        // later matches on; changing "Imagem" or "Vídeo" in one place breaks matching in the
        // other.
        var imageIds = new HashSet<long>(result.Where(item => item.Kind == "Imagem").Select(item => item.MediaRecordId));
        var videoIds = new HashSet<long>(result.Where(item => item.Kind == "Vídeo").Select(item => item.MediaRecordId));

        // A media row whose legacy Upload flag is 1 is reported as LegacyReported only when it has
        // no queue item, so queue state always wins over the legacy flag. Rows with Upload other
        // than 1 and no queue item get no entry and show as LocalOnly in the details view.
        foreach (var image in await _repository.GetImagesAsync(procedureId, cancellationToken: cancellationToken).ConfigureAwait(false))
        {
            if (image.Upload == 1 && !imageIds.Contains(image.IdProcedimentoImagem))
            {
                result.Add(new MediaTransferUpdate(
                    image.IdProcedimentoImagem,
                    "Imagem",
                    MediaTransferUiModel.LegacyReported));
            }
        }

        foreach (var video in await _repository.GetVideosAsync(procedureId, cancellationToken: cancellationToken).ConfigureAwait(false))
        {
            if (video.Upload == 1 && !videoIds.Contains(video.IdProcedimentoVideo))
            {
                result.Add(new MediaTransferUpdate(
                    video.IdProcedimentoVideo,
                    "Vídeo",
                    MediaTransferUiModel.LegacyReported));
            }
        }

        return result;
    }

    public async Task<UploadQueueUiModel> GetUploadQueueAsync(
        long procedureId,
        CancellationToken cancellationToken)
    {
        // Ids of zero or below are rejected before waiting on initialization or touching settings.
        if (procedureId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(procedureId));
        }

        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        var automaticDeletionEnabled = await AutomaticDeletionUiPolicy.ReadPreferenceAsync(
                _settingsService,
                cancellationToken)
            .ConfigureAwait(false);
        return await GetUploadQueueCoreAsync(
                procedureId,
                automaticDeletionEnabled,
                cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<UploadQueueUiModel> GetUploadQueueCoreAsync(
        long procedureId,
        bool? automaticDeletionEnabled,
        CancellationToken cancellationToken)
    {
        // Both public paths come through here with a preference already read, which lets
        // SearchAsync reuse one preference across many procedures.
        var snapshot = await _repository
            .GetUploadQueueSnapshotAsync(procedureId, cancellationToken)
            .ConfigureAwait(false);
        return MapUploadQueue(snapshot, automaticDeletionEnabled);
    }

    public async Task UpdateAsync(
        ProcedureDetailsUiModel details,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(details);

        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        // The current row is reloaded and edited in place, so any field this method does not set
        // keeps its stored value.
        var procedure = await _repository
            .GetProcedureAsync(details.Id, cancellationToken: cancellationToken)
            .ConfigureAwait(false) ?? throw new InvalidOperationException("O procedimento não existe mais.");

        // A null procedure date keeps the stored date, while every other field is overwritten even
        // with null; a null birth date clears it.
        procedure.Data = details.ProcedureDate is null ? procedure.Data : FormatDate(details.ProcedureDate.Value);
        procedure.Nome = details.PatientName;
        procedure.Email = details.Email;
        procedure.Telefone = details.Phone;
        procedure.DataNascimento = details.BirthDate?.ToString("dd/MM/yyyy", BrazilianCulture);
        procedure.Sexo = details.Sex;
        procedure.Altura = details.Height;
        procedure.Peso = details.Weight;
        procedure.Idade = details.Age;
        procedure.Pressao = details.BloodPressure;
        procedure.IMC = details.BodyMassIndex;
        procedure.Convenio = details.HealthPlan;
        procedure.CPaciente = details.PatientCode;
        procedure.Tipo = details.ProcedureType;
        procedure.NomeProcedimento = details.ProcedureName;
        procedure.CRM = details.Crm;
        procedure.Local = details.Location;
        procedure.CodOblavo = details.ReportCode;
        procedure.CAtendimento = details.AttendanceCode;
        procedure.Obs = details.Observations;

        // A false result throws before any image is touched, so image edits never land on a
        // procedure that failed to update.
        if (!await _repository.UpdateProcedureAsync(procedure, cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidOperationException("O procedimento não pôde ser atualizado.");
        }

        // Image presentation is saved one image at a time after the procedure row. An exception
        // stops the remaining images while earlier ones stay saved. Images with a non-positive id
        // are skipped.
        foreach (var image in details.Images)
        {
            if (image.Id <= 0)
            {
                continue;
            }

            await _repository
                .UpdateImagePresentationAsync(
                    details.Id,
                    image.Id,
                    image.IncludeInReport,
                    image.PrintOrder,
                    image.Caption,
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }

    public async Task<LocalProcedureDeletionPreview> InspectLocalDeletionAsync(long procedureId, CancellationToken cancellationToken)
    {
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        var settings = await _settingsService.LoadAsync(cancellationToken).ConfigureAwait(false);
        // Unlike GetByIdAsync, this uses GetImagesAsync and GetVideosAsync, not the visible-only
        // lists, so the plan covers every media row the repository returns for the procedure.
        var images = await _repository.GetImagesAsync(procedureId, cancellationToken: cancellationToken).ConfigureAwait(false);
        var videos = await _repository.GetVideosAsync(procedureId, cancellationToken: cancellationToken).ConfigureAwait(false);
        // Each file path is resolved against the configured folder with the same rules as the
        // gallery, so the preview lists the same files the details view shows.
        var media = images
            .Select(item => new ManualMediaRemovalRequest(procedureId, UploadMediaKind.Image, item.IdProcedimentoImagem, ResolveMediaFile(procedureId, item.Nome, settings.ProceduresFolder)))
            .Concat(videos.Select(item => new ManualMediaRemovalRequest(procedureId, UploadMediaKind.Video, item.IdProcedimentoVideo, ResolveMediaFile(procedureId, item.Nome, settings.ProceduresFolder))))
            .ToArray();
        var procedure = await _repository.GetProcedureAsync(procedureId, cancellationToken: cancellationToken).ConfigureAwait(false);
        // Uses the settings snapshot already loaded above instead of the async helper, which
        // avoids a second settings load.
        var cloudUnconfigured = IsCloudUnconfiguredForLocalDeletion(settings, procedure);
        return await _repository.InspectProcedureLocalDeletionAsync(procedureId, media, cloudUnconfigured, await GetMediaFolderAsync(procedureId, cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
    }

    public async Task<LocalProcedureDeletionResult> DeleteLocalAsync(LocalProcedureDeletionPreview plan, CancellationToken cancellationToken)
    {
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        // The plan from InspectLocalDeletionAsync is passed through unchanged; only the media
        // folder is resolved again.
        return await _repository.DeleteProcedureLocallyAsync(plan, await GetMediaFolderAsync(plan.ProcedureId, cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Loads settings and the procedure row again on every call; the procedure may be null.
    /// </summary>
    private async Task<bool> IsCloudUnconfiguredForLocalDeletionAsync(long procedureId, CancellationToken cancellationToken)
    {
        var settings = await _settingsService.LoadAsync(cancellationToken).ConfigureAwait(false);
        var procedure = await _repository.GetProcedureAsync(procedureId, cancellationToken: cancellationToken).ConfigureAwait(false);
        return IsCloudUnconfiguredForLocalDeletion(settings, procedure);
    }

    private static bool IsCloudUnconfiguredForLocalDeletion(DesktopSettingsUiModel settings, Procedimento? procedure)
    {
        // When both the cloud email and the activation code are filled in, cloud counts as
        // configured, whatever the procedure's cloud id.
        if (!string.IsNullOrWhiteSpace(settings.CloudEmail) && !string.IsNullOrWhiteSpace(settings.CloudActivationCode))
        {
            return false;
        }

        // Otherwise cloud counts as unconfigured when the procedure is missing or its cloud id is
        // null, zero or negative. Example: email set, code blank, cloud id 15 gives false; the
        // same settings with cloud id 0 give true.
        return procedure?.IdProcedimentoCloud is null or <= 0;
    }

    public async Task<string> ExportReportAsync(
        long procedureId,
        ReportExportFormat format,
        CancellationToken cancellationToken)
        => await ExportReportCoreAsync(procedureId, format, cancellationToken, reservarAssinatura: false).ConfigureAwait(false);

    /// <summary>
    /// The signature variant always exports PDF and sets the signature-reservation flag; the plain
    /// variant leaves it off.
    /// </summary>
    public async Task<string> ExportReportForSignatureAsync(long procedureId, CancellationToken cancellationToken)
        => await ExportReportCoreAsync(procedureId, ReportExportFormat.Pdf, cancellationToken, reservarAssinatura: true).ConfigureAwait(false);

    private async Task<string> ExportReportCoreAsync(
        long procedureId,
        ReportExportFormat format,
        CancellationToken cancellationToken,
        bool reservarAssinatura)
    {
        // Goes through GetByIdAsync, which also handles initialization and produces the same
        // details model the UI shows.
        var details = await GetByIdAsync(procedureId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Procedimento não encontrado.");
        var settings = await _settingsService.LoadAsync(cancellationToken).ConfigureAwait(false);
        // Carrega o laudo do procedimento (se existir); falha de leitura do
        // laudo não pode bloquear a exportação do relatório principal.
        OblaVo.Desktop.Models.LaudoRegistro? laudo = null;
        IReadOnlyList<OblaVo.Desktop.Models.LaudoRastreio> rastreios = Array.Empty<OblaVo.Desktop.Models.LaudoRastreio>();
        // Only InvalidOperationException and IOException are swallowed here; any other exception
        // from the report service still aborts the export.
        if (_laudoService is not null)
        {
            try
            {
                laudo = await _laudoService.ObterLaudoAsync(procedureId, cancellationToken).ConfigureAwait(false);
                // Trace entries are read only for a report with a positive id.
                if (laudo is not null && laudo.Id > 0)
                {
                    rastreios = await _laudoService.ListarRastreiosAsync(laudo.Id, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException)
            {
                // If listing trace entries throws after the report loaded, the report is discarded
                // too, and the trace list stays empty because its assignment never completed.
                laudo = null;
            }
        }
        // Prescrições do laudo e equipamento do procedimento, carregados de forma best-effort
        // para não bloquear a exportação do relatório principal.
        IReadOnlyList<OblaVo.Desktop.Models.PrescricaoUiModel> prescricoes = Array.Empty<OblaVo.Desktop.Models.PrescricaoUiModel>();
        OblaVo.Desktop.Models.EquipamentoUiModel? equipamento = null;
        IReadOnlyList<OblaVo.Desktop.Models.EquipamentoLimpezaUiModel> limpezas = Array.Empty<OblaVo.Desktop.Models.EquipamentoLimpezaUiModel>();
        // Prescriptions, equipment and cleanings share one try block. A failure in any of them
        // resets all three, so a partial result is never exported.
        try
        {
            // Depends on the report loaded above; with no report, or after the report was
            // discarded, no prescriptions are read.
            if (laudo is not null && laudo.Id > 0)
            {
                prescricoes = await new PrescricaoUiService(_repository)
                    .ListarAsync(laudo.Id, cancellationToken)
                    .ConfigureAwait(false);
            }

            // New service objects over the same repository are created for each export; nothing is
            // cached between exports.
            var equipamentosService = new EquipamentosUiService(_repository);
            equipamento = await equipamentosService
                .ObterEquipamentoDoProcedimentoAsync(procedureId, cancellationToken)
                .ConfigureAwait(false);
            // Cleanings are listed only when the procedure has equipment.
            if (equipamento is not null)
            {
                limpezas = await equipamentosService
                    .ListarLimpezasAsync(null, procedureId, 40, cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            prescricoes = Array.Empty<OblaVo.Desktop.Models.PrescricaoUiModel>();
            equipamento = null;
            limpezas = Array.Empty<OblaVo.Desktop.Models.EquipamentoLimpezaUiModel>();
        }
        // Returns whatever string the exporter produces. Details, settings, paths and all optional
        // pieces are passed in, with the empty defaults above when loading failed.
        return await BasicReportExporter
            .ExportAsync(details, settings, _paths, format, cancellationToken, laudo, rastreios, reservarAssinatura, prescricoes, equipamento, limpezas)
            .ConfigureAwait(false);
    }

    public async Task<string?> GetMediaFolderAsync(long procedureId, CancellationToken cancellationToken)
    {
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        // Null is returned only when the procedure row does not exist; for an existing procedure a
        // folder is always created and returned, or an exception propagates.
        if (await _repository.GetProcedureAsync(procedureId, cancellationToken: cancellationToken).ConfigureAwait(false) is null)
        {
            return null;
        }

        try
        {
            var settings = await _settingsService.LoadAsync(cancellationToken).ConfigureAwait(false);
            // Surrounding whitespace is trimmed and environment variables are expanded before the
            // checks, so a configured value such as %USERPROFILE%\Exames can pass the
            // absolute-path test.
            var configured = Environment.ExpandEnvironmentVariables(settings.ProceduresFolder?.Trim() ?? string.Empty);
            if (string.IsNullOrWhiteSpace(configured))
            {
                throw new InvalidDataException("A pasta operacional de procedimentos não foi configurada.");
            }

            if (!Path.IsPathFullyQualified(configured))
            {
                throw new InvalidDataException("A pasta dos procedimentos deve ser um caminho absoluto.");
            }

            // The directory is created as a side effect, so callers that only inspect still leave
            // the folder on disk.
            return CreateProcedureDirectory(Path.GetFullPath(configured), procedureId);
        }
        catch (Exception ex) when (ex is ArgumentException
            or IOException
            or NotSupportedException
            or UnauthorizedAccessException
            or System.Security.SecurityException)
        {
            // When resolving or creating the configured folder fails with one of the listed
            // exceptions, the application's own media directory is used with the same
            // per-procedure layout.
            return CreateProcedureDirectory(Path.GetFullPath(_paths.MediaDirectory), procedureId);
        }
    }

    /// <summary>
    /// Builds root plus the procedure id in invariant digits. For example, id 42 under a media root
    /// gives that root's "42" subfolder, checked to stay inside root and then created.
    /// Directory.CreateDirectory does nothing if the folder already exists.
    /// </summary>
    private static string CreateProcedureDirectory(string root, long procedureId)
    {
        var folder = Path.Combine(root, procedureId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        var confined = OblaVoPaths.EnsureWithin(root, folder);
        Directory.CreateDirectory(confined);
        return confined;
    }

    /// <summary>
    /// Never throws synchronously. A cancelled token gives a cancelled task, and every other call
    /// returns a task faulted with NotSupportedException.
    /// </summary>
    public Task QueueCloudUploadAsync(long procedureId, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return Task.FromCanceled(cancellationToken);
        }

        return Task.FromException(new NotSupportedException("O upload em nuvem está indisponível nesta versão; nenhum dado foi alterado."));
    }

    /// <summary>
    /// Registra o arquivo .mp4 editado pelo operador como um novo registro de vídeo
    /// no procedimento, grava metadados best-effort e, se a fila de upload estiver
    /// disponível, enfileira-o para envio em background.
    /// </summary>
    public async Task<EditedVideoRegistrationResult> RegisterEditedVideoAsync(
        long procedureId,
        string videoPath,
        CancellationToken cancellationToken)
    {
        // Both argument checks run before waiting on initialization.
        if (procedureId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(procedureId));
        }

        if (string.IsNullOrWhiteSpace(videoPath) || !Path.IsPathFullyQualified(videoPath))
        {
            throw new InvalidDataException("O vídeo editado deve ter caminho absoluto.");
        }

        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        var procedure = await _repository.GetProcedureAsync(procedureId, cancellationToken: cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Procedimento não encontrado para registrar o vídeo editado.");
        // The path is normalized once. The same full path is used for the existence check, the
        // folder check, the metadata write, the database Nome field and the enqueue call.
        var fullPath = Path.GetFullPath(videoPath);
        var file = new FileInfo(fullPath);
        // Zero-byte files are rejected the same way as missing ones.
        if (!file.Exists || file.Length <= 0)
        {
            throw new FileNotFoundException("Vídeo editado não encontrado ou vazio.", fullPath);
        }

        // O vídeo deve estar dentro da pasta operacional do procedimento.
        OblaVoPaths.EnsureWithin(
            await GetMediaFolderAsync(procedureId, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidDataException("A pasta do procedimento não está disponível."),
            fullPath);
        await GeneratedMediaMetadataService.TryWriteVideoMetadataAsync(
                fullPath,
                ProcedureMediaMetadataFactory.FromProcedure(procedure, "Vídeo editado"),
                cancellationToken)
            .ConfigureAwait(false);
        // Refresh matters because the metadata write can change the file; without it, file.Length
        // would pass the old size to the upload queue.
        file.Refresh();

        // The cache is cleared so the count is current. QVideo becomes that count plus one: three
        // existing videos give 4.
        var existingVideos = await _repository.GetVideosAsync(procedureId, clearOldCache: true, cancellationToken).ConfigureAwait(false);
        // Cod "EDITADO" marks the record, and the date is the registration time in local time, not
        // the file's timestamp.
        var video = new ProcedimentoVideo
        {
            IdProcedimento = procedureId,
            CRM = procedure.CRM ?? string.Empty,
            Cod = "EDITADO",
            Nome = fullPath,
            Data = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", BrazilianCulture),
            Deletado = 0,
            Upload = 0,
            QVideo = existingVideos.Count + 1,
            TipoStream = 0,
        };
        // This path goes through the repository's lookup by absolute path, whereas AddMediaAsync
        // calls CreateVideoAsync directly.
        var mediaId = await _repository.GetOrCreateVideoByAbsolutePathAsync(video, cancellationToken)
            .ConfigureAwait(false);

        // Enfileira para envio em background como qualquer outro vídeo.
        var enqueued = _uploadQueueEnqueueService is not null
            && await _uploadQueueEnqueueService
                .TryEnqueueVideoAsync(procedureId, mediaId, fullPath, file.Length, cancellationToken)
                .ConfigureAwait(false);

        // enqueued is false both when no queue service exists and when the service declines the
        // item; the record exists in either case.
        return new EditedVideoRegistrationResult(mediaId, enqueued);
    }

    private async Task EnsureInitializedAsync(CancellationToken cancellationToken)
    {
        // A cancelled token only abandons this wait; the initialization task keeps running, and
        // later calls wait on it again.
        await _initialization.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Adiciona uma imagem ou vídeo já existente na pasta do procedimento:
    /// valida arquivo/dados, grava metadados best-effort, cria o registro no banco
    /// (com <c>Upload=0</c>) e enfileira o envio em background.
    /// </summary>
    public async Task<long> AddMediaAsync(
        long procedureId,
        string filePath,
        string kind,
        string? caption,
        CancellationToken cancellationToken)
    {
        // Id, path and kind are all checked before waiting on initialization, so bad arguments
        // fail fast.
        if (procedureId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(procedureId));
        }

        if (string.IsNullOrWhiteSpace(filePath) || !Path.IsPathFullyQualified(filePath))
        {
            throw new InvalidDataException("A mídia adicionada precisa ter caminho absoluto.");
        }

        // Unknown kinds throw InvalidDataException here, before any database or file access.
        var isVideo = IsVideoMediaKind(kind);

        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        // A missing procedure throws InvalidOperationException before the file is examined.
        var procedure = await _repository.GetProcedureAsync(procedureId, cancellationToken: cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Procedimento não encontrado para adicionar a mídia.");
        var fullPath = Path.GetFullPath(filePath);
        var file = new FileInfo(fullPath);
        // Zero-byte files are rejected together with missing ones.
        if (!file.Exists || file.Length <= 0)
        {
            throw new FileNotFoundException("A mídia adicionada não existe ou está vazia.", fullPath);
        }

        // Vídeo: apenas MP4 finalizado. Imagem: formato aceito pela galeria.
        if (isVideo)
        {
            // Only the .mp4 extension is accepted, and names ending in .partial.mp4 are refused so
            // that recordings still in progress cannot be added.
            if (!string.Equals(Path.GetExtension(fullPath), ".mp4", StringComparison.OrdinalIgnoreCase)
                || Path.GetFileName(fullPath).TrimEnd().EndsWith(".partial.mp4", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Somente vídeos MP4 finalizados podem entrar no procedimento.");
            }
        }
        else if (!MediaResolutionReader.IsSupportedImageFile(fullPath))
        {
            throw new InvalidDataException("O arquivo informado não é uma imagem aceita pela galeria.");
        }

        // The file must lie inside the procedure's media folder. That folder comes from
        // GetMediaFolderAsync and may be the fallback application directory.
        OblaVoPaths.EnsureWithin(
            await GetMediaFolderAsync(procedureId, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidDataException("A pasta do procedimento não está disponível."),
            fullPath);
        // One timestamp serves either record, taken after validation in local time and dd/MM/yyyy
        // HH:mm:ss.
        var mediaDate = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", BrazilianCulture);
        // A blank caption is stored as an empty string, never null; any other caption is trimmed.
        var captionText = string.IsNullOrWhiteSpace(caption) ? string.Empty : caption.Trim();
        long mediaId;
        if (isVideo)
        {
            await GeneratedMediaMetadataService.TryWriteVideoMetadataAsync(
                    fullPath,
                    ProcedureMediaMetadataFactory.FromProcedure(procedure, "Vídeo adicionado"),
                    cancellationToken)
                .ConfigureAwait(false);
            // Refreshes the size after the metadata write so the queue receives the current
            // length.
            file.Refresh();
            // Fresh count for QVideo: the new video's QVideo is the number of existing videos plus
            // one.
            var existingVideos = await _repository.GetVideosAsync(procedureId, clearOldCache: true, cancellationToken).ConfigureAwait(false);
            mediaId = await _repository.CreateVideoAsync(new ProcedimentoVideo
            {
                IdProcedimento = procedureId,
                CRM = procedure.CRM ?? string.Empty,
                Nome = fullPath,
                Data = mediaDate,
                Deletado = 0,
                Upload = 0,
                QVideo = existingVideos.Count + 1,
                TipoStream = 0,
            }, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // Every added image gets the same metadata label, whatever its real source.
            await GeneratedMediaMetadataService.TryWriteJpegMetadataAsync(
                    fullPath,
                    ProcedureMediaMetadataFactory.FromProcedure(procedure, "Quadro extraído do vídeo"),
                    cancellationToken)
                .ConfigureAwait(false);
            file.Refresh();
            // Cleared cache so both the print order and QVideo come from the current rows.
            var existingImages = await _repository.GetImagesAsync(procedureId, clearOldCache: true, cancellationToken).ConfigureAwait(false);
            // New images are marked for printing and placed after the highest existing print
            // order. For images QVideo also holds the existing image count plus one.
            mediaId = await _repository.CreateImageAsync(new ProcedimentoImagem
            {
                IdProcedimento = procedureId,
                CRM = procedure.CRM ?? string.Empty,
                Nome = fullPath,
                Data = mediaDate,
                Deletado = 0,
                Upload = 0,
                Imprimir = 1,
                OrdemImpressao = NextPrintOrder(existingImages),
                Legenda = captionText,
                QVideo = existingImages.Count + 1,
                TipoStream = 0,
            }, cancellationToken).ConfigureAwait(false);
        }

        // The enqueue method follows the media kind. Without a queue service, enqueued is false
        // and nothing is sent.
        var enqueued = _uploadQueueEnqueueService is not null
            && (isVideo
                ? await _uploadQueueEnqueueService
                    .TryEnqueueVideoAsync(procedureId, mediaId, fullPath, file.Length, cancellationToken)
                    .ConfigureAwait(false)
                : await _uploadQueueEnqueueService
                    .TryEnqueueImageAsync(procedureId, mediaId, fullPath, file.Length, cancellationToken)
                    .ConfigureAwait(false));
        // The log message holds only the file name, the kind and the enqueue result, with no
        // patient data.
        OblaVoLog.Info("Galeria",
            $"Mídia adicionada ao procedimento {procedureId.ToString(System.Globalization.CultureInfo.InvariantCulture)}: " +
            $"{Path.GetFileName(fullPath)} ({(isVideo ? "vídeo" : "imagem")}, fila={enqueued.ToString(BrazilianCulture)}).");
        return mediaId;
    }

    /// <summary>
    /// Matching is case-insensitive after trimming: "Vídeo", " VIDEO " and "video" all mean video,
    /// and "Foto" or "Quadro" mean image. Null, empty or any other value throws.
    /// </summary>
    private static bool IsVideoMediaKind(string? kind)
    {
        switch (kind?.Trim().ToLowerInvariant())
        {
            case "imagem" or "image" or "foto" or "quadro":
                return false;
            case "vídeo" or "video":
                return true;
            default:
                throw new InvalidDataException("Tipo de mídia inválido: informe \"Imagem\" ou \"Vídeo\".");
        }
    }

    /// <summary>
    /// Null and non-positive orders count as 0. For example, orders null, 2, 5 and -1 give 6, and
    /// an empty list gives 1. The checked cast throws if a stored order exceeds int range.
    /// </summary>
    private static int NextPrintOrder(IReadOnlyList<ProcedimentoImagem> images)
    {
        var maxOrder = 0;
        foreach (var item in images)
        {
            var order = item.OrdemImpressao is { } value && value > 0 ? checked((int)value) : 0;
            if (order > maxOrder)
            {
                maxOrder = order;
            }
        }

        return maxOrder + 1;
    }

    /// <summary>
    /// The size lookup doubles as the existence check: a null size marks the file as missing. A
    /// blank stored name shows the resolved file name instead.
    /// </summary>
    private MediaAssetUiModel MapImage(long procedureId, ProcedimentoImagem item, string? mediaRoot)
    {
        var file = ResolveMediaFile(procedureId, item.Nome, mediaRoot);
        var size = GetLocalFileSize(file);
        // Resolution is read from the resolved path, which may be empty when the stored name gave
        // nothing usable.
        var resolution = MediaResolutionReader.TryRead(file, "Imagem");

        return new MediaAssetUiModel(
            item.IdProcedimentoImagem,
            Text(item.Nome, Path.GetFileName(file)),
            "Imagem",
            ParseDate(item.Data),
            file,
            Exists: size is not null,
            item.Imprimir == 1,
            item.OrdemImpressao is { } order ? checked((int)order) : null,
            Text(item.Legenda),
            size,
            resolution.Width,
            resolution.Height);
    }

    /// <summary>
    /// Videos are never printed, have no print order and show an empty caption, whatever the row
    /// holds.
    /// </summary>
    private MediaAssetUiModel MapVideo(long procedureId, ProcedimentoVideo item, string? mediaRoot)
    {
        var file = ResolveMediaFile(procedureId, item.Nome, mediaRoot);
        var size = GetLocalFileSize(file);
        var resolution = MediaResolutionReader.TryRead(file, "Vídeo");
        // Duration is read only when the file exists, which avoids opening a missing file.
        var duration = size is null ? null : VideoEditorMp4DurationReader.TryReadDuration(file);
        return new MediaAssetUiModel(
            item.IdProcedimentoVideo,
            Text(item.Nome, Path.GetFileName(file)),
            "Vídeo",
            ParseDate(item.Data),
            file,
            Exists: size is not null,
            false,
            null,
            string.Empty,
            size,
            resolution.Width,
            resolution.Height,
            duration);
    }

    /// <summary>
    /// Any blank path, missing file or listed file-system exception gives null, so callers only
    /// have to handle null.
    /// </summary>
    private static long? GetLocalFileSize(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            var info = new FileInfo(path);
            return info.Exists ? info.Length : null;
        }
        catch (Exception ex) when (ex is ArgumentException
            or IOException
            or NotSupportedException
            or UnauthorizedAccessException
            or System.Security.SecurityException)
        {
            return null;
        }
    }

    private string ResolveMediaFile(long procedureId, string? storedName, string? mediaRoot)
    {
        try
        {
            // An absolute stored name is normalized and returned as is, without confinement to any
            // media root.
            if (!string.IsNullOrWhiteSpace(storedName) && Path.IsPathFullyQualified(storedName))
            {
                return Path.GetFullPath(storedName);
            }

            // For relative names only the file-name part is kept, so any directory parts stored in
            // the name are ignored.
            var fileName = Path.GetFileName(storedName ?? string.Empty);
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return string.Empty;
            }

            // Fallback location: the file inside the application's own directory for this
            // procedure.
            var fallback = Path.Combine(_paths.GetProcedureDirectory(procedureId), fileName);
            var configuredRoot = Environment.ExpandEnvironmentVariables(mediaRoot?.Trim() ?? string.Empty);
            // A configured root is used only when it is an absolute path after environment
            // variables are expanded; otherwise the fallback wins.
            if (!string.IsNullOrWhiteSpace(configuredRoot) && Path.IsPathFullyQualified(configuredRoot))
            {
                var root = Path.GetFullPath(configuredRoot);
                var candidate = OblaVoPaths.EnsureWithin(
                    root,
                    Path.Combine(root, procedureId.ToString(System.Globalization.CultureInfo.InvariantCulture), fileName));
                // Precedence: the file under the configured root if it exists, else the fallback
                // if that exists, else the configured-root path even though it is missing. So a
                // file found in neither place is reported at the configured location.
                if (File.Exists(candidate))
                {
                    return candidate;
                }

                if (!File.Exists(fallback))
                {
                    return candidate;
                }
            }

            return fallback;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException)
        {
            // A path error yields an empty string, which GetLocalFileSize treats as missing and
            // which gives no file name for display.
            return string.Empty;
        }
    }

    /// <summary>
    /// Deriva o estado consolidado da fila do procedimento, tal como exibido na
    /// conclusão/galeria.
    /// </summary>
    private static UploadQueueUiModel MapUploadQueue(
        UploadQueueSnapshot snapshot,
        bool? automaticDeletionEnabled)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // The display state is chosen first; the text and description below depend only on it and
        // the preference.
        var state = GetDisplayState(snapshot);
        // Only the Confirmed description looks at the preference. True promises the 24-hour
        // retention, false says deletion is off, and null announces no deletion deadline. An
        // unknown state throws.
        var (text, description) = state switch
        {
            UploadQueueDisplayState.LocalOnly =>
                ("Sem itens na fila atual",
                 "Nenhum item nesta fila. Consulte o estado individual; registros de envio antigo não foram revalidados."),
            UploadQueueDisplayState.Preparing =>
                ("Preparando",
                 "Calculando tamanho e verificação de integridade antes de liberar o envio."),
            UploadQueueDisplayState.WaitingForSecureServer =>
                ("Na fila para envio",
                 "Os arquivos permanecem neste computador enquanto aguardam a transferência."),
            UploadQueueDisplayState.Uploading =>
                ("Enviando",
                 "Envio em andamento. A remoção automática local só poderá ocorrer após 24 horas de cada confirmação verificada, quando ativada."),
            UploadQueueDisplayState.Retrying =>
                ("Tentando novamente",
                 "A fila tentará novamente automaticamente; nenhum arquivo com erro foi marcado como enviado."),
            UploadQueueDisplayState.Confirmed =>
                ("Transferido e verificado",
                 automaticDeletionEnabled == true
                     ? "Transferência verificada. Retenção local mínima de 24 horas após cada confirmação; veja o prazo de cada arquivo. O processamento no portal pode levar tempo."
                     : automaticDeletionEnabled == false
                         ? "Transferência verificada. Remoção automática desativada na preferência atual. O processamento no portal pode levar tempo."
                         : "Transferência verificada. A preferência atual de remoção automática não foi confirmada; nenhum prazo de exclusão é anunciado."),
            UploadQueueDisplayState.RemovedLocally =>
                ("Transferido e removido localmente",
                 "Transferências verificadas e cópias locais removidas conforme a configuração. O processamento no portal pode levar tempo."),
            UploadQueueDisplayState.Attention =>
                ("Falha — requer atenção",
                 "Há arquivo(s) que exigem correção; falhas não são contadas como envios confirmados."),
            _ => throw new ArgumentOutOfRangeException(nameof(snapshot))
        };
        // The counts are copied from the snapshot as they are; only State, StatusText and
        // Description are derived.
        return new UploadQueueUiModel
        {
            State = state,
            StatusText = text,
            Description = description,
            Total = snapshot.Total,
            Preparing = snapshot.PreparingHash,
            Pending = snapshot.Pending,
            Uploading = snapshot.Uploading,
            Retrying = snapshot.RetryScheduled,
            Confirmed = snapshot.Succeeded,
            WaitingForDeletion = snapshot.WaitingForDeletion,
            Deleted = snapshot.Deleted,
            Failed = snapshot.Failed
        };
    }

    /// <summary>
    /// The checks run in priority order: empty, failed, uploading, retrying, preparing, pending.
    /// For example, Total 5 with Failed 1 and Uploading 2 shows Attention.
    /// </summary>
    private static UploadQueueDisplayState GetDisplayState(UploadQueueSnapshot snapshot)
    {
        if (snapshot.Total == 0) return UploadQueueDisplayState.LocalOnly;
        if (snapshot.Failed > 0) return UploadQueueDisplayState.Attention;
        if (snapshot.Uploading > 0) return UploadQueueDisplayState.Uploading;
        if (snapshot.RetryScheduled > 0) return UploadQueueDisplayState.Retrying;
        if (snapshot.PreparingHash > 0) return UploadQueueDisplayState.Preparing;
        if (snapshot.Pending > 0) return UploadQueueDisplayState.WaitingForSecureServer;
        // Fully removed requires every item both succeeded and deleted. Total 3 with Succeeded 3
        // and Deleted 1 is Confirmed, not RemovedLocally.
        if (snapshot.Succeeded == snapshot.Total && snapshot.Deleted == snapshot.Total)
            return UploadQueueDisplayState.RemovedLocally;

        // Any other mix shows Preparing. For example, Total 3 with Succeeded 2 and the remaining
        // active counts all zero falls through to Preparing.
        return snapshot.Succeeded == snapshot.Total
            ? UploadQueueDisplayState.Confirmed
            : UploadQueueDisplayState.Preparing;
    }

    /// <summary>
    /// Blank values become the fallback; other values are trimmed.
    /// </summary>
    private static string Text(string? value, string fallback = "")
        => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();

    /// <summary>
    /// The offset is converted to this machine's local time before formatting, so the stored string
    /// carries no offset.
    /// </summary>
    private static string FormatDate(DateTimeOffset value)
        => value.LocalDateTime.ToString("dd/MM/yyyy HH:mm:ss", BrazilianCulture);

    private static DateTimeOffset? ParseDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Day-first formats come before ISO and round-trip "O", and parsing uses pt-BR, so
        // ambiguous dd/MM values never read month first.
        var formats = new[] { "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy HH:mm", "dd/MM/yyyy", "yyyy-MM-dd HH:mm:ss", "O" };
        if (DateTime.TryParseExact(value.Trim(), formats, BrazilianCulture, System.Globalization.DateTimeStyles.AssumeLocal, out var local))
        {
            // The parsed value is marked Local so the DateTimeOffset takes the machine's current
            // local offset.
            return new DateTimeOffset(DateTime.SpecifyKind(local, DateTimeKind.Local));
        }

        // Lenient last attempt for values that match none of the exact formats; anything that
        // still fails gives null rather than an exception.
        return DateTimeOffset.TryParse(value, BrazilianCulture, System.Globalization.DateTimeStyles.AssumeLocal, out var parsed)
            ? parsed
            : null;
    }
}
