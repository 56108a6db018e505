/*
 * Computes a clinical summary for a date range through RelatorioClinicoService over a repository
 * this window creates, then writes it into indicator text blocks, breakdown lists and an exam
 * grid. The repository is initialized on Loaded before the first calculation, and the initial
 * range is month-to-date. Each shortcut button first sets both date pickers and then recalculates.
 * The last computed result is stored and is what CSV export writes, so exporting needs a
 * calculation with at least one exam.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using OblaVo.Core.Storage;
using OblaVo.Desktop.Models;
using OblaVo.Desktop.Services;
using Microsoft.Win32;

namespace OblaVo.Desktop.Views;

/// <summary>
/// Janela de Relatórios do OblaVo. Calcula o resumo clínico de um período e permite exportá-lo em CSV.
/// </summary>
public partial class RelatorioWindow : Window
{
    private readonly RelatorioClinicoService _servico;
    private readonly OblaVoRepository _repositorio;
    /// <summary>
    /// Replaced by each CarregarAsync; the export reads whatever is stored here.
    /// </summary>
    private RelatorioClinicoUiModel _relatorio = RelatorioClinicoUiModel.Vazio;

    public RelatorioWindow()
    {
        InitializeComponent();
        // Each window builds its own repository and database over the default paths.
        var caminhos = OblaVoPaths.ResolveDefault();
        _repositorio = new OblaVoRepository(new OblaVoDatabase(caminhos));
        _servico = new RelatorioClinicoService(_repositorio);

        var hoje = DateTime.Today;
        // Month-to-date: on the 17th of a month the range runs from the 1st to the 17th.
        DataDe.SelectedDate = new DateTime(hoje.Year, hoje.Month, 1);
        DataAte.SelectedDate = hoje;
        // InitializeAsync must finish before the first load; ConfigureAwait(true) resumes on the
        // UI thread, which the control updates need.
        Loaded += async (_, _) => { await _repositorio.InitializeAsync().ConfigureAwait(true); await CarregarAsync().ConfigureAwait(true); };
    }

    /// <summary>Abre a janela de relatórios como diálogo modal.</summary>
    public static void Abrir(Window? owner)
    {
        var janela = new RelatorioWindow();
        if (owner is not null && owner.IsVisible)
        {
            janela.Owner = owner;
        }

        janela.ShowDialog();
    }

    // -- Filtros de período e atalhos -------------------------------------

    private async void OnCalcular(object sender, RoutedEventArgs eventArgs)
        => await CarregarAsync().ConfigureAwait(true);

    private async void OnHoje(object sender, RoutedEventArgs eventArgs)
    {
        DataDe.SelectedDate = DateTime.Today;
        DataAte.SelectedDate = DateTime.Today;
        await CarregarAsync().ConfigureAwait(true);
    }

    private async void OnMes(object sender, RoutedEventArgs eventArgs)
    {
        var hoje = DateTime.Today;
        DataDe.SelectedDate = new DateTime(hoje.Year, hoje.Month, 1);
        DataAte.SelectedDate = hoje;
        await CarregarAsync().ConfigureAwait(true);
    }

    private async void OnAno(object sender, RoutedEventArgs eventArgs)
    {
        var hoje = DateTime.Today;
        // Year-to-date: from January 1 of the current year to today.
        DataDe.SelectedDate = new DateTime(hoje.Year, 1, 1);
        DataAte.SelectedDate = hoje;
        await CarregarAsync().ConfigureAwait(true);
    }

    // -- Carregamento -----------------------------------------------------

    private async Task CarregarAsync()
    {
        // An empty picker falls back to today, so clearing both dates reports today only.
        var inicio = DataDe.SelectedDate ?? DateTime.Today;
        var fim = DataAte.SelectedDate ?? DateTime.Today;
        // For example, From on the 20th and To on the 5th become the 5th to the 20th; only the
        // local values are swapped, and the pickers keep what was chosen.
        if (fim < inicio)
        {
            // Datas invertidas são trocadas entre si.
            (inicio, fim) = (fim, inicio);
        }

        // Set before the await so the status is visible while the service runs.
        TextoResumo.Text = $"Calculando o período de {inicio:dd/MM/yyyy} a {fim:dd/MM/yyyy}...";

        // Without ConfigureAwait the continuation also resumes on the UI thread, where the control
        // updates below must run.
        _relatorio = await _servico.CarregarAsync(inicio, fim);

        // N0 with pt-BR groups thousands with a dot and shows no decimals, so 1234 is shown as
        // "1.234".
        var pt = CultureInfo.GetCultureInfo("pt-BR");
        TextoResumo.Text = $"Período {_relatorio.Periodo} — {_relatorio.Resumo}";
        IndExames.Text = _relatorio.Exames.ToString("N0", pt);
        IndPacientes.Text = _relatorio.Pacientes.ToString("N0", pt);
        IndFinalizados.Text = _relatorio.LaudosFinalizados.ToString("N0", pt);
        IndAssinados.Text = _relatorio.LaudosAssinados.ToString("N0", pt);
        IndPendentes.Text = $"{_relatorio.LaudosRascunho.ToString("N0", pt)} / {_relatorio.SemLaudo.ToString("N0", pt)}";
        IndMidias.Text = $"{_relatorio.Imagens.ToString("N0", pt)} / {_relatorio.Videos.ToString("N0", pt)}";
        // A blank average time is shown as a dash.
        IndTempo.Text = string.IsNullOrWhiteSpace(_relatorio.TempoMedioAteLaudo) ? "—" : _relatorio.TempoMedioAteLaudo;

        Preencher(ListaTipo, _relatorio.PorTipo);
        Preencher(ListaCrm, _relatorio.PorCrm);
        Preencher(ListaConvenio, _relatorio.PorConvenio);
        Preencher(ListaSexo, _relatorio.PorSexo);
        Preencher(ListaIdade, _relatorio.PorFaixaDeIdade);
        GradeExames.ItemsSource = _relatorio.ExamesDoPeriodo;
    }

    /// <summary>
    /// Builds the visual rows in code; an empty list gets a single gray placeholder line instead of
    /// no rows.
    /// </summary>
    private static void Preencher(System.Windows.Controls.ItemsControl lista, IReadOnlyList<RelatorioClinicoLinha> linhas)
    {
        var itens = new List<FrameworkElement>();
        if (linhas.Count == 0)
        {
            itens.Add(new System.Windows.Controls.TextBlock
            {
                FontSize = 11,
                Foreground = System.Windows.Media.Brushes.Gray,
                Text = "sem dados no período",
            });
        }
        else
        {
            foreach (var linha in linhas)
            {
                // Two columns: the label takes the remaining width and is trimmed with an
                // ellipsis, while the count column sizes to its text on the right.
                var grade = new System.Windows.Controls.Grid { Margin = new Thickness(0, 1, 0, 1) };
                grade.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grade.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });

                var rotulo = new System.Windows.Controls.TextBlock
                {
                    Text = linha.Rotulo,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    FontSize = 12,
                };
                var quantidade = new System.Windows.Controls.TextBlock
                {
                    Text = linha.QuantidadeTexto,
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 12,
                    Margin = new Thickness(8, 0, 0, 0),
                };
                System.Windows.Controls.Grid.SetColumn(quantidade, 1);
                grade.Children.Add(rotulo);
                grade.Children.Add(quantidade);
                itens.Add(grade);
            }
        }

        // A new list is assigned on every load, replacing the previous rows.
        lista.ItemsSource = itens;
    }

    // -- Exportar ----------------------------------------------------------

    private async void OnExportarCsv(object sender, RoutedEventArgs eventArgs)
    {
        // Export is refused whenever the stored result has zero exams.
        if (_relatorio.Exames == 0)
        {
            System.Windows.MessageBox.Show(this,
                "Calcule um período com exames antes de exportar.",
                "Relatórios OblaVo", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        // The suggested name uses an invariant-culture timestamp; at 14:05 it ends in "-1405.csv".
        var dialog = new SaveFileDialog
        {
            Title = "Salvar o relatório em CSV",
            FileName = "OblaVo-relatorio-" + DateTime.Now.ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture) + ".csv",
            Filter = "CSV (Excel)|*.csv",
            DefaultExt = ".csv",
        };

        // Cancelling the dialog returns without writing anything.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // Only I/O and permission errors are caught and shown as warnings; any other exception
        // leaves this async void handler.
        try
        {
            // The message shows the path returned by the service.
            var caminho = await RelatorioClinicoService.ExportarCsvAsync(_relatorio, dialog.FileName).ConfigureAwait(true);
            _ = System.Windows.MessageBox.Show(this,
                "Relatório salvo em:" + Environment.NewLine + caminho,
                "Relatórios OblaVo", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
        catch (IOException erro)
        {
            _ = System.Windows.MessageBox.Show(this, "Não foi possível salvar o CSV: " + erro.Message,
                "Relatórios OblaVo", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        catch (UnauthorizedAccessException erro)
        {
            _ = System.Windows.MessageBox.Show(this, "Sem permissão para salvar nesse local: " + erro.Message,
                "Relatórios OblaVo", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }
}
