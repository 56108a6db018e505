/*
 * Eleven connection states; Unknown is zero, the default value.
 */
namespace OblaVo.Desktop.Services.WhatsApp;

public enum WhatsAppConnectionState
{
    Unknown,
    Stopped,
    Starting,
    Pairing,
    PairingExpired,
    Connected,
    Reconnecting,
    LoggedOut,
    Error,
    Disconnected,
    NotPaired
}
