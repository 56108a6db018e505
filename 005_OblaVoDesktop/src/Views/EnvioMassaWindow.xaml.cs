/*
 * Lists exams from the local archive for a chosen date range, lets the user tick some, and has the
 * bulk-delivery service build PDFs and contact data for them. The Copy e-mails, Copy contacts,
 * Export, Open folder and WhatsApp handlers all act on that result. EnvioMassaLinha rows raise
 * PropertyChanged for their selection, so the grid checkboxes follow the mark-all and unmark
 * loops. The window keeps the last prepared result in _preparado, and every action handler reads
 * it. _proximoWhatsApp walks that result's WhatsApp list one patient per click.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using OblaVo.Core.Storage;
using OblaVo.Desktop.Models;
using OblaVo.Desktop.Services;
using Microsoft.Win32;

namespace OblaVo.Desktop.Views;

/// <summary>
/// Linha selecionável da grade de busca do envio em massa (um exame do período).
/// </summary>
public sealed class EnvioMassaLinha : INotifyPropertyChanged
{
    private bool _selecionado;

    /// <summary>Cria a linha a partir do item de busca do acervo.</summary>
    public EnvioMassaLinha(long id, string data, string paciente, string tipo, string crm, string situacao, DateTimeOffset? quando)
    {
        Id = id;
        Data = data;
        Paciente = paciente;
        Tipo = tipo;
        Crm = crm;
        Situacao = situacao;
        Quando = quando;
    }

    /// <summary>Notifica a grade quando a seleção muda.</summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Id do exame no acervo.</summary>
    public long Id { get; }

    /// <summary>Data formatada do exame.</summary>
    public string Data { get; }

    /// <summary>Nome do paciente.</summary>
    public string Paciente { get; }

    /// <summary>Tipo de exame.</summary>
    public string Tipo { get; }

    /// <summary>CRM do médico.</summary>
    public string Crm { get; }

    /// <summary>Situação do exame.</summary>
    public string Situacao { get; }

    /// <summary>Data do exame.</summary>
    public DateTimeOffset? Quando { get; }

    /// <summary>Se o exame entra na preparação do envio.</summary>
    public bool Selecionado
    {
        get => _selecionado;
        set
        {
            // Notifies only on a real change, so marking an already marked row raises no event.
            if (_selecionado == value)
            {
                return;
            }

            _selecionado = value;
            // This event is what makes the grid checkbox update when OnMarcarTodos or OnDesmarcar
            // change rows in code rather than through a click.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selecionado)));
        }
    }
}

/// <summary>
/// Botão "E-mail em massa": escolhe um período, marca os exames a entregar, gera todos os
/// PDFs da entrega na hora, abre a pasta com os arquivos e monta a lista multi-paciente
/// (e-mails para copiar de uma vez e WhatsApp um a um).
/// </summary>
public partial class EnvioMassaWindow : Window
{
    private readonly IProcedureUiService _procedimentos;
    private readonly EnvioEmMassaService _envio;
    /// <summary>
    /// Rows of the last search. BuscarAsync clears and refills this same instance, which is also
    /// the grid's ItemsSource.
    /// </summary>
    private readonly List<EnvioMassaLinha> _linhas = new();

    /// <summary>
    /// It starts as the empty model, so the action handlers find nothing to act on before a
    /// preparation. It is only assigned when PrepararAsync succeeds, so a failed preparation leaves
    /// the previous result in place.
    /// </summary>
    private EnvioEmMassaUiModel _preparado = EnvioEmMassaUiModel.Vazio;
    /// <summary>
    /// Index into _preparado.ComWhatsApp of the next patient to open. It is reset to 0 after each
    /// successful preparation.
    /// </summary>
    private int _proximoWhatsApp;

    /// <summary>Inicializa a janela com o acervo de exames da clínica.</summary>
    public EnvioMassaWindow()
    {
        InitializeComponent();
        var paths = OblaVoPaths.ResolveDefault();
        var repository = new OblaVoRepository(new OblaVoDatabase(paths));
        // InitializeAsync is started but not awaited here. The returned task is passed to the
        // settings and procedure services.
        var startup = repository.InitializeAsync();
        var settings = new PersistentSettingsUiService(paths, repository, startup);
        _procedimentos = DesktopComposition.CreateProcedureService(repository, paths, settings, startup);
        _envio = new EnvioEmMassaService(_procedimentos);

        // The default range runs from the first day of the current month to today. On the 17th,
        // for example, it covers days 1 to 17.
        var hoje = DateTime.Today;
        DataDe.SelectedDate = new DateTime(hoje.Year, hoje.Month, 1);
        DataAte.SelectedDate = hoje;
        // Runs a first search once the window is shown, so the grid opens filled.
        // ConfigureAwait(true) keeps the continuation on the UI thread, which it needs because
        // BuscarAsync writes to controls.
        Loaded += async (_, _) => await BuscarAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Abre a janela de envio em massa como diálogo do app.
    /// </summary>
    /// <param name="owner">Janela dona.</param>
    public static void Abrir(Window owner)
    {
        var janela = new EnvioMassaWindow();
        if (owner is not null && owner.IsVisible)
        {
            janela.Owner = owner;
        }

        janela.ShowDialog();
    }

    private async void OnBuscar(object sender, RoutedEventArgs eventArgs)
    {
        await BuscarAsync().ConfigureAwait(true);
    }

    private void OnMarcarTodos(object sender, RoutedEventArgs eventArgs)
    {
        foreach (var linha in _linhas)
        {
            linha.Selecionado = true;
        }
    }

    private void OnDesmarcar(object sender, RoutedEventArgs eventArgs)
    {
        foreach (var linha in _linhas)
        {
            linha.Selecionado = false;
        }
    }

    private async Task BuscarAsync()
    {
        // An empty picker falls back to today. .Date drops the time, so the range compares whole
        // calendar days.
        var de = (DataDe.SelectedDate ?? DateTime.Today).Date;
        var ate = (DataAte.SelectedDate ?? DateTime.Today).Date;
        // A reversed range is swapped rather than rejected. For example, 20/03 to 05/03 becomes
        // 05/03 to 20/03.
        if (ate < de)
        {
            (de, ate) = (ate, de);
        }

        TextoResumo.Text = "Buscando exames do período...";
        _linhas.Clear();

        try
        {
            // Searches with an empty term and filters by period here in memory. Dates are compared
            // in local time with both ends inclusive, and items without a ProcedureDate are
            // skipped.
            var itens = await _procedimentos.SearchAsync(string.Empty).ConfigureAwait(true);
            foreach (var item in itens)
            {
                if (item.ProcedureDate is { } quando
                    && quando.LocalDateTime.Date >= de
                    && quando.LocalDateTime.Date <= ate)
                {
                    _linhas.Add(new EnvioMassaLinha(
                        item.Id,
                        quando.LocalDateTime.ToString("dd/MM/yyyy HH:mm"),
                        item.PatientName,
                        item.ProcedureName,
                        item.Crm,
                        item.Status,
                        quando));
                }
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            TextoResumo.Text = $"Não foi possível ler o acervo local: {ex.Message}";
            return;
        }

        // List does not raise collection-change events, and the same instance is assigned again.
        // Setting null first forces the grid to rebind and show the new rows.
        GradeExames.ItemsSource = null;
        GradeExames.ItemsSource = _linhas;
        TextoResumo.Text = _linhas.Count == 0
            ? "Nenhum exame no período escolhido."
            : $"{_linhas.Count} exame(s) no período. Marque os que vão ser entregues e clique em Preparar envio.";
    }

    private async void OnPreparar(object sender, RoutedEventArgs eventArgs)
    {
        var ids = _linhas.Where(linha => linha.Selecionado).Select(linha => linha.Id).ToList();
        if (ids.Count == 0)
        {
            MessageBox.Show(this, "Marque pelo menos um exame para preparar a entrega.", "Envio em massa",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Disabled so repeated clicks cannot start overlapping preparations. The finally block
        // re-enables it after success or failure.
        BotaoPreparar.IsEnabled = false;
        TextoResumo.Text = $"Gerando o PDF de {ids.Count} exame(s)...";
        try
        {
            _preparado = await _envio.PrepararAsync(ids).ConfigureAwait(true);
            // Restarts the WhatsApp sequence at the first patient of the new result.
            _proximoWhatsApp = 0;
            TextoResumo.Text = _preparado.Resumo;
            TextoWhatsApp.Text = _preparado.ComWhatsApp.Count == 0
                ? "Nenhum paciente dos selecionados tem telefone cadastrado."
                : $"WhatsApp pronto para {_preparado.ComWhatsApp.Count} paciente(s): clique em \"Abrir WhatsApp (próximo)\".";
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            TextoResumo.Text = $"Não foi possível preparar a entrega: {ex.Message}";
        }
        finally
        {
            BotaoPreparar.IsEnabled = true;
        }
    }

    private void OnAbrirPasta(object sender, RoutedEventArgs eventArgs)
    {
        var primeiro = _preparado.Anexos.FirstOrDefault();
        // Only the first attachment's directory is opened. When nothing has been prepared there is
        // no attachment, pasta stays null, and the user is asked to prepare first.
        var pasta = primeiro is null ? null : Path.GetDirectoryName(primeiro);
        if (pasta is null)
        {
            MessageBox.Show(this, "Prepare o envio primeiro: os PDFs são gerados nessa etapa.", "Envio em massa",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // UseShellExecute makes the shell open the folder in the file explorer. On .NET (Core) its
        // default is false, and a folder path could not be started without it.
        Process.Start(new ProcessStartInfo(pasta) { UseShellExecute = true });
    }

    private void OnCopiarEmails(object sender, RoutedEventArgs eventArgs)
    {
        // An empty recipient list joins to an empty string, which is what the length check below
        // catches.
        var emails = string.Join("; ", _preparado.Destinatarios);
        if (emails.Length == 0)
        {
            MessageBox.Show(this, "Nenhum e-mail encontrado nos exames preparados.", "Envio em massa",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        Clipboard.SetText(emails);
        // The count shown is the number of characters copied, not the number of addresses.
        TextoWhatsApp.Text = $"{emails.Length} caractere(s) de e-mail copiados. Cole no campo \"Para\" do e-mail com os PDFs anexados.";
    }

    private void OnCopiarContatos(object sender, RoutedEventArgs eventArgs)
    {
        // Returns silently when nothing is prepared, unlike OnExportar, which shows a message.
        if (_preparado.Itens.Count == 0)
        {
            return;
        }

        Clipboard.SetText(EnvioEmMassaService.ListaDeContatos(_preparado));
        TextoWhatsApp.Text = "Lista de contatos copiada (exame; paciente; e-mail; WhatsApp; situação).";
    }

    private async void OnExportar(object sender, RoutedEventArgs eventArgs)
    {
        if (_preparado.Itens.Count == 0)
        {
            MessageBox.Show(this, "Prepare o envio primeiro.", "Envio em massa",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialogo = new SaveFileDialog
        {
            Title = "Salvar a lista de contatos",
            FileName = $"OblaVo-contatos-{DateTime.Now.ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture)}.csv",
            Filter = "CSV (Excel)|*.csv",
            DefaultExt = ".csv",
        };
        // ShowDialog returns bool?. Cancel gives false and closing the dialog can give null; both
        // end the export.
        if (dialogo.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // Writes the same text that OnCopiarContatos puts on the clipboard.
            await File.WriteAllTextAsync(dialogo.FileName, EnvioEmMassaService.ListaDeContatos(_preparado)).ConfigureAwait(true);
            TextoWhatsApp.Text = $"Lista salva em {dialogo.FileName}";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, $"Não foi possível salvar a lista: {ex.Message}", "Envio em massa",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnWhatsApp(object sender, RoutedEventArgs eventArgs)
    {
        var comWhatsApp = _preparado.ComWhatsApp;
        // Skips entries whose link is blank and leaves the cursor on the next usable one.
        while (_proximoWhatsApp < comWhatsApp.Count && string.IsNullOrWhiteSpace(comWhatsApp[_proximoWhatsApp].WhatsAppLink))
        {
            _proximoWhatsApp++;
        }

        if (_proximoWhatsApp >= comWhatsApp.Count)
        {
            MessageBox.Show(this, "Não há mais pacientes com telefone nesta preparação.", "Envio em massa",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The post-increment opens the current entry and moves the cursor. With 3 entries, opening
        // the second leaves the cursor at 2 and reports 1 remaining; Math.Max keeps the count from
        // going below zero.
        var item = comWhatsApp[_proximoWhatsApp++];
        Process.Start(new ProcessStartInfo(item.WhatsAppLink!) { UseShellExecute = true });
        TextoWhatsApp.Text = $"WhatsApp aberto para {item.Paciente} (exame {item.IdProcedimento}). Restam {Math.Max(0, comWhatsApp.Count - _proximoWhatsApp)} paciente(s).";
    }
}
