namespace OblaVo.Desktop.Services.WhatsApp;

/// <summary>
/// Arquivo pronto para o motor: o original ou o vídeo comprimido. Quem envia apaga CleanupPath
/// depois do envio; null quando o original segue como está.
/// </summary>
public sealed record WhatsAppPreparedFile(
    string FilePath,
    string FileName,
    WhatsAppMediaKind Kind,
    long SizeBytes,
    bool Compressed,
    string? CleanupPath);
