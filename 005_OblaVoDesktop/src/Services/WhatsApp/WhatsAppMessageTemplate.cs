namespace OblaVo.Desktop.Services.WhatsApp;

/// <summary>
/// Modelo de mensagem reutilizável. O texto acompanha o arquivo como legenda.
/// </summary>
public sealed record WhatsAppMessageTemplate(string Id, string Nome, string Texto, bool DaClinica = false);
