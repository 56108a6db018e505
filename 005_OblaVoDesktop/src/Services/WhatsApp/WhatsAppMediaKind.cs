/*
 * Four media kinds; Document is zero and therefore the default.
 */
namespace OblaVo.Desktop.Services.WhatsApp;

public enum WhatsAppMediaKind
{
    Document,
    Image,
    Video,
    Audio
}
