/*
 * Holds the state behind a DICOM viewer screen and runs its workflow: loading files into studies
 * and series, paging through slices, rendering the current frame with a window center/width, and
 * keeping measurements and a filtered metadata table. AbrirAsync builds the series list and
 * selects the first series. That selection opens the series, builds its presets and jumps to the
 * middle slice. Loading a slice resets the window, rebuilds metadata and renders the bitmap. Heavy
 * work (reading, decoding, rendering) runs on Task.Run, and results are dropped if the user has
 * moved to another slice or frame meanwhile. Command availability depends on shared fields such as
 * _quadro and _imagem, so every change to them is followed by NotifyCanExecuteChanged on the
 * matching commands.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using OblaVo.Core.Dicom;
using OblaVo.Desktop.Infrastructure;
using OblaVo.Desktop.Models;
using OblaVo.Desktop.Services;

namespace OblaVo.Desktop.ViewModels;

/// <summary>
/// Estado do visualizador DICOM. Carrega um estudo, lista suas series, navega pelas fatias de cada
/// uma, ajusta janela e largura e mede sobre a imagem. Cada medida guarda a fatia e as coordenadas
/// da imagem.
/// </summary>
public sealed class DicomViewerViewModel : ObservableObject
{
    /// <summary>
    /// Maximum number of rendered bitmaps kept in _cache; reaching it empties the whole cache
    /// rather than evicting single entries.
    /// </summary>
    private const int CacheLimit = 12;

    /// <summary>
    /// One decoder instance shared by frame loads, thumbnail renders and series export, all of
    /// which call it from thread-pool tasks.
    /// </summary>
    private readonly DicomFrameDecoder _decoder = new();

    /// <summary>
    /// Distinct DicomFile objects across all loaded series; rebuilt on each successful load and
    /// checked with Contains so a file used by several slices is kept once.
    /// </summary>
    private readonly List<DicomFile> _arquivos = new();

    /// <summary>
    /// Rendered bitmaps keyed by the string built in AtualizarImagemAsync, compared ordinally.
    /// </summary>
    private readonly Dictionary<string, BitmapSource> _cache = new(StringComparer.Ordinal);

    /// <summary>
    /// Full, unfiltered metadata rows of the current slice; Metadata shows only the rows that pass
    /// the filter.
    /// </summary>
    private readonly List<DicomTagRow> _metadados = new();

    private DicomSeriesItem? _serieSelecionada;

    private DicomSliceItem? _fatiaSelecionada;

    /// <summary>
    /// Decoded frame of the current slice; null when nothing is loaded or the last read failed,
    /// which disables window, inversion and measurement calculations.
    /// </summary>
    private DicomFrame? _quadro;

    private BitmapSource? _imagem;

    private DicomMeasurement? _medidaSelecionada;

    private double _centroJanela = 128;

    private double _larguraJanela = 256;

    private bool _inverter;

    private bool _interpolacao = true;

    private int _quadroAtual;

    /// <summary>
    /// Counter bumped on every series open and used as the first part of the cache key, so bitmaps
    /// from a previous series are never reused for the same slice index.
    /// </summary>
    private int _serieAberta;

    private bool _carregando;

    private string _filtroMetadados = string.Empty;

    private string _status = "Abra uma pasta ou arquivos DICOM para comecar.";

    private string _pixel = string.Empty;

    private string _informacoes = string.Empty;

    private string _paciente = string.Empty;

    private string _presetSelecionado = string.Empty;

    private string _caminhoAtual = string.Empty;

    private string _zoomTexto = "100%";

    private double _zoom = 1.0;

    private bool _mostrarSomenteImagem = true;

    public ObservableCollection<DicomSeriesItem> Series { get; } = new();

    public ObservableCollection<DicomSliceItem> Slices { get; } = new();

    public ObservableCollection<DicomMeasurement> Measurements { get; } = new();

    public ObservableCollection<DicomTagRow> Metadata { get; } = new();

    /// <summary>
    /// Each command's CanExecute reads live state, so code that changes Presets, _quadro,
    /// Measurements, SelectedMeasurement or _imagem must call NotifyCanExecuteChanged on the
    /// matching command for the UI to update.
    /// </summary>
    public DicomViewerViewModel()
    {
        Presets = new ObservableCollection<string>();
        AplicarPresetCommand = new RelayCommand(AplicarPreset, () => Presets.Count > 0);
        JanelaAutomaticaCommand = new RelayCommand(JanelaAutomatica, () => _quadro is not null);
        InverterCommand = new RelayCommand(() => Inverter = !Inverter, () => _quadro is not null);
        LimparMedidasCommand = new RelayCommand(LimparMedidas, () => Measurements.Count > 0);
        RemoverMedidaCommand = new RelayCommand(RemoverMedida, () => SelectedMeasurement is not null);
        ExportarMedidasCommand = new RelayCommand(ExportarMedidasCsv, () => Measurements.Count > 0);
        CopiarImagemCommand = new RelayCommand(CopiarImagem, () => _imagem is not null);
        ExportarPngCommand = new RelayCommand(ExportarPng, () => _imagem is not null);
    }

    /// <summary>Avisa a tela de que a imagem mudou e que as medidas devem ser redesenhadas.</summary>
    public event EventHandler? ImagemAtualizada;

    public ObservableCollection<string> Presets { get; }

    public int TotalSeries => Series.Count;

    public bool TemEstudo => Series.Count > 0;

    public string CaminhoAtual
    {
        get => _caminhoAtual;
        private set => SetProperty(ref _caminhoAtual, value);
    }

    public string Paciente
    {
        get => _paciente;
        private set => SetProperty(ref _paciente, value);
    }

    public string Status
    {
        get => _status;
        set => SetProperty(ref _status, value);
    }

    public string Pixel
    {
        get => _pixel;
        set => SetProperty(ref _pixel, value);
    }

    public string Informacoes
    {
        get => _informacoes;
        private set => SetProperty(ref _informacoes, value);
    }

    public string ZoomTexto
    {
        get => _zoomTexto;
        private set => SetProperty(ref _zoomTexto, value);
    }

    public double Zoom
    {
        get => _zoom;
        set
        {
            // ZoomTexto is only rebuilt when the value really changes; for example 1.5 becomes
            // "150%" and 0.333 becomes "33%".
            if (SetProperty(ref _zoom, value))
            {
                ZoomTexto = (value * 100).ToString("0", CultureInfo.CurrentCulture) + "%";
            }
        }
    }

    public bool MostrarSomenteImagem
    {
        get => _mostrarSomenteImagem;
        set => SetProperty(ref _mostrarSomenteImagem, value);
    }

    public bool Carregando
    {
        get => _carregando;
        private set => SetProperty(ref _carregando, value);
    }

    public DicomFrame? Frame => _quadro;

    public BitmapSource? Imagem => _imagem;

    public string FiltroMetadados
    {
        get => _filtroMetadados;
        set
        {
            // Any change to the filter text rebuilds the visible Metadata collection from
            // _metadados at once.
            if (SetProperty(ref _filtroMetadados, value))
            {
                AplicarFiltroMetadados();
            }
        }
    }

    public string PresetSelecionado
    {
        get => _presetSelecionado;
        set => SetProperty(ref _presetSelecionado, value);
    }

    public double CentroJanela
    {
        get => _centroJanela;
        private set => SetProperty(ref _centroJanela, value);
    }

    public double LarguraJanela
    {
        get => _larguraJanela;
        private set => SetProperty(ref _larguraJanela, value);
    }

    /// <summary>
    /// Formats with invariant culture and at most one decimal, e.g. center 40 and width 400.25 give
    /// "C 40 / L 400.3".
    /// </summary>
    public string JanelaTexto => "C " + CentroJanela.ToString("0.#", CultureInfo.InvariantCulture)
        + " / L " + LarguraJanela.ToString("0.#", CultureInfo.InvariantCulture);

    public bool Inverter
    {
        get => _inverter;
        set
        {
            // Toggling inversion re-renders without awaiting; the cache key includes the flag, so
            // toggling back reuses the earlier bitmap if it is still cached.
            if (SetProperty(ref _inverter, value))
            {
                _ = AtualizarImagemAsync();
            }
        }
    }

    public bool Interpolacao
    {
        get => _interpolacao;
        set => SetProperty(ref _interpolacao, value);
    }

    public int QuadroAtual
    {
        get => _quadroAtual;
        private set
        {
            // FatiaAtualTexto depends on QuadroAtual, so its change is raised here as well.
            if (SetProperty(ref _quadroAtual, value))
            {
                OnPropertyChanged(nameof(FatiaAtualTexto));
            }
        }
    }

    /// <summary>
    /// Shows a one-based position, e.g. index 4 of 10 slices gives "5 de 10"; an empty series shows
    /// "0 de 0".
    /// </summary>
    public string FatiaAtualTexto => Slices.Count == 0 ? "0 de 0" : (QuadroAtual + 1) + " de " + Slices.Count;

    public DicomSeriesItem? SelectedSeries
    {
        get => _serieSelecionada;
        set
        {
            // Selecting a series opens it without awaiting; clearing the selection to null leaves
            // the current slices and image in place.
            if (SetProperty(ref _serieSelecionada, value) && value is not null)
            {
                _ = AbrirSerieAsync(value.Serie);
            }

        }
    }

    public DicomSliceItem? SelectedSlice
    {
        get => _fatiaSelecionada;
        set
        {
            // Navigation runs only when the chosen slice differs from the current index;
            // IrParaQuadroAsync sets _fatiaSelecionada directly, so its own selection change never
            // comes back through here.
            if (SetProperty(ref _fatiaSelecionada, value) && value is not null && value.Index != QuadroAtual)
            {
                _ = IrParaQuadroAsync(value.Index);
            }
        }
    }

    public DicomMeasurement? SelectedMeasurement
    {
        get => _medidaSelecionada;
        set
        {
            if (SetProperty(ref _medidaSelecionada, value))
            {
                RemoverMedidaCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public RelayCommand AplicarPresetCommand { get; }

    public RelayCommand JanelaAutomaticaCommand { get; }

    public RelayCommand InverterCommand { get; }

    public RelayCommand LimparMedidasCommand { get; }

    public RelayCommand RemoverMedidaCommand { get; }

    public RelayCommand ExportarMedidasCommand { get; }

    public RelayCommand CopiarImagemCommand { get; }

    public RelayCommand ExportarPngCommand { get; }

    /// <summary>Abre arquivos ou pastas e monta os estudos encontrados na leitura.</summary>
    public async Task AbrirAsync(IReadOnlyList<string> caminhos)
    {
        // An empty path list is ignored without touching the status or the current study.
        if (caminhos.Count == 0)
        {
            return;
        }

        Status = "Lendo DICOM...";
        Carregando = true;
        try
        {
            // Reading and grouping run on the thread pool so the UI stays responsive; the await
            // resumes on the calling context before the collections are touched.
            DicomLoadResult resultado = await Task.Run(() => DicomSeriesBuilder.Load(caminhos));
            if (resultado.Studies.Count == 0)
            {
                // When nothing usable is found, the previous study stays loaded and only the
                // status explains why: no files at all, or how many files were skipped.
                Status = resultado.TotalFiles == 0
                    ? "Nenhum arquivo encontrado nos caminhos escolhidos."
                    : "Nenhum arquivo DICOM valido foi encontrado ("
                        + resultado.SkippedFiles.Count.ToString(CultureInfo.CurrentCulture) + " arquivo(s) ignorado(s)).";
                return;
            }

            // Series and files are cleared only after a successful read, so a failed load never
            // empties the viewer.
            Series.Clear();
            _arquivos.Clear();
            foreach (DicomStudy estudo in resultado.Studies)
            {
                foreach (DicomSeries serie in estudo.Series)
                {
                    foreach (DicomSlice fatia in serie.Slices)
                    {
                        if (!_arquivos.Contains(fatia.File))
                        {
                            _arquivos.Add(fatia.File);
                        }
                    }

                    Series.Add(new DicomSeriesItem(serie));
                }
            }

            OnPropertyChanged(nameof(TotalSeries));
            OnPropertyChanged(nameof(TemEstudo));

            // Patient name comes from the first study only, even when several studies were loaded.
            DicomStudy estudoAberto = resultado.Studies[0];
            Paciente = estudoAberto.DisplayName;
            CaminhoAtual = resultado.Studies.Count.ToString(CultureInfo.CurrentCulture) + " estudo(s), "
                + Series.Count.ToString(CultureInfo.CurrentCulture) + " serie(s), "
                + resultado.TotalImages.ToString(CultureInfo.CurrentCulture) + " imagem(ns)";
            Status = resultado.SkippedFiles.Count == 0
                ? "Series carregadas."
                : resultado.SkippedFiles.Count.ToString(CultureInfo.CurrentCulture)
                    + " arquivo(s) que nao eram DICOM foram ignorados.";

            // Setting the property, not the field, is what triggers AbrirSerieAsync for the first
            // series; the new item is a fresh object, so the setter always sees a change.
            SelectedSeries = Series.Count > 0 ? Series[0] : null;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // Only I/O, invalid-data and access errors are turned into a status message; any other
            // exception propagates to the caller, and the finally block still clears Carregando.
            Status = "Nao foi possivel ler os arquivos: " + ex.Message;
        }
        finally
        {
            Carregando = false;
        }
    }

    public Task AbrirArquivosAsync(IReadOnlyList<string> arquivos)
    {
        return AbrirAsync(arquivos);
    }

    private async Task AbrirSerieAsync(DicomSeries serie)
    {
        // Changes the cache-key prefix before any slice of the new series is rendered.
        _serieAberta++;
        Slices.Clear();
        int indice = 0;
        foreach (DicomSlice fatia in serie.Slices)
        {
            Slices.Add(new DicomSliceItem(indice++, fatia));
        }

        MontarPresets(serie);
        OnPropertyChanged(nameof(FatiaAtualTexto));
        // Opens on the middle slice, e.g. 7 slices give index 3 and 8 slices give index 4; with no
        // slices IrParaQuadroAsync returns without loading.
        int meio = serie.Slices.Count / 2;
        await IrParaQuadroAsync(meio);
        // The thumbnail is built after the main image so the visible slice appears first.
        await CarregarMiniaturaDaSerieAsync(serie);
    }

    private void MontarPresets(DicomSeries serie)
    {
        Presets.Clear();
        foreach (DicomWindowPreset predefinida in DicomWindowLevelPresets.For(serie.Modality, serie.Info))
        {
            Presets.Add(predefinida.Name);
        }

        // The first preset is preselected but not applied; the initial window comes from
        // AjustarJanelaInicial when the frame loads.
        PresetSelecionado = Presets.Count > 0 ? Presets[0] : string.Empty;
        AplicarPresetCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Vai para uma fatia pelo indice no empilhamento da serie.</summary>
    public async Task IrParaQuadroAsync(int indice)
    {
        // A negative index is clamped before the empty check, and an index past the end is clamped
        // to the last slice, so ProximoQuadroAsync and QuadroAnteriorAsync stop at the ends
        // instead of wrapping.
        if (indice < 0)
        {
            indice = 0;
        }

        if (Slices.Count == 0)
        {
            return;
        }

        if (indice >= Slices.Count)
        {
            indice = Slices.Count - 1;
        }

        QuadroAtual = indice;
        DicomSliceItem item = Slices[indice];
        // Writes the backing field and raises the change by hand so the SelectedSlice setter does
        // not start a second navigation to the same slice.
        if (!ReferenceEquals(item, _fatiaSelecionada))
        {
            _fatiaSelecionada = item;
            OnPropertyChanged(nameof(SelectedSlice));
        }

        await CarregarQuadroAsync(item.Fatia);
    }

    public Task ProximoQuadroAsync()
    {
        return IrParaQuadroAsync(QuadroAtual + 1);
    }

    public Task QuadroAnteriorAsync()
    {
        return IrParaQuadroAsync(QuadroAtual - 1);
    }

    private async Task CarregarQuadroAsync(DicomSlice fatia)
    {
        Carregando = true;
        try
        {
            // Read before the background task so the failure message can describe the file's
            // transfer syntax if the decoder gives no reason.
            string sintaxe = fatia.File.TransferSyntaxUID;
            (DicomFrame? quadro, string? aviso) = await Task.Run(
                () => (DicomPixelData.ReadFrame(fatia.File, fatia.FrameIndex, _decoder, out string? motivo), motivo));
            // If the user moved to another slice while this one was decoding, the result is
            // discarded so a slow older read never replaces a newer slice.
            if (!ReferenceEquals(_fatiaSelecionada?.Fatia, fatia))
            {
                return;
            }

            if (quadro is null)
            {
                // A failed read clears both frame and image and disables the commands that need
                // them, so stale pixels are never shown or measured for the wrong slice.
                _quadro = null;
                JanelaAutomaticaCommand.NotifyCanExecuteChanged();
                InverterCommand.NotifyCanExecuteChanged();
                _imagem = null;
                OnPropertyChanged(nameof(Imagem));
                Status = aviso ?? DicomFrameDecoder.DescreverLimite(sintaxe);
                Informacoes = string.Empty;
                return;
            }

            _quadro = quadro;
            JanelaAutomaticaCommand.NotifyCanExecuteChanged();
            InverterCommand.NotifyCanExecuteChanged();
            (double centro, double largura) = AjustarJanelaInicial(_quadro);
            CentroJanela = centro;
            LarguraJanela = largura;
            OnPropertyChanged(nameof(JanelaTexto));

            // Metadata is rebuilt before rendering, and the summary after it, so the summary is
            // written once the image for this slice has been applied.
            MontarMetadados(fatia.File);
            await AtualizarImagemAsync();
            AtualizarInformacoes(fatia);
            Status = _quadro.Warning is null ? "Imagem carregada." : "Imagem carregada com observacao: " + _quadro.Warning;
        }
        finally
        {
            Carregando = false;
        }
    }

    private (double centro, double largura) AjustarJanelaInicial(DicomFrame? quadro)
    {
        // Callers pass a loaded frame; the null-forgiving operator means a null frame would throw
        // here.
        DicomWindowLevel janela = DicomWindowLevelPresets.ResolveInitial(quadro!.Info, quadro);
        return (janela.Center, janela.Width);
    }

    /// <summary>Reconstroi o bitmap da fatia atual. O cache guarda as ultimas renderizacoes por janela.</summary>
    public async Task AtualizarImagemAsync(bool preservarCache = false)
    {
        if (_quadro is null)
        {
            return;
        }

        // The cache key covers slice index, window center and width, inversion and photometric
        // interpretation, so a change to any of these renders again. Center and width are rounded
        // to three decimals, so tiny drag steps that round to the same text reuse the cached
        // bitmap. The key also includes a counter that changes whenever a series is opened, so
        // slices of different series never share an entry.
        string chave = _serieAberta.ToString(CultureInfo.InvariantCulture)
            + "|" + QuadroAtual.ToString(CultureInfo.InvariantCulture)
            + "|" + CentroJanela.ToString("0.###", CultureInfo.InvariantCulture)
            + "|" + LarguraJanela.ToString("0.###", CultureInfo.InvariantCulture)
            + "|" + Inverter
            + "|" + _quadro.Info.PhotometricInterpretation;
        // preservarCache set to true skips the lookup and forces a new render, whose result then
        // replaces the cached entry under the same key.
        if (!preservarCache && _cache.TryGetValue(chave, out BitmapSource? emCache))
        {
            AplicarImagem(emCache);
            return;
        }

        // Captured locally so the background render and the staleness check both refer to the
        // frame current at the start.
        DicomFrame quadro = _quadro;
        DicomRenderOptions opcoes = new()
        {
            Window = new DicomWindowLevel(CentroJanela, LarguraJanela),
            Invert = Inverter
        };

        BitmapSource bitmap = await Task.Run(() =>
        {
            // Bgra32 uses four bytes per pixel, hence the stride of Width * 4; freezing the bitmap
            // lets it be created on the thread pool and then used on the UI thread.
            byte[] pixels = DicomRenderer.RenderBgra32(quadro, opcoes);
            BitmapSource emMemoria = BitmapSource.Create(quadro.Width, quadro.Height, 96, 96,
                System.Windows.Media.PixelFormats.Bgra32, null, pixels, quadro.Width * 4);
            emMemoria.Freeze();
            return emMemoria;
        });

        // If another slice was loaded during rendering, this bitmap belongs to an old frame and is
        // neither cached nor shown.
        if (!ReferenceEquals(quadro, _quadro))
        {
            return;
        }

        // Once 12 entries exist the cache is emptied entirely before the new bitmap is added, so
        // memory use stays bounded without tracking usage.
        if (_cache.Count >= CacheLimit)
        {
            _cache.Clear();
        }

        _cache[chave] = bitmap;
        AplicarImagem(bitmap);
    }

    /// <summary>
    /// Publishes the bitmap, refreshes the copy and export commands, and raises ImagemAtualizada so
    /// the view can redraw measurement overlays on top.
    /// </summary>
    private void AplicarImagem(BitmapSource imagem)
    {
        _imagem = imagem;
        OnPropertyChanged(nameof(Imagem));
        CopiarImagemCommand.NotifyCanExecuteChanged();
        ExportarPngCommand.NotifyCanExecuteChanged();
        ImagemAtualizada?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Renderiza a fatia do meio em uma miniatura pequena para o seletor de series.</summary>
    private async Task CarregarMiniaturaDaSerieAsync(DicomSeries serie)
    {
        if (serie.Slices.Count == 0)
        {
            return;
        }

        DicomSeriesItem? item = Series.FirstOrDefault(candidato => ReferenceEquals(candidato.Serie, serie));
        // Thumbnails are built once per series item; reopening a series with a thumbnail does
        // nothing here.
        if (item is null || item.Thumbnail is not null)
        {
            return;
        }

        // Uses the middle slice of the series, matching the slice AbrirSerieAsync opens first.
        DicomSlice fatia = serie.Slices[serie.Slices.Count / 2];
        BitmapSource miniatura = await Task.Run(() =>
        {
            DicomFrame? quadro = DicomPixelData.ReadFrame(fatia.File, fatia.FrameIndex, _decoder, out _);
            if (quadro is null)
            {
                // An unreadable frame yields null through the null-forgiving return, and the check
                // after the await leaves the thumbnail unset.
                return null!;
            }

            DicomWindowLevel janela = DicomWindowLevelPresets.ResolveInitial(quadro.Info, quadro);
            int largura = 96;
            // Width is fixed at 96 and height keeps the aspect ratio with a floor of 16, e.g. a
            // 512 x 256 frame gives 96 x 48; Math.Max(1, Width) avoids dividing by zero.
            int altura = Math.Max(16, (int)Math.Round(quadro.Height * (largura / (double)Math.Max(1, quadro.Width))));
            byte[] pixels = new byte[largura * altura * 4];
            DicomRenderer.FillBgra32Scaled(quadro, new DicomRenderOptions { Window = janela }, pixels, largura, altura);
            BitmapSource imagem = BitmapSource.Create(largura, altura, 96, 96,
                System.Windows.Media.PixelFormats.Bgra32, null, pixels, largura * 4);
            imagem.Freeze();
            return imagem;
        });

        if (miniatura is not null)
        {
            item.Thumbnail = miniatura;
        }
    }

    private void MontarMetadados(DicomFile arquivo)
    {
        _metadados.Clear();
        AdicionarElementos(arquivo.Meta, "Meta");
        AdicionarElementos(arquivo.Dataset, "Imagem");
        // Adds a synthetic row for the file's transfer syntax, with a placeholder tag and
        // "Arquivo" as its source, after all real elements.
        _metadados.Add(new DicomTagRow("(0002,xxxx)", "TransferSyntax", "UI",
            DicomTransferSyntax.Describe(arquivo.TransferSyntaxUID), "Arquivo"));
        AplicarFiltroMetadados();
    }

    private void AdicionarElementos(DicomDataset conjunto, string origem)
    {
        foreach (DicomElement elemento in conjunto.Elements)
        {
            // A sequence gets its own row, and the elements of each item are listed under it with
            // a one-based "item N" prefix; elements inside those items are not expanded any
            // further.
            if (elemento.IsSequence)
            {
                _metadados.Add(new DicomTagRow(elemento.Tag.ToString(), DicomDictionary.Describe(elemento.Tag),
                    DicomVrExtensions.ToCode(elemento.Vr), elemento.DisplayValue(conjunto.TextEncoding), origem));
                int numeroItem = 0;
                foreach (DicomDataset item in elemento.Items)
                {
                    numeroItem++;
                    foreach (DicomElement interno in item.Elements)
                    {
                        // Inner values are decoded with the item's own text encoding rather than
                        // the parent dataset's.
                        _metadados.Add(new DicomTagRow(interno.Tag.ToString(),
                            "  item " + numeroItem.ToString(CultureInfo.CurrentCulture) + " > " + DicomDictionary.Describe(interno.Tag),
                            DicomVrExtensions.ToCode(interno.Vr), interno.DisplayValue(item.TextEncoding), origem));
                    }
                }

                continue;
            }

            _metadados.Add(new DicomTagRow(elemento.Tag.ToString(), DicomDictionary.Describe(elemento.Tag),
                DicomVrExtensions.ToCode(elemento.Vr), elemento.DisplayValue(conjunto.TextEncoding), origem));
        }
    }

    private void AplicarFiltroMetadados()
    {
        Metadata.Clear();
        // The filter is trimmed and upper-cased and matched ordinally against each row's
        // SearchText; an empty or blank filter shows every row.
        string filtro = (_filtroMetadados ?? string.Empty).Trim().ToUpperInvariant();
        foreach (DicomTagRow linha in _metadados)
        {
            if (filtro.Length == 0 || linha.SearchText.Contains(filtro, StringComparison.Ordinal))
            {
                Metadata.Add(linha);
            }
        }
    }

    private void AtualizarInformacoes(DicomSlice fatia)
    {
        DicomFrame? quadro = _quadro;
        if (quadro is null)
        {
            return;
        }

        DicomImageInfo info = quadro.Info;
        List<string> resumo = new()
        {
            info.Columns.ToString(CultureInfo.CurrentCulture) + " x " + info.Rows.ToString(CultureInfo.CurrentCulture) + " px",
            info.BitsAllocated.ToString(CultureInfo.CurrentCulture) + " bits" + (info.PixelRepresentation != 0 ? " com sinal" : string.Empty),
            info.PhotometricInterpretation
        };
        if (info.HasSpacing)
        {
            (double linha, double coluna) = info.Spacing;
            resumo.Add("Pixel " + coluna.ToString("0.###", CultureInfo.InvariantCulture) + " x " + linha.ToString("0.###", CultureInfo.InvariantCulture) + " mm");
        }

        // A slice thickness of zero or below is treated as absent and left out.
        if (info.SliceThickness > 0)
        {
            resumo.Add("Corte " + info.SliceThickness.ToString("0.###", CultureInfo.InvariantCulture) + " mm");
        }

        resumo.Add("Fatia " + (QuadroAtual + 1).ToString(CultureInfo.CurrentCulture) + "/" + Slices.Count.ToString(CultureInfo.CurrentCulture));
        if (fatia.HasPosition)
        {
            resumo.Add("Posicao " + fatia.Position.ToString("0.##", CultureInfo.InvariantCulture) + " mm");
        }

        resumo.Add(DicomTransferSyntax.Describe(fatia.File.TransferSyntaxUID));
        Informacoes = string.Join("  |  ", resumo);
    }

    /// <summary>Registra uma medida nova e calcula o texto do resultado a partir da escala da imagem.</summary>
    public DicomMeasurement? AdicionarMedida(DicomMeasurementKind tipo, params DicomPoint[] pontos)
    {
        if (pontos.Length == 0)
        {
            return null;
        }

        // The measurement is tied to the current slice index, and its points are image
        // coordinates, not screen coordinates.
        DicomMeasurement medida = new()
        {
            Kind = tipo,
            SliceIndex = QuadroAtual
        };
        medida.Points.AddRange(pontos);
        medida.Text = CalcularTexto(medida);
        Measurements.Add(medida);
        SelectedMeasurement = medida;
        LimparMedidasCommand.NotifyCanExecuteChanged();
        ExportarMedidasCommand.NotifyCanExecuteChanged();
        return medida;
    }

    public void AtualizarTextoDaMedida(DicomMeasurement medida)
    {
        ArgumentNullException.ThrowIfNull(medida);
        medida.Text = CalcularTexto(medida);
    }

    /// <summary>
    /// Uses whatever frame is loaded now for spacing and pixel statistics; with no frame it returns
    /// empty, and with too few points it keeps the existing text.
    /// </summary>
    private string CalcularTexto(DicomMeasurement medida)
    {
        DicomFrame? quadro = _quadro;
        if (quadro is null)
        {
            return string.Empty;
        }

        (double linhaMm, double colunaMm) = quadro.Info.Spacing;
        switch (medida.Kind)
        {
            case DicomMeasurementKind.Length:
                if (medida.Points.Count >= 2)
                {
                    // Horizontal steps are scaled by column spacing and vertical steps by row
                    // spacing, e.g. points (0,0) and (3,4) with 0.5 mm spacing give dx 1.5, dy 2
                    // and "2.5 mm".
                    double dx = (medida.Points[1].X - medida.Points[0].X) * colunaMm;
                    double dy = (medida.Points[1].Y - medida.Points[0].Y) * linhaMm;
                    double mm = Math.Sqrt(dx * dx + dy * dy);
                    string texto = mm.ToString("0.0", CultureInfo.CurrentCulture) + " mm";
                    // Without spacing in the file the millimetre text is replaced by a plain pixel
                    // distance, e.g. (0,0) to (3,4) gives "5.0 px (sem escala no arquivo)".
                    if (!quadro.Info.HasSpacing)
                    {
                        double pixels = Math.Sqrt(
                            Math.Pow(medida.Points[1].X - medida.Points[0].X, 2)
                            + Math.Pow(medida.Points[1].Y - medida.Points[0].Y, 2));
                        texto = pixels.ToString("0.0", CultureInfo.CurrentCulture) + " px (sem escala no arquivo)";
                    }

                    return texto;
                }

                break;
            case DicomMeasurementKind.Angle:
                if (medida.Points.Count >= 3)
                {
                    // The second point is the vertex; the first and third points define the two
                    // arms.
                    double angulo = Angulo(medida.Points[0], medida.Points[1], medida.Points[2]);
                    return angulo.ToString("0.0", CultureInfo.CurrentCulture) + " graus";
                }

                break;
            case DicomMeasurementKind.Region:
                if (medida.Points.Count >= 2)
                {
                    // The two points are rounded to whole pixels and passed as opposite corners of
                    // the region.
                    DicomRegionStatistics regiao = DicomWindowLevelPresets.Statistics(quadro,
                        (int)Math.Round(medida.Points[0].X), (int)Math.Round(medida.Points[0].Y),
                        (int)Math.Round(medida.Points[1].X), (int)Math.Round(medida.Points[1].Y));
                    string unidade = quadro.Info.MeasurementUnit;
                    return "media " + regiao.Mean.ToString("0.##", CultureInfo.CurrentCulture)
                        + " | desvio " + regiao.StandardDeviation.ToString("0.##", CultureInfo.CurrentCulture)
                        + " | min " + regiao.Minimum.ToString("0.##", CultureInfo.CurrentCulture)
                        + " | max " + regiao.Maximum.ToString("0.##", CultureInfo.CurrentCulture)
                        + " | area " + regiao.AreaSquareCentimeters.ToString("0.###", CultureInfo.CurrentCulture)
                        + " cm2 (" + unidade + ")";
                }

                break;
        }

        return medida.Text;
    }

    private static double Angulo(DicomPoint primeiro, DicomPoint vertice, DicomPoint ultimo)
    {
        double ax = primeiro.X - vertice.X;
        double ay = primeiro.Y - vertice.Y;
        double bx = ultimo.X - vertice.X;
        double by = ultimo.Y - vertice.Y;
        double produto = ax * bx + ay * by;
        double normaA = Math.Sqrt(ax * ax + ay * ay);
        double normaB = Math.Sqrt(bx * bx + by * by);
        // If either arm is shorter than 1e-9 pixels the angle is undefined, so 0 is returned
        // instead of dividing by zero.
        if (normaA < 1e-9 || normaB < 1e-9)
        {
            return 0;
        }

        // Clamping the cosine to [-1, 1] keeps rounding error from making Acos return NaN; e.g.
        // arms (1,0) and (0,1) give a cosine of 0 and 90 degrees.
        return Math.Acos(Math.Clamp(produto / (normaA * normaB), -1, 1)) * 180 / Math.PI;
    }

    private void LimparMedidas()
    {
        Measurements.Clear();
        SelectedMeasurement = null;
        LimparMedidasCommand.NotifyCanExecuteChanged();
        ExportarMedidasCommand.NotifyCanExecuteChanged();
    }

    private void RemoverMedida()
    {
        if (_medidaSelecionada is null)
        {
            return;
        }

        Measurements.Remove(_medidaSelecionada);
        SelectedMeasurement = null;
        LimparMedidasCommand.NotifyCanExecuteChanged();
        ExportarMedidasCommand.NotifyCanExecuteChanged();
        // Raises ImagemAtualizada so the view redraws overlays without the removed measurement.
        ImagemAtualizada?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Texto das medidas em colunas separadas por ponto e virgula.</summary>
    public string MedidasComoTexto()
    {
        List<string> linhas = new() { "Fatia;Tipo;Resultado" };
        foreach (DicomMeasurement medida in Measurements)
        {
            // Slice numbers are one-based, and semicolons in the result text become commas so each
            // line keeps exactly three columns.
            linhas.Add((medida.SliceIndex + 1).ToString(CultureInfo.CurrentCulture) + ";" + medida.Title + ";" + medida.Text.Replace(";", ",", StringComparison.Ordinal));
        }

        return string.Join(Environment.NewLine, linhas);
    }

    private void ExportarMedidasCsv()
    {
        // Files go to the temporary folder with a timestamp to the second; two exports in the same
        // second write to the same path.
        string caminho = Path.Combine(Path.GetTempPath(),
            "OblaVo-medidas-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".csv");
        File.WriteAllText(caminho, MedidasComoTexto());
        Status = "Medidas salvas em " + caminho;
    }

    private void CopiarImagem()
    {
        if (_imagem is null)
        {
            return;
        }

        try
        {
            Clipboard.SetImage(_imagem);
            Status = "Imagem copiada para a area de transferencia.";
        }
        catch (Exception ex)
        {
            Status = "Nao foi possivel copiar a imagem: " + ex.Message;
        }
    }

    private void ExportarPng()
    {
        if (_imagem is null)
        {
            return;
        }

        string caminho = Path.Combine(Path.GetTempPath(),
            "OblaVo-dicom-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".png");
        SalvarPng(_imagem, caminho);
        Status = "Imagem salva em " + caminho;
    }

    public static void SalvarPng(BitmapSource imagem, string caminho)
    {
        ArgumentNullException.ThrowIfNull(imagem);
        // File.Create overwrites an existing file at the same path.
        PngBitmapEncoder encoder = new();
        encoder.Frames.Add(BitmapFrame.Create(imagem));
        using FileStream arquivo = File.Create(caminho);
        encoder.Save(arquivo);
    }

    /// <summary>Salva todas as fatias da serie ja com janela e inversao atuais, numeradas em ordem.</summary>
    public async Task ExportarSerieAsync(string pasta)
    {
        if (Slices.Count == 0 || _quadro is null)
        {
            return;
        }

        Directory.CreateDirectory(pasta);
        DicomSeries? serie = _serieSelecionada?.Serie;
        // File names combine the series number when present with a four-digit one-based index,
        // e.g. "serie-3-0001.png", or "serie-0001.png" without a series number.
        string nome = !string.IsNullOrEmpty(serie?.SeriesNumber) ? "serie-" + serie!.SeriesNumber : "serie";
        // Window and inversion are captured once, so changing them during the export does not mix
        // settings across the exported files.
        DicomWindowLevel janela = new(CentroJanela, LarguraJanela);
        bool inverter = Inverter;
        int total = 0;
        for (int indice = 0; indice < Slices.Count; indice++)
        {
            DicomSlice fatia = Slices[indice].Fatia;
            DicomFrame? quadro = await Task.Run(
                () => DicomPixelData.ReadFrame(fatia.File, fatia.FrameIndex, _decoder, out _));
            // Unreadable slices are skipped, but numbering follows the slice index, so the
            // exported names leave a gap for them and the final count covers only the files
            // written.
            if (quadro is null)
            {
                continue;
            }

            string arquivo = Path.Combine(pasta, nome + "-" + (indice + 1).ToString("0000", CultureInfo.InvariantCulture) + ".png");
            BitmapSource imagem = await Task.Run(() =>
            {
                byte[] pixels = DicomRenderer.RenderBgra32(quadro,
                    new DicomRenderOptions { Window = janela, Invert = inverter });
                BitmapSource emMemoria = BitmapSource.Create(quadro.Width, quadro.Height, 96, 96,
                    System.Windows.Media.PixelFormats.Bgra32, null, pixels, quadro.Width * 4);
                emMemoria.Freeze();
                return emMemoria;
            });
            SalvarPng(imagem, arquivo);
            total++;
        }

        Status = total.ToString(CultureInfo.CurrentCulture) + " imagem(ns) exportada(s) para " + pasta;
    }

    private void JanelaAutomatica()
    {
        if (_quadro is null)
        {
            return;
        }

        // Replaces the window with one computed from the current frame's pixels and re-renders
        // without awaiting.
        DicomWindowLevel janela = DicomWindowLevelPresets.Automatic(_quadro);
        CentroJanela = janela.Center;
        LarguraJanela = janela.Width;
        OnPropertyChanged(nameof(JanelaTexto));
        _ = AtualizarImagemAsync();
    }

    private void AplicarPreset()
    {
        if (_quadro is null || string.IsNullOrWhiteSpace(PresetSelecionado))
        {
            return;
        }

        // Looks the preset up again by name for the selected series' modality and the current
        // frame's info; if that list has no preset with the selected name, nothing changes.
        DicomWindowPreset? preset = DicomWindowLevelPresets.For(_serieSelecionada?.Serie.Modality, _quadro.Info)
            .FirstOrDefault(item => string.Equals(item.Name, PresetSelecionado, StringComparison.Ordinal));
        if (preset is null)
        {
            return;
        }

        CentroJanela = preset.Center;
        LarguraJanela = preset.Width;
        OnPropertyChanged(nameof(JanelaTexto));
        _ = AtualizarImagemAsync();
    }

    /// <summary>Ajusta centro e largura a partir de um deslocamento do mouse.</summary>
    public void AjustarJanela(double deslocamentoX, double deslocamentoY)
    {
        // Steps scale with the current width, so wide windows move faster: width 400 and deltaX 10
        // give 420, and deltaY 10 moves the center by 20; width never drops below 1.
        double larguraNova = Math.Max(1, LarguraJanela + deslocamentoX * Math.Max(1, LarguraJanela) / 200.0);
        double centroNovo = CentroJanela + deslocamentoY * Math.Max(1, LarguraJanela) / 200.0;
        LarguraJanela = Math.Clamp(larguraNova, 1, 100000);
        CentroJanela = Math.Clamp(centroNovo, -100000, 100000);
        // Only the window values change here; the caller must call AtualizarImagemAsync to see the
        // new window on the image.
        OnPropertyChanged(nameof(JanelaTexto));
    }

    /// <summary>Valor do pixel sob o cursor, com a unidade quando o exame traz essa conversao.</summary>
    public string DescreverPixel(int x, int y)
    {
        if (_quadro is null)
        {
            return string.Empty;
        }

        string valor = DicomRenderer.DescribePixel(_quadro, x, y);
        // Coordinates outside the frame give an empty string, so the pixel readout clears when the
        // cursor leaves the image.
        if (x < 0 || y < 0 || x >= _quadro.Width || y >= _quadro.Height)
        {
            return string.Empty;
        }

        return "x " + x.ToString(CultureInfo.CurrentCulture) + " y " + y.ToString(CultureInfo.CurrentCulture) + "  " + valor;
    }
}
