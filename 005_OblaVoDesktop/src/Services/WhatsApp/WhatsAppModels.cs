using System.Linq;

namespace OblaVo.Desktop.Services.WhatsApp;

/// <summary>
/// Snapshot of the WhatsApp engine as shown in the UI: connection state, logged-in number and, while
/// pairing, the current QR code.
/// </summary>
public sealed record WhatsAppStatusUiModel(
    WhatsAppConnectionState State,
    string Detail,
    string? Phone,
    string? Name,
    string? LastError,
    bool SessionSaved,
    WhatsAppQrCodeUiModel? Qr,
    string EngineVersion)
{
    /// <summary>Model used before anything is known about the engine.</summary>
    public static WhatsAppStatusUiModel Unknown { get; } = new(
        WhatsAppConnectionState.Unknown,
        "Verificando o motor do WhatsApp...",
        Phone: null,
        Name: null,
        LastError: null,
        SessionSaved: false,
        Qr: null,
        EngineVersion: string.Empty);

    public bool IsConnected => State == WhatsAppConnectionState.Connected;

    /// <summary>
    /// An expired QR still counts as pairing so the pairing view stays visible until a new code
    /// arrives.
    /// </summary>
    public bool IsPairing => State is WhatsAppConnectionState.Pairing or WhatsAppConnectionState.PairingExpired;

    /// <summary>One-line headline for the status card.</summary>
    public string Headline => State switch
    {
        WhatsAppConnectionState.Connected => string.IsNullOrWhiteSpace(Phone)
            ? "WhatsApp conectado"
            : $"WhatsApp conectado: {FormatPhone(Phone!)}",
        WhatsAppConnectionState.Pairing => "Aguardando leitura do QR code",
        WhatsAppConnectionState.PairingExpired => "QR code expirado",
        WhatsAppConnectionState.Starting => "Conectando...",
        WhatsAppConnectionState.Reconnecting => "Reconectando automaticamente...",
        WhatsAppConnectionState.LoggedOut => "Sessão encerrada",
        WhatsAppConnectionState.Error => "Falha na conexão",
        WhatsAppConnectionState.Stopped or WhatsAppConnectionState.Disconnected => SessionSaved ? "Desconectado (sessão salva)" : "Desconectado",
        WhatsAppConnectionState.NotPaired => "WhatsApp não pareado",
        _ => "Verificando o motor do WhatsApp..."
    };

    /// <summary>Detail line shown beneath the headline (last error or engine detail).</summary>
    public string DetailText => string.IsNullOrWhiteSpace(LastError)
        ? Detail
        : $"{Detail} {LastError}".Trim();

    /// <summary>Formats E.164 digits as a phone number for display.</summary>
    public static string FormatPhone(string phone)
    {
        // Blank input yields an empty string rather than a bare "+".
        if (string.IsNullOrWhiteSpace(phone))
        {
            return string.Empty;
        }

        // Drops "+", spaces and punctuation so formatted and raw input parse the same way.
        var digits = new string(phone.Where(char.IsDigit).ToArray());
        // Outside 10 to 15 digits the input is returned exactly as given, separators and all, so
        // short or overlong values are never sliced.
        if (digits.Length is < 10 or > 15)
        {
            return phone;
        }

        // Country code is 1-3 digits; Brazilian numbers use two.
        var countryCode = digits[..2];
        // Assumes a two-digit area code after the two-digit country code; e.g. "5511987654321"
        // gives country "55", area "11", rest "987654321".
        var area = digits[2..4];
        var rest = digits[4..];
        // Rest longer than 8 digits splits 5+rest ("98765-4321"); 5 to 8 digits splits 4+rest
        // ("8765-4321"); 4 or fewer stay unsplit. With the 10-digit minimum, rest always has at
        // least 6 digits.
        var formattedRest = rest.Length > 8
            ? rest[..5] + "-" + rest[5..]
            : rest.Length > 4
                ? rest[..4] + "-" + rest[4..]
                : rest;

        return $"+{countryCode} ({area}) {formattedRest}";
    }
}

/// <summary>A saved WhatsApp destination, as shown in the recipient picker.</summary>
public sealed record WhatsAppRecipientUiModel(Guid Id, string Name, string Phone, string Notes, DateTimeOffset? LastUsedAt)
{
    /// <summary>
    /// Without a name the formatted phone alone is the label; the phone is always shown.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Name)
        ? WhatsAppStatusUiModel.FormatPhone(Phone)
        : $"{Name} — {WhatsAppStatusUiModel.FormatPhone(Phone)}";

    /// <summary>
    /// Returns the label so controls that display items through ToString show the same text.
    /// </summary>
    public override string ToString() => DisplayName;
}

/// <summary>
/// How one file of the send queue will be delivered, decided before sending.
/// </summary>
public sealed record WhatsAppFilePlanUiModel(
    string FilePath,
    string FileName,
    WhatsAppMediaKind Kind,
    long SizeBytes,
    long LimitBytes,
    bool NeedsCompression,
    string Summary);

/// <summary>The outcome of sending one file on the engine.</summary>
public sealed record WhatsAppSendFileResult(
    string FilePath,
    string FileName,
    bool Success,
    string Message,
    string? MessageId);

/// <summary>The outcome of a whole send operation (one or more files to one recipient).</summary>
public sealed record WhatsAppSendResult(
    bool Success,
    string Summary,
    IReadOnlyList<WhatsAppSendFileResult> Files);
