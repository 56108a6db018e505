/*
 * Builds the bulk-delivery list for a set of exams without opening dialogs. For each id it loads
 * the procedure, exports its report as PDF and collects the trimmed e-mail and phone, counting how
 * many exams lack each. PrepararAsync returns the model that the UI and ListaDeContatos consume.
 */
using System.Globalization;
using System.IO;
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

/// <summary>Monta a fila de envio sem abrir janelas: PDF, destinatário e telefone chegam prontos.</summary>
public sealed class EnvioEmMassaService
{
    private readonly IProcedureUiService _procedimentos;

    public EnvioEmMassaService(IProcedureUiService procedimentos)
    {
        _procedimentos = procedimentos ?? throw new ArgumentNullException(nameof(procedimentos));
    }

    public async Task<EnvioEmMassaUiModel> PrepararAsync(IEnumerable<long> ids, CancellationToken cancellationToken = default)
    {
        var itens = new List<EnvioEmMassaItemUiModel>();
        var semPdf = 0;
        var semEmail = 0;
        var semTelefone = 0;

        // Duplicates are removed before the 200 cap, so 250 ids with 60 repeats yield 190 exams;
        // ids with no procedure are skipped and appear in no counter.
        foreach (var id in ids.Distinct().Take(200))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var procedimento = await _procedimentos.GetByIdAsync(id, cancellationToken).ConfigureAwait(false);
            if (procedimento is null) continue;

            string pdf;
            // IO or invalid-operation failures during export leave the exam in the batch without a
            // PDF; other exception types propagate and end preparation.
            try { pdf = await _procedimentos.ExportReportAsync(id, ReportExportFormat.Pdf, cancellationToken).ConfigureAwait(false) ?? string.Empty; }
            catch (Exception ex) when (ex is IOException or InvalidOperationException)
            {
                // Sem PDF, o exame segue no lote com os contatos.
                pdf = string.Empty;
            }

            var email = (procedimento.Email ?? string.Empty).Trim();
            var telefone = (procedimento.Phone ?? string.Empty).Trim();
            // Counted after trimming, so contact data made only of whitespace counts as missing.
            if (string.IsNullOrEmpty(email)) semEmail++;
            if (string.IsNullOrEmpty(telefone)) semTelefone++;
            // A path is accepted only if the file exists now; otherwise the item gets an empty
            // path and the "Sem PDF" status.
            var pronto = !string.IsNullOrWhiteSpace(pdf) && File.Exists(pdf);
            if (!pronto) semPdf++;
            itens.Add(new EnvioEmMassaItemUiModel(
                id,
                (procedimento.PatientName ?? string.Empty).Trim(),
                email,
                telefone,
                pronto ? pdf : string.Empty,
                pronto ? "PDF pronto" : "Sem PDF"));
        }

        return new EnvioEmMassaUiModel { Itens = itens, SemPdf = semPdf, SemEmail = semEmail, SemTelefone = semTelefone };
    }

    /// <summary>Lista de contatos do lote em texto separado por ';'.</summary>
    public static string ListaDeContatos(EnvioEmMassaUiModel envio)
    {
        var texto = new System.Text.StringBuilder();
        // Header and rows are separated by ';' without quoting, one line per item in preparation
        // order; the WhatsApp column holds the normalized digits.
        texto.AppendLine("Exame;Paciente;E-mail;WhatsApp;Situacao");
        foreach (var item in envio.Itens)
        {
            texto.Append(item.IdProcedimento.ToString(CultureInfo.InvariantCulture)).Append(';')
                .Append(item.Paciente).Append(';')
                .Append(item.Email).Append(';')
                .Append(EnvioEmMassaItemUiModel.SomenteDigitos(item.Telefone)).Append(';')
                .Append(item.Situacao).AppendLine();
        }
        return texto.ToString();
    }
}
