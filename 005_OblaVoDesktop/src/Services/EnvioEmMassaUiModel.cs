/*
 * Holds the result of bulk-delivery preparation: one immutable record per exam and a container
 * with the counters taken during preparation. Most members are recomputed on each read, so lists
 * such as Anexos and Destinatarios re-query the items and recheck the PDF files every time.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace OblaVo.Desktop.Services;

/// <summary>Item do envio em massa: laudo em PDF, destinatário e telefone do exame.</summary>
public sealed record EnvioEmMassaItemUiModel(
    long IdProcedimento,
    string Paciente,
    string Email,
    string Telefone,
    string PdfCaminho,
    string Situacao)
{
    public bool TemEmail => !string.IsNullOrWhiteSpace(Email);
    public bool TemTelefone => !string.IsNullOrWhiteSpace(Telefone);
    /// <summary>
    /// Rechecks the file on every read, so a PDF deleted after preparation drops out of Anexos and
    /// the summary.
    /// </summary>
    public bool Pronto => !string.IsNullOrWhiteSpace(PdfCaminho) && File.Exists(PdfCaminho);

    /// <summary>Prepara o link só quando existe telefone.</summary>
    public string WhatsAppLink =>
        TemTelefone
            ? "https://wa.me/" + SomenteDigitos(Telefone) + "?text=" +
              System.Uri.EscapeDataString("Ola, " + Paciente + "! Seu laudo do exame " +
                                          IdProcedimento.ToString(System.Globalization.CultureInfo.InvariantCulture) + " esta pronto. Qualquer duvida, estamos a disposicao.")
            : string.Empty;

    internal static string SomenteDigitos(string telefone)
    {
        var digitos = new System.Text.StringBuilder(telefone.Length);
        foreach (var item in telefone)
        {
            if (char.IsDigit(item)) digitos.Append(item);
        }

        var telefoneLimpo = digitos.ToString();
        // Keeps digits only; 10 or 11 digits get 55 prepended, e.g. "(11) 98765-4321" becomes
        // 11987654321 and then 5511987654321, while other lengths pass unchanged.
        return telefoneLimpo.Length is 10 or 11 ? "55" + telefoneLimpo : telefoneLimpo;
    }
}

public sealed class EnvioEmMassaUiModel
{
    /// <summary>
    /// Shared empty instance with no items, for which Resumo reports that no exam was selected.
    /// </summary>
    public static EnvioEmMassaUiModel Vazio { get; } = new();
    public IReadOnlyList<EnvioEmMassaItemUiModel> Itens { get; init; } = System.Array.Empty<EnvioEmMassaItemUiModel>();
    /// <summary>
    /// Filters only by phone presence, whether or not the item has a PDF.
    /// </summary>
    public IReadOnlyList<EnvioEmMassaItemUiModel> ComWhatsApp => Itens.Where(item => item.TemTelefone).ToList();
    public int SemPdf { get; init; }
    public int SemEmail { get; init; }
    public int SemTelefone { get; init; }

    /// <summary>E-mails diferentes encontrados, sem repetir.</summary>
    public IReadOnlyList<string> Destinatarios =>
        Itens.Where(item => item.TemEmail).Select(item => item.Email.Trim()).Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();

    public IReadOnlyList<string> Anexos => Itens.Where(item => item.Pronto).Select(item => item.PdfCaminho).ToList();

    public string Resumo
    {
        get
        {
            if (Itens.Count == 0) return "Nenhum exame selecionado.";
            var resumo = $"{Itens.Count} exame(s) preparado(s); {Anexos.Count} PDF(s) gerado(s) e {Destinatarios.Count} e-mail(s) encontrado(s).";
            // Each missing-data sentence is added only when its counter is above zero.
            if (SemTelefone > 0) resumo += $" {SemTelefone} sem telefone para WhatsApp.";
            if (SemEmail > 0) resumo += $" {SemEmail} sem e-mail cadastrado.";
            if (SemPdf > 0) resumo += $" {SemPdf} sem laudo/PDF.";
            return resumo;
        }
    }
}
