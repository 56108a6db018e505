/*
 * Manages a library of report templates and phrases. It loads them through LaudoService, filters
 * them, edits one item at a time in a form, and exports the library to or imports it from a JSON
 * file. CarregarAsync is the hub: it fetches by search text and phrase flag, rebuilds the category
 * list, then applies the favourites and category filters locally. Save, favourite toggle, delete
 * and import all end with a reload, and save and toggle then reselect the item by id. The _ocupado
 * flag, raised and cleared around each async operation together with AtualizarEstado, decides
 * which commands can run.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using OblaVo.Desktop.Infrastructure;
using OblaVo.Desktop.Models;
using OblaVo.Desktop.Services;
using Microsoft.Data.Sqlite;

namespace OblaVo.Desktop.ViewModels;

/// <summary>
/// Biblioteca estruturada de laudos e frases da clínica: listagem com busca e
/// filtros, edição no próprio aplicativo e backup da biblioteca em arquivo.
/// O administrador edita os itens semeados; cada alteração salva grava uma cópia
/// própria na base, e a atualização nunca sobrescreve esses registros.
/// </summary>
public sealed class LaudoModelosViewModel : PageViewModel
{
    private readonly LaudoService _laudoService;
    private readonly IUserDialogService _dialogService;
    /// <summary>
    /// Optional. When it is absent, ExportarCommand and ImportarCommand stay disabled and their
    /// methods return at once.
    /// </summary>
    private readonly IFilePickerService? _filePickerService;
    private LaudoModelo? _selecionado;
    private bool _somenteFrases;
    private bool _somenteFavoritos;
    private string _busca = string.Empty;
    private string _status = "Carregando a biblioteca de laudos...";
    /// <summary>
    /// Busy flag read by the CanExecute of the load, save, delete, favourite, export and import
    /// commands. It raises no change notification of its own, so every change to it is followed by
    /// AtualizarEstado.
    /// </summary>
    private bool _ocupado;
    private string _nome = string.Empty;
    private string _categoria = string.Empty;
    private string _tipoExame = string.Empty;
    private string _secao = "achados";
    private string _conteudo = string.Empty;
    private string _indicacao = string.Empty;
    private string _tecnica = string.Empty;
    private string _achados = string.Empty;
    private string _conclusao = string.Empty;
    private string _recomendacoes = string.Empty;
    private bool _ativo = true;
    private bool _favorito;
    private bool _ehFrase;

    // Sentinela do filtro "por especialidade": com ela, a lista mostra
    // a biblioteca inteira, sem filtrar por categoria.
    private const string TodasAsCategorias = "Todas as especialidades";
    private string _categoriaSelecionada = TodasAsCategorias;

    public LaudoModelosViewModel(
        LaudoService laudoService,
        IUserDialogService dialogService,
        IFilePickerService? filePickerService = null)
        : base(
              "Laudo",
              "Modelos e frases do laudo: veja, melhore, crie e organize a biblioteca da clinica.")
    {
        _laudoService = laudoService ?? throw new ArgumentNullException(nameof(laudoService));
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        _filePickerService = filePickerService;

        // MostrarErro is passed to each async command. New, New phrase and Duplicate are
        // synchronous and do not depend on the busy flag.
        CarregarCommand = new AsyncRelayCommand(
            () => CarregarAsync(), () => !_ocupado, MostrarErro);
        NovoCommand = new RelayCommand(() => PrepararNovo(frase: false));
        NovaFraseCommand = new RelayCommand(() => PrepararNovo(frase: true));
        DuplicarCommand = new RelayCommand(Duplicar, () => _selecionado is not null);
        // Save needs a non-blank name, which is why the Nome setter re-raises this command's
        // CanExecute.
        SalvarCommand = new AsyncRelayCommand(
            () => SalvarAsync(), () => !_ocupado && !string.IsNullOrWhiteSpace(_nome), MostrarErro);
        ExcluirCommand = new AsyncRelayCommand(
            () => ExcluirAsync(), () => _selecionado is not null && !_ocupado, MostrarErro);
        AlternarFavoritoCommand = new AsyncRelayCommand(
            () => AlternarFavoritoAsync(), () => _selecionado is not null && !_ocupado, MostrarErro);
        ExportarCommand = new AsyncRelayCommand(
            () => ExportarAsync(), () => _filePickerService is not null && !_ocupado, MostrarErro);
        ImportarCommand = new AsyncRelayCommand(
            () => ImportarAsync(), () => _filePickerService is not null && !_ocupado, MostrarErro);
    }

    public ObservableCollection<LaudoModelo> Itens { get; } = new();

    /// <summary>
    /// Categorias presentes na biblioteca (catálogo), com a sentinela "Todas" na
    /// primeira posição. Alimenta o filtro por especialidade da tela.
    /// </summary>
    public ObservableCollection<string> Categorias { get; } = new();

    /// <summary>
    /// Filtro atual por especialidade. Mudar o valor recarrega a lista — escolher
    /// "Cardiologia" mostra só os modelos cardiológicos.
    /// </summary>
    public string CategoriaSelecionada
    {
        get => _categoriaSelecionada;
        set
        {
            // Null maps to the sentinel, and an unchanged value returns before any reload. The
            // reload is started and not awaited.
            if (!SetProperty(ref _categoriaSelecionada, value ?? TodasAsCategorias))
                return;
            _ = CarregarAsync();
        }
    }

    public AsyncRelayCommand CarregarCommand { get; }

    public RelayCommand NovoCommand { get; }

    public RelayCommand NovaFraseCommand { get; }

    public RelayCommand DuplicarCommand { get; }

    public AsyncRelayCommand SalvarCommand { get; }

    public AsyncRelayCommand ExcluirCommand { get; }

    public AsyncRelayCommand AlternarFavoritoCommand { get; }

    public AsyncRelayCommand ExportarCommand { get; }

    public AsyncRelayCommand ImportarCommand { get; }

    /// <summary>
    /// Re-evaluates the three commands that need a selection. Setting null leaves the form
    /// untouched. PrepararNovo and Duplicar rely on this: they write the form themselves and clear
    /// the selection so the next save creates a new record.
    /// </summary>
    public LaudoModelo? Selecionado
    {
        get => _selecionado;
        set
        {
            if (!SetProperty(ref _selecionado, value))
                return;
            DuplicarCommand.NotifyCanExecuteChanged();
            ExcluirCommand.NotifyCanExecuteChanged();
            AlternarFavoritoCommand.NotifyCanExecuteChanged();
            if (value is not null)
                CarregarNoFormulario(value);
        }
    }

    /// <summary>
    /// Busca, SomenteFrases and SomenteFavoritos do not reload on change; they take effect at the
    /// next CarregarAsync.
    /// </summary>
    public string Busca
    {
        get => _busca;
        set => SetProperty(ref _busca, value ?? string.Empty);
    }

    public bool SomenteFrases
    {
        get => _somenteFrases;
        set => SetProperty(ref _somenteFrases, value);
    }

    public bool SomenteFavoritos
    {
        get => _somenteFavoritos;
        set => SetProperty(ref _somenteFavoritos, value);
    }

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public string Nome
    {
        get => _nome;
        set
        {
            if (SetProperty(ref _nome, value ?? string.Empty))
                SalvarCommand.NotifyCanExecuteChanged();
        }
    }

    public string Categoria
    {
        get => _categoria;
        set => SetProperty(ref _categoria, value ?? string.Empty);
    }

    public string TipoExame
    {
        get => _tipoExame;
        set => SetProperty(ref _tipoExame, value ?? string.Empty);
    }

    public string Secao
    {
        get => _secao;
        set => SetProperty(ref _secao, value ?? string.Empty);
    }

    public string Conteudo
    {
        get => _conteudo;
        set => SetProperty(ref _conteudo, value ?? string.Empty);
    }

    public string Indicacao
    {
        get => _indicacao;
        set => SetProperty(ref _indicacao, value ?? string.Empty);
    }

    public string Tecnica
    {
        get => _tecnica;
        set => SetProperty(ref _tecnica, value ?? string.Empty);
    }

    public string Achados
    {
        get => _achados;
        set => SetProperty(ref _achados, value ?? string.Empty);
    }

    public string Conclusao
    {
        get => _conclusao;
        set => SetProperty(ref _conclusao, value ?? string.Empty);
    }

    public string Recomendacoes
    {
        get => _recomendacoes;
        set => SetProperty(ref _recomendacoes, value ?? string.Empty);
    }

    public bool Ativo
    {
        get => _ativo;
        set => SetProperty(ref _ativo, value);
    }

    public bool Favorito
    {
        get => _favorito;
        set => SetProperty(ref _favorito, value);
    }

    public bool EhFrase
    {
        get => _ehFrase;
        set
        {
            if (SetProperty(ref _ehFrase, value))
                OnPropertyChanged(nameof(TipoDoItem));
        }
    }

    public string TipoDoItem => _ehFrase ? "Frase" : "Modelo";

    public string DicaSecoes =>
        "Campos que o modelo preenche no laudo: Indicacao, Tecnica, Achados, Conclusao e Recomendacoes. " +
        "A frase entrada por 'Secao'. Marcadores: {paciente}, {data}, {idade}, {crm}, {profissional}.";

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await CarregarAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// The service filters by search text and the phrases-only flag; favourites and category are
    /// filtered here. Only InvalidOperationException and IOException become a status message. Other
    /// exceptions propagate to the caller after finally clears the busy flag.
    /// </summary>
    public async Task CarregarAsync(CancellationToken cancellationToken = default)
    {
        _ocupado = true;
        AtualizarEstado();
        try
        {
            var itens = await _laudoService
                .ListarModelosAsync(_busca, _somenteFrases, cancellationToken)
                .ConfigureAwait(true);

            // The category list is built from everything the service returned, before the local
            // filters, so choosing a category does not shrink the list of choices. Names are
            // trimmed, blanks are dropped and duplicates are merged case-insensitively, keeping
            // the first spelling seen, then sorted by pt-BR rules. Example: " Cardiologia",
            // "cardiologia" and "" give a single entry, "Cardiologia".
            var categorias = itens
                .Select(item => (item.Categoria ?? string.Empty).Trim())
                .Where(nome => nome.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(nome => nome, StringComparer.Create(
                    CultureInfo.GetCultureInfo("pt-BR"), ignoreCase: true))
                .ToList();
            Categorias.Clear();
            Categorias.Add(TodasAsCategorias);
            foreach (var nome in categorias)
                Categorias.Add(nome);
            // A selected category that is no longer listed, for example after a new search, falls
            // back to the sentinel. The field is written directly rather than through the setter,
            // so no second reload starts, and the change is raised by hand.
            if (!Categorias.Contains(_categoriaSelecionada))
            {
                _categoriaSelecionada = TodasAsCategorias;
                OnPropertyChanged(nameof(CategoriaSelecionada));
            }

            Itens.Clear();
            foreach (var item in itens)
            {
                if (_somenteFavoritos && !item.Favorito)
                    continue;
                // Compares the trimmed category case-insensitively, the same way the category list
                // merges names.
                if (!string.Equals(
                        _categoriaSelecionada, TodasAsCategorias, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(
                        (item.Categoria ?? string.Empty).Trim(),
                        _categoriaSelecionada,
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                Itens.Add(item);
            }

            // Example: 3 items shown out of 10 returned, with filter "Cardiologia" and phrases
            // off, gives "3 modelo(s) na biblioteca deste computador da especialidade
            // "Cardiologia" (10 no total). ..." Only the first count reflects the local filters.
            Status =
                $"{Itens.Count}{(SomenteFrases ? " frase(s)" : " modelo(s)")} na biblioteca deste computador" +
                $"{(string.Equals(_categoriaSelecionada, TodasAsCategorias, StringComparison.OrdinalIgnoreCase) ? string.Empty : $" da especialidade \"{_categoriaSelecionada}\"")} " +
                $"({itens.Count} no total). Escolha um item para editar ou crie um novo.";
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException)
        {
            Status = $"Nao consegui ler a biblioteca de laudos: {exception.Message}";
        }
        finally
        {
            _ocupado = false;
            AtualizarEstado();
        }
    }

    /// <summary>
    /// A new phrase also turns on the phrases-only flag, without reloading, and starts in the
    /// "achados" section. A new model starts with an empty section, which EscreverNoFormulario
    /// still shows as "achados". Clearing the selection first makes MontarDoFormulario produce Id
    /// 0.
    /// </summary>
    private void PrepararNovo(bool frase)
    {
        if (frase)
            SomenteFrases = true;
        Selecionado = null;
        EscreverNoFormulario(new LaudoModelo
        {
            Tipo = frase ? "F" : "M",
            Secao = frase ? "achados" : string.Empty,
            Ativo = true
        });
        Status = frase
            ? "Nova frase: escreva o texto e escolha a secao onde ela entra."
            : "Novo modelo: preencha o nome e as secoes do laudo.";
    }

    /// <summary>
    /// Copies the selected item into the form as "&lt;name&gt; (copia)" and then clears the
    /// selection. With no selection, MontarDoFormulario gives Id 0, so the next save inserts a new
    /// record instead of updating the original.
    /// </summary>
    private void Duplicar()
    {
        if (_selecionado is null)
            return;
        var copia = Copiar(_selecionado);
        copia.Id = 0;
        copia.Nome = $"{_selecionado.Nome} (copia)";
        // Uma cópia é tratada como item do médico, nunca como item oficial.
        copia.Semente = string.Empty;
        EscreverNoFormulario(copia);
        Selecionado = null;
        Status = "Copia criada no formulario. Ajuste o nome e clique em Salvar.";
    }

    /// <summary>
    /// Id 0 in the built item means a new record; otherwise the selected record is updated. A
    /// non-positive id from the service is treated as a missing name. SqliteException is handled
    /// here in addition to the two types CarregarAsync handles.
    /// </summary>
    private async Task SalvarAsync(CancellationToken cancellationToken = default)
    {
        _ocupado = true;
        AtualizarEstado();
        try
        {
            var modelo = MontarDoFormulario();
            var id = await _laudoService
                .SalvarModeloAsync(modelo, cancellationToken)
                .ConfigureAwait(true);
            if (id <= 0)
            {
                Status = "Informe o nome do modelo.";
                return;
            }

            modelo.Id = id;
            Status =
                $"Salvo: {modelo.Nome} ({(modelo.EhFrase ? "frase" : "modelo")}). " +
                "Este item agora e da clinica e nao e alterado pelas atualizacoes.";
            // The reload replaces every item in Itens, so the selection is looked up again by id.
            // If a filter now hides the item, the form is cleared with it.
            await CarregarAsync(cancellationToken).ConfigureAwait(true);
            Selecionado = Itens.FirstOrDefault(item => item.Id == id);
            if (_selecionado is null)
                EscreverNoFormulario(new LaudoModelo { Ativo = true });
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or IOException or SqliteException)
        {
            Status = $"Nao consegui salvar: {exception.Message}";
        }
        finally
        {
            _ocupado = false;
            AtualizarEstado();
        }
    }

    /// <summary>
    /// Asks for confirmation before the busy flag is raised, so declining changes nothing. The name
    /// is captured before the service call because the selection is cleared right after it.
    /// </summary>
    private async Task ExcluirAsync(CancellationToken cancellationToken = default)
    {
        if (_selecionado is null)
            return;
        if (!_dialogService.Confirm(
                $"Tirar \"{_selecionado.Nome}\" da biblioteca de laudos?", "OblaVo"))
        {
            return;
        }

        _ocupado = true;
        AtualizarEstado();
        try
        {
            var nome = _selecionado.Nome;
            var removido = await _laudoService
                .ExcluirModeloAsync(_selecionado.Id, cancellationToken)
                .ConfigureAwait(true);
            Status = removido
                ? $"\"{nome}\" saiu da biblioteca (o registro fica guardado no banco)."
                : "Nao encontrei o item para tirar da biblioteca.";
            Selecionado = null;
            await CarregarAsync(cancellationToken).ConfigureAwait(true);
        }
        finally
        {
            _ocupado = false;
            AtualizarEstado();
        }
    }

    /// <summary>
    /// The new value negates the stored flag of the selected item, not the form's checkbox. The
    /// form is updated at once, then the list reloads and the item is reselected by id. If a filter
    /// now hides the item, the form is cleared; for example, unmarking an item while
    /// favourites-only is on.
    /// </summary>
    private async Task AlternarFavoritoAsync(CancellationToken cancellationToken = default)
    {
        if (_selecionado is null)
            return;

        _ocupado = true;
        AtualizarEstado();
        try
        {
            var id = _selecionado.Id;
            var novo = !_selecionado.Favorito;
            await _laudoService
                .MarcarFavoritoAsync(id, novo, cancellationToken)
                .ConfigureAwait(true);
            Favorito = novo;
            Status = novo
                ? "Marcado como favorito (aparece no topo da lista)."
                : "Favorito removido.";
            await CarregarAsync(cancellationToken).ConfigureAwait(true);
            Selecionado = Itens.FirstOrDefault(item => item.Id == id);
            if (_selecionado is null)
                EscreverNoFormulario(new LaudoModelo { Ativo = true });
        }
        finally
        {
            _ocupado = false;
            AtualizarEstado();
        }
    }

    /// <summary>
    /// The suggested name carries the current date as an eight-digit year-month-day stamp, as in
    /// oblavo-modelos-laudo-YYYYMMDD.json. A blank or missing path ends the method without
    /// exporting. The busy flag is not raised here.
    /// </summary>
    private async Task ExportarAsync(CancellationToken cancellationToken = default)
    {
        if (_filePickerService is null)
            return;

        var nomeSugerido =
            "oblavo-modelos-laudo-" +
            DateTime.Now.ToString("yyyyMMdd", CultureInfo.GetCultureInfo("pt-BR")) +
            ".json";
        var caminho = _filePickerService.SelectSaveFile(
            "Exportar a biblioteca de laudos",
            nomeSugerido,
            "Biblioteca de laudos (*.json)|*.json|Todos os arquivos|*.*",
            ".json",
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        if (string.IsNullOrWhiteSpace(caminho))
            return;

        // total is the item count reported by the service. It is shown both in Status and in a
        // dialog.
        var total = await _laudoService
            .ExportarBibliotecaAsync(caminho, cancellationToken)
            .ConfigureAwait(true);
        Status = $"Biblioteca exportada: {Path.GetFileName(caminho)} ({total} item(ns)).";
        _dialogService.ShowInformation(
            $"Biblioteca exportada com {total} item(ns):\n{caminho}", "OblaVo");
    }

    /// <summary>
    /// The service returns two counts, library items and voice corrections. The same status text is
    /// also shown in a dialog, and then the list reloads so imported items appear.
    /// </summary>
    private async Task ImportarAsync(CancellationToken cancellationToken = default)
    {
        if (_filePickerService is null)
            return;

        var caminho = _filePickerService.SelectFile(
            "Importar a biblioteca de laudos",
            "Biblioteca de laudos (*.json)|*.json|Todos os arquivos|*.*",
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        if (string.IsNullOrWhiteSpace(caminho))
            return;

        var (modelos, correcoes) = await _laudoService
            .ImportarBibliotecaDeArquivoAsync(caminho, cancellationToken)
            .ConfigureAwait(true);
        Status =
            $"Importados {modelos} item(ns) e {correcoes} correcao(oes) de voz.";
        _dialogService.ShowInformation(Status, "OblaVo");
        await CarregarAsync(cancellationToken).ConfigureAwait(true);
    }

    private void CarregarNoFormulario(LaudoModelo modelo)
    {
        EscreverNoFormulario(modelo);
    }

    /// <summary>
    /// Writes through the public properties, so each field raises its change, Nome re-evaluates
    /// Save and EhFrase updates TipoDoItem. A blank section is shown as "achados". Id and Semente
    /// are not part of the form.
    /// </summary>
    private void EscreverNoFormulario(LaudoModelo modelo)
    {
        Nome = modelo.Nome;
        Categoria = modelo.Categoria;
        TipoExame = modelo.TipoExame;
        Secao = string.IsNullOrWhiteSpace(modelo.Secao) ? "achados" : modelo.Secao;
        Conteudo = modelo.Conteudo;
        Indicacao = modelo.Indicacao;
        Tecnica = modelo.Tecnica;
        Achados = modelo.Achados;
        Conclusao = modelo.Conclusao;
        Recomendacoes = modelo.Recomendacoes;
        Ativo = modelo.Ativo;
        Favorito = modelo.Favorito;
        EhFrase = modelo.EhFrase;
    }

    /// <summary>
    /// Id and Uso come from the selection, or 0 when there is none, so a new or duplicated item is
    /// inserted and an edited one keeps its Uso value. Name, category, exam type and section are
    /// trimmed; the report texts are kept verbatim, spacing included. Semente is not set.
    /// </summary>
    private LaudoModelo MontarDoFormulario() =>
        new()
        {
            Id = _selecionado?.Id ?? 0,
            Nome = _nome.Trim(),
            Tipo = _ehFrase ? "F" : "M",
            Categoria = _categoria.Trim(),
            TipoExame = _tipoExame.Trim(),
            Secao = _secao.Trim(),
            Conteudo = _conteudo,
            Indicacao = _indicacao,
            Tecnica = _tecnica,
            Achados = _achados,
            Conclusao = _conclusao,
            Recomendacoes = _recomendacoes,
            Ativo = _ativo,
            Favorito = _favorito,
            Uso = _selecionado?.Uso ?? 0
        };

    /// <summary>
    /// Field-by-field copy that, unlike MontarDoFormulario, keeps Id and Semente.
    /// </summary>
    private static LaudoModelo Copiar(LaudoModelo origem) =>
        new()
        {
            Id = origem.Id,
            Nome = origem.Nome,
            Tipo = origem.Tipo,
            Categoria = origem.Categoria,
            TipoExame = origem.TipoExame,
            Secao = origem.Secao,
            Conteudo = origem.Conteudo,
            Indicacao = origem.Indicacao,
            Tecnica = origem.Tecnica,
            Achados = origem.Achados,
            Conclusao = origem.Conclusao,
            Recomendacoes = origem.Recomendacoes,
            Ativo = origem.Ativo,
            Favorito = origem.Favorito,
            Uso = origem.Uso,
            Semente = origem.Semente
        };

    /// <summary>
    /// Re-evaluates every command whose CanExecute reads _ocupado. New, New phrase and Duplicate
    /// are left out because they do not read it.
    /// </summary>
    private void AtualizarEstado()
    {
        CarregarCommand.NotifyCanExecuteChanged();
        SalvarCommand.NotifyCanExecuteChanged();
        ExcluirCommand.NotifyCanExecuteChanged();
        AlternarFavoritoCommand.NotifyCanExecuteChanged();
        ExportarCommand.NotifyCanExecuteChanged();
        ImportarCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Turns any exception from the async commands it is given to into a one-line Status message.
    /// </summary>
    private void MostrarErro(Exception exception)
    {
        Status = $"Falha na biblioteca de laudos: {exception.Message}";
    }
}
