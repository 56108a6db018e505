/*
 * Carries a WhatsApp QR code with its size, module string, expiry and issue time.
 */
namespace OblaVo.Desktop.Services.WhatsApp;

public sealed record WhatsAppQrCodeUiModel(
    string Code,
    int Size,
    string Modules,
    int ExpiresInSeconds,
    DateTimeOffset IssuedAt);
