/*
 * Wraps one Services.AgendaItem for display in the appointment list. The constructor copies every
 * field once, and the text properties (date, time, weekday, detail line, contact, notice summary)
 * are recomputed from those copies each time they are read. Only the status, label, notice count
 * and notice channel can change afterwards, through AtualizarStatus and RegistrarAviso. Those
 * methods raise change notifications so bound views refresh the affected columns.
 */
using System.Globalization;
using OblaVo.Desktop.Infrastructure;

namespace OblaVo.Desktop.ViewModels;

/// <summary>
/// Item da agenda exibido na lista de agendamentos.
/// </summary>
public sealed class AgendaItemViewModel : ObservableObject
{
    /// <summary>
    /// These four fields are the only mutable state; every other value is fixed at construction.
    /// </summary>
    private string _status;
    private string _statusRotulo;
    private int _avisos;
    private string _avisoMeio;

    public AgendaItemViewModel(Services.AgendaItem item)
    {
        IdAgenda = item.IdAgenda;
        DataHora = item.DataHora;
        Paciente = item.Paciente;
        Telefone = item.Telefone;
        TelefoneWhatsApp = item.TelefoneWhatsApp;
        Email = item.Email;
        TipoExame = item.TipoExame;
        Convenio = item.Convenio;
        Sala = item.Sala;
        Crm = item.Crm;
        DuracaoTexto = item.DuracaoTexto;
        Observacao = item.Observacao;
        _status = item.Status;
        _statusRotulo = item.StatusRotulo;
        _avisos = item.Avisos;
        _avisoMeio = item.AvisoMeio;
    }

    public int IdAgenda { get; }
    public DateTime DataHora { get; }
    public string Paciente { get; }
    public string Telefone { get; }
    public string TelefoneWhatsApp { get; }
    public string Email { get; }
    public string TipoExame { get; }
    public string Convenio { get; }
    public string Sala { get; }
    public string Crm { get; }
    public string DuracaoTexto { get; }
    public string Observacao { get; }

    /// <summary>
    /// DateTime.MinValue is treated as "no date", so all three date texts come out empty instead of
    /// a bogus year-1 date.
    /// </summary>
    public string DataTexto => DataHora == DateTime.MinValue ? string.Empty : DataHora.ToString("dd/MM/yyyy", CultureInfo.GetCultureInfo("pt-BR"));
    public string HoraTexto => DataHora == DateTime.MinValue ? string.Empty : DataHora.ToString("HH:mm", CultureInfo.InvariantCulture);
    /// <summary>
    /// The weekday name uses the pt-BR culture, so it comes out in Portuguese.
    /// </summary>
    public string DiaSemana => DataHora == DateTime.MinValue ? string.Empty : DataHora.ToString("dddd", CultureInfo.GetCultureInfo("pt-BR"));

    /// <summary>Linha resumida: exame · convenio · sala · CRM (so o que veio preenchido).</summary>
    public string Detalhe
    {
        get
        {
            // Blank parts are skipped and the rest are trimmed, so TipoExame " ECG ", an empty
            // Convenio, Sala "2" and Crm "123" give "ECG · 2 · CRM 123".
            var partes = new List<string>();
            if (!string.IsNullOrWhiteSpace(TipoExame)) partes.Add(TipoExame.Trim());
            if (!string.IsNullOrWhiteSpace(Convenio)) partes.Add(Convenio.Trim());
            if (!string.IsNullOrWhiteSpace(Sala)) partes.Add(Sala.Trim());
            if (!string.IsNullOrWhiteSpace(Crm)) partes.Add($"CRM {Crm.Trim()}");
            return string.Join(" · ", partes);
        }
    }

    /// <summary>Como contatar o paciente.</summary>
    public string ContatoTexto
    {
        get
        {
            // The phone takes priority, and the e-mail is appended when both exist; an e-mail
            // alone is shown by itself, and the fixed text covers neither.
            if (!string.IsNullOrWhiteSpace(Telefone))
                return Telefone.Trim() + (string.IsNullOrWhiteSpace(Email) ? string.Empty : $" · {Email.Trim()}");
            if (!string.IsNullOrWhiteSpace(Email)) return Email.Trim();
            return "sem telefone e sem e-mail";
        }
    }

    public string Status => _status;
    /// <summary>
    /// A blank label falls back to "agendado".
    /// </summary>
    public string StatusRotulo => string.IsNullOrWhiteSpace(_statusRotulo) ? "agendado" : _statusRotulo;

    /// <summary>
    /// With 2 notices sent via "email" this reads "2 aviso(s) por email"; an empty channel prints
    /// "?" in its place.
    /// </summary>
    public string AvisoTexto => _avisos <= 0
        ? "sem aviso enviado"
        : $"{_avisos.ToString(CultureInfo.InvariantCulture)} aviso(s) por {(_avisoMeio.Length == 0 ? "?" : _avisoMeio)}";

    /// <summary>Reflete a mudanca de estado na lista.</summary>
    public void AtualizarStatus(string status, string rotulo)
    {
        _status = status;
        // A blank label makes the raw status serve as the label.
        _statusRotulo = string.IsNullOrWhiteSpace(rotulo) ? status : rotulo;
        // Both properties are raised because each one reads a field that changed.
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(StatusRotulo));
    }

    /// <summary>Reflete na lista que mais um aviso foi enviado e por qual meio.</summary>
    public void RegistrarAviso(string meio)
    {
        // Only AvisoTexto is raised, as it is the only public property built from these two
        // fields.
        _avisos++;
        _avisoMeio = meio;
        OnPropertyChanged(nameof(AvisoTexto));
    }
}
