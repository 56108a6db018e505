/*
 * Shows the change trail of reports and prescriptions and exports a compliance report.
 * CarregarAsync fetches up to 300 events from AuditoriaService, optionally filtered by category,
 * and refills the bound Eventos collection. Changing Categoria starts a reload on its own.
 * ExportarAsync writes a report covering DiasRelatorio days, offers to open it, and disables its
 * own command through the _ocupado flag while it runs. Failures are reported through Status rather
 * than thrown to the user.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using OblaVo.Desktop.Infrastructure;
using OblaVo.Desktop.Models;
using OblaVo.Desktop.Services;

namespace OblaVo.Desktop.ViewModels;

/// <summary>
/// Trilha de alteracao dos laudos e receitas. So leitura + exportar do relatorio de conformidade.
/// </summary>
public sealed class AuditoriaViewModel : ObservableObject
{
    private readonly AuditoriaService _auditoria;
    private readonly IUserDialogService _dialogService;
    private readonly string _pastaDestino;
    private AuditoriaEventoUiModel? _selecionado;
    private bool _ocupado;
    /// <summary>
    /// This text stays visible until the first load finishes.
    /// </summary>
    private string _status = "Carregando a trilha...";
    private string _categoria = string.Empty;
    private int _diasRelatorio = 30;

    public AuditoriaViewModel(AuditoriaService auditoria, IUserDialogService dialogService, string pastaDestino)
    {
        _auditoria = auditoria ?? throw new ArgumentNullException(nameof(auditoria));
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        // A null folder becomes empty, which ExportarAsync reads as "use My Documents".
        _pastaDestino = pastaDestino ?? string.Empty;
        // Refresh has no enable condition, and exceptions that CarregarAsync does not catch go to
        // MostrarErro.
        AtualizarCommand = new AsyncRelayCommand(() => CarregarAsync(), onException: MostrarErro);
        ExportarCommand = new AsyncRelayCommand(ExportarAsync, () => !_ocupado, MostrarErro);
    }

    public ObservableCollection<AuditoriaEventoUiModel> Eventos { get; } = new();

    /// <summary>Categorias oferecidas no filtro; a vazia mostra tudo.</summary>
    public IReadOnlyList<string> Categorias { get; } = new[]
    {
        "", "laudo", "receita",
        "equipamento", "lixeira",
        "documento", "entrega",
    };

    public AsyncRelayCommand AtualizarCommand { get; }
    public AsyncRelayCommand ExportarCommand { get; }

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    /// <summary>Filtro de categoria — vazio mostra tudo.</summary>
    public string Categoria
    {
        get => _categoria;
        set
        {
            // A reload runs only when the value actually changes. The task is discarded, and
            // CarregarAsync handles I/O and invalid-operation errors itself.
            if (SetProperty(ref _categoria, value ?? string.Empty))
            {
                _ = CarregarAsync();
            }
        }
    }

    public AuditoriaEventoUiModel? Selecionado
    {
        get => _selecionado;
        set => SetProperty(ref _selecionado, value);
    }

    /// <summary>Janela, em dias, do relatorio de conformidade a ser gerado.</summary>
    public int DiasRelatorio
    {
        get => _diasRelatorio;
        // Values are clamped, so 0 becomes 1 and 5000 becomes 3650.
        set => SetProperty(ref _diasRelatorio, Math.Clamp(value, 1, 3650));
    }

    public async Task CarregarAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // An empty category is sent as null, meaning no filter. ConfigureAwait(true) resumes
            // on the captured context so the bound collection is updated there.
            var eventos = await _auditoria.ListarAsync(300,
                string.IsNullOrWhiteSpace(_categoria) ? null : _categoria,
                cancellationToken: cancellationToken).ConfigureAwait(true);

            // The same collection instance is cleared and refilled so existing bindings keep
            // tracking it.
            Eventos.Clear();
            foreach (var evento in eventos)
            {
                Eventos.Add(evento);
            }

            Status = eventos.Count == 0
                ? "Nenhum evento registrado ainda."
                : $"{eventos.Count} evento(s) na trilha (mais recentes primeiro).";
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            Status = "Nao consegui ler a trilha: " + ex.Message;
        }
    }

    private async Task ExportarAsync()
    {
        // The busy flag is set and announced before the first await so the button disables
        // immediately.
        _ocupado = true;
        ExportarCommand.NotifyCanExecuteChanged();

        try
        {
            var pasta = string.IsNullOrWhiteSpace(_pastaDestino)
                ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                : _pastaDestino;
            var arquivo = await _auditoria.ExportarRelatorioAsync(pasta, DiasRelatorio).ConfigureAwait(true);

            Status = "Relatorio gerado: " + arquivo;
            if (_dialogService.Confirm(
                $"Relatorio de conformidade gerado com os ultimos {DiasRelatorio} dia(s):\n\n" +
                $"{arquivo}\n\nQuer abrir o arquivo agora?", "OblaVo"))
            {
                try
                {
                    // UseShellExecute makes the operating system open the file with its associated
                    // application.
                    Process.Start(new ProcessStartInfo(arquivo) { UseShellExecute = true });
                }
                catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
                {
                    Status = "Relatorio gerado, mas nao consegui abrir automaticamente: " + ex.Message;
                }
            }
        }
        finally
        {
            // The finally block re-enables export even when generating the report throws; that
            // exception then reaches MostrarErro through the command.
            _ocupado = false;
            ExportarCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Both commands use this as their exception handler.
    /// </summary>
    private void MostrarErro(Exception exception)
    {
        Status = "Nao consegui concluir: " + exception.Message;
    }
}
