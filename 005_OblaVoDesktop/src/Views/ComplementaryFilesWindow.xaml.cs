/*
 * Lists, adds and removes the complementary files attached to one procedure through a
 * ComplementaryFileImporter. The list is rebuilt into an observable collection on load and after
 * each finished import or removal, with each entry reduced to an id, a name and a line of size,
 * extension and date. Adding asks the picker for files and awaits the import while a Progress
 * callback updates the bar and text. A flag together with the disabled button stops a second
 * import from starting. Errors while loading, importing or removing are shown in the status text
 * instead of propagating.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using OblaVo.Core.Media;
using OblaVo.Core.Models;
using OblaVo.Desktop.Services;

namespace OblaVo.Desktop.Views;

/// <summary>
/// A row shown in the list. Id is the value passed to RemoveAsync, and the record is read back from
/// the remove button's Tag.
/// </summary>
public sealed record ComplementaryItemView(long Id, string Nome, string Detalhe);

public partial class ComplementaryFilesWindow : Window
{
    private readonly ComplementaryFileImporter _importer;
    private readonly IFilePickerService _picker;
    private readonly long _procedureId;
    private readonly ObservableCollection<ComplementaryItemView> _items = new();
    /// <summary>
    /// True while an import runs; Adicionar_Click returns at once while it is set.
    /// </summary>
    private bool _importing;

    public ComplementaryFilesWindow(
        ComplementaryFileImporter importer,
        IFilePickerService picker,
        long procedureId,
        string? patientName,
        string? procedureName)
    {
        ArgumentNullException.ThrowIfNull(importer);
        ArgumentNullException.ThrowIfNull(picker);

        _importer = importer;
        _picker = picker;
        _procedureId = procedureId;

        InitializeComponent();
        ListaArquivos.ItemsSource = _items;

        // The label falls back to "Procedimento" when there is no patient name, and a procedure
        // name is always appended after a dash; for example, no patient and procedure X gives
        // "Procedimento - X".
        var rotulo = string.IsNullOrWhiteSpace(patientName) ? "Procedimento" : patientName!;
        if (!string.IsNullOrWhiteSpace(procedureName))
        {
            rotulo += " - " + procedureName;
        }
        TextoPaciente.Text = rotulo;
        TextoPasta.Text = "Os arquivos deste procedimento ficam em: " + _importer.GetComplementaryFolder(procedureId);
        TextoPermitidos.Text =
            "Videos (MP4, MOV, MKV, AVI, WMV...), imagens (JPG, PNG, GIF, BMP, WEBP, TIFF), PDF, Word/Excel/PowerPoint, " +
            "OpenDocument, TXT/RTF/CSV, DICOM (DCM/DICOM/IMA) e pacotes ZIP/RAR/7Z.";
        TextoBloqueados.Text = "Programas e scripts (EXE, MSI, BAT, CMD, VBS, PS1, DLL e afins) sao bloqueados.";

        Loaded += (_, _) => Recarregar();
    }

    private void Recarregar()
    {
        try
        {
            _items.Clear();
            foreach (var item in _importer.ListAsync(_procedureId).GetAwaiter().GetResult())
            {
                _items.Add(new ComplementaryItemView(
                    item.IdProcedimentoComplementar,
                    item.Nome ?? "(sem nome)",
                    DescreverDetalhe(item)));
            }
            // The empty-list message is shown only when no items were loaded; if loading throws,
            // the message keeps its previous visibility.
            TextoVazio.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception exception)
        {
            TextoStatus.Text = "Nao foi possivel ler os arquivos complementares: " + exception.Message;
        }
    }

    private static string DescreverDetalhe(ProcedimentoComplementar item)
    {
        // A missing size counts as 0, and an empty extension or date is left out, so a 2048-byte
        // item with extension PDF and no date reads "2.0 KB - PDF", using the current culture's
        // decimal separator.
        var tamanho = DescreverTamanho(item.Tamanho ?? 0);
        var data = string.IsNullOrWhiteSpace(item.Data) ? "" : " - " + item.Data;
        var extensao = string.IsNullOrWhiteSpace(item.Extensao) ? "" : " - " + item.Extensao;
        return tamanho + extensao + data;
    }

    private static string DescreverTamanho(long bytes)
    {
        // Sizes step by 1024: below 1 MiB the size is shown in KB with one decimal, below 1 GiB in
        // MB, and above that in GB with two decimals. For example, 500 bytes gives 0.5 KB and
        // 1,572,864 bytes gives 1.5 MB.
        if (bytes <= 0)
        {
            return "0 KB";
        }
        if (bytes < 1024L * 1024)
        {
            return (bytes / 1024.0).ToString("0.0", CultureInfo.CurrentCulture) + " KB";
        }
        if (bytes < 1024L * 1024 * 1024)
        {
            return (bytes / (1024.0 * 1024)).ToString("0.0", CultureInfo.CurrentCulture) + " MB";
        }
        return (bytes / (1024.0 * 1024 * 1024)).ToString("0.00", CultureInfo.CurrentCulture) + " GB";
    }

    private async void Adicionar_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (_importing)
        {
            return;
        }

        var arquivos = _picker.SelectSendableFiles("Adicionar outros videos ou arquivos complementares");
        if (arquivos.Count == 0)
        {
            return;
        }

        _importing = true;
        BotaoAdicionar.IsEnabled = false;
        BarraProgresso.Value = 0;
        TextoStatus.Text = "Copiando " + arquivos.Count.ToString(CultureInfo.CurrentCulture) + " arquivo(s) para o armazenamento do OblaVo...";

        try
        {
            // The Progress object is created on the UI thread, so AtualizarProgresso runs there
            // and can update controls.
            var progress = new Progress<ComplementaryImportProgress>(AtualizarProgresso);
            // ConfigureAwait(true) resumes on the UI thread, which Recarregar and the status text
            // need.
            var resumo = await _importer.ImportAsync(_procedureId, arquivos, progress).ConfigureAwait(true);
            Recarregar();
            TextoStatus.Text = DescreverResumo(resumo);
        }
        catch (Exception exception)
        {
            TextoStatus.Text = "Nao foi possivel importar agora: " + exception.Message;
        }
        finally
        {
            // The reset is in finally, so the button is re-enabled and the bar cleared after
            // either success or failure.
            _importing = false;
            BotaoAdicionar.IsEnabled = true;
            BarraProgresso.Value = 0;
            TextoProgresso.Text = "";
        }
    }

    private void AtualizarProgresso(ComplementaryImportProgress progresso)
    {
        // The bar moves only when the total is known. For example, 25 MB copied of 100 MB gives
        // 25, and the clamp keeps the value within 0 to 100.
        if (progresso.TotalBytes > 0)
        {
            var porcentagem = (double)progresso.CopiedBytes / progresso.TotalBytes * 100.0;
            BarraProgresso.Value = Math.Clamp(porcentagem, 0, 100);
        }

        TextoProgresso.Text =
            $"{progresso.FileName} ({progresso.Index}/{progresso.Total}) - " +
            $"{DescreverTamanho(progresso.CopiedBytes)} de {DescreverTamanho(progresso.TotalBytes)}";
    }

    private static string DescreverResumo(ComplementaryImportSummary resumo)
    {
        var texto = resumo.SuccessCount.ToString(CultureInfo.CurrentCulture) +
                    " arquivo(s) copiado(s) para o armazenamento do OblaVo (" +
                    DescreverTamanho(resumo.TotalBytes) + ").";
        // Rejected files are listed by name and message, separated by " | ".
        if (resumo.FailureCount != 0)
        {
            var falhas = resumo.Items.Where(item => !item.Success).Select(item => item.FileName + ": " + item.Message);
            texto += " Recusados: " + string.Join(" | ", falhas);
        }
        return texto;
    }

    private async void Remover_Click(object sender, RoutedEventArgs eventArgs)
    {
        // The clicked button's Tag carries the row's ComplementaryItemView; any other sender is
        // ignored.
        if (sender is not FrameworkElement { Tag: ComplementaryItemView item })
        {
            return;
        }

        var resposta = MessageBox.Show(this,
            "Remover \"" + item.Nome + "\" deste procedimento?" +
            "\n\nSomente a copia guardada pelo OblaVo e apagada. O arquivo original no seu computador, " +
            "HD externo ou pendrive nao e afetado.",
            "OblaVo", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (resposta != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            var removidoAgora = await _importer.RemoveAsync(item.Id).ConfigureAwait(true);
            // A false result means the record was already gone, which is reported as information
            // rather than as an error.
            TextoStatus.Text = removidoAgora
                ? "Arquivo removido deste procedimento: " + item.Nome
                : "Este arquivo ja nao estava vinculado ao procedimento.";
            Recarregar();
        }
        catch (Exception exception)
        {
            TextoStatus.Text = "Nao foi possivel remover agora: " + exception.Message;
        }
    }

    private void Fechar_Click(object sender, RoutedEventArgs eventArgs)
    {
        Close();
    }

    private void AbrirDicom_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Only the picker service is needed here; without it, a status message is shown and the
        // viewer does not open.
        var picker = DesktopComposition.FilePickerServiceAtual;
        if (picker is null)
        {
            TextoStatus.Text = "O visualizador DICOM nao esta disponivel neste computador.";
            return;
        }

        var pasta = _importer.GetComplementaryFolder(_procedureId);
        // The folder is created if it is missing, so the DICOM viewer is given an existing path.
        if (!System.IO.Directory.Exists(pasta))
        {
            System.IO.Directory.CreateDirectory(pasta);
        }
        DicomViewerWindow.AbrirCom(Owner, picker, [pasta]);
    }
}
