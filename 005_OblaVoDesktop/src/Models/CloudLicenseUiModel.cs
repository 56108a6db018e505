/*
 * Holds the result of a cloud license check as an immutable record and derives the Portuguese
 * status, storage and benefit texts that the UI shows from it. The Unknown instance and two
 * factory methods build fixed states for "not yet checked", "activation needed" and "unavailable".
 * Other states come from object initializers. Each derived text property picks its message through
 * ordered checks on Status, the legacy upload flag and whether a positive storage limit is known,
 * and that order differs from property to property.
 */
namespace OblaVo.Desktop.Models;

public sealed record CloudLicenseUiModel
{
    /// <summary>
    /// Keeps AppAllowed true while upload and updates stay off, so an unchecked license does not
    /// block the app; CheckedUtc is null because no check has happened yet.
    /// </summary>
    public static CloudLicenseUiModel Unknown { get; } = new()
    {
        Status = "unknown",
        SubscriptionStatus = "unknown",
        AppAllowed = true,
        UploadAllowed = false,
        UpdatesAllowed = false,
        Message = "Licença da nuvem ainda não verificada.",
        CheckedUtc = null
    };

    public required string Status { get; init; }
    public required string SubscriptionStatus { get; init; }
    public bool AppAllowed { get; init; }
    public bool RecordingOnly { get; init; }
    public bool UploadAllowed { get; init; }
    public bool UploadAlwaysAllowed { get; init; }
    public bool? WhatsAppAllowed { get; init; }
    public bool UpdatesAllowed { get; init; }
    public string PlanName { get; init; } = string.Empty;
    public long? StorageUsedBytes { get; init; }
    public long? StorageLimitBytes { get; init; }
    public DateTimeOffset? InitialBenefitEndsUtc { get; init; }
    public DateTimeOffset? SubscriptionPaidUntilUtc { get; init; }
    public DateTimeOffset? CheckedUtc { get; init; }
    public string Message { get; init; } = string.Empty;
    public TimeSpan? RetryAfter { get; init; }
    public string CloudLoginEmail { get; init; } = string.Empty;
    public string CloudLoginPassword { get; init; } = string.Empty;
    public string CloudLoginUrl { get; init; } = string.Empty;
    public string CloudAccessStatus { get; init; } = string.Empty;

    /// <summary>
    /// Both email and password must contain non-whitespace text; an empty or whitespace-only value
    /// in either one gives false.
    /// </summary>
    public bool HasCloudLoginAccess =>
        !string.IsNullOrWhiteSpace(CloudLoginEmail)
        && !string.IsNullOrWhiteSpace(CloudLoginPassword);

    /// <summary>
    /// The two Status cases win over UploadAlwaysAllowed, which wins over the quota. A null, zero
    /// or negative limit falls to the unconfirmed text, and a negative used value is shown as 0.
    /// </summary>
    public string StorageText =>
        Status == "trial_offline"
            ? "Teste local ativo; a capacidade da nuvem será confirmada quando houver internet."
            : Status == "activation_required"
                ? "Informe o código de ativação ou use o botão destacado para receber o código por e-mail."
                : UploadAlwaysAllowed
                ? "Cliente legado: upload liberado enquanto a licença estiver ativa."
                : StorageLimitBytes is not > 0
                ? "Armazenamento da nuvem sem limite confirmado."
                : $"Uso informado pela nuvem: {FormatBytes(Math.Max(0, StorageUsedBytes ?? 0))} de {FormatBytes(StorageLimitBytes!.Value)}.";

    /// <summary>
    /// Used bytes are clamped at zero and so is the result: with a limit of 100, used 150 gives 0
    /// and used -5 gives 100. The result is null when no positive limit is known.
    /// </summary>
    public long? StorageRemainingBytes =>
        StorageLimitBytes is > 0
            ? Math.Max(0, StorageLimitBytes.Value - Math.Max(0, StorageUsedBytes ?? 0))
            : null;

    public string StorageRemainingText =>
        StorageRemainingBytes is { } remaining ? FileSizeText.Format(remaining) : "sem limite confirmado";

    /// <summary>
    /// Unlike StorageText, this also handles not_activated and unknown, so those states never reach
    /// the legacy or quota branches.
    /// </summary>
    public string StorageSummaryText =>
        Status == "not_activated" ? "Nuvem: ativação necessária"
        : Status == "unknown" ? "Nuvem: aguardando verificação"
        : Status == "trial_offline" ? "Teste local ativo"
        : Status == "activation_required" ? "Código de ativação necessário"
        : UploadAlwaysAllowed ? "Nuvem: cliente legado"
        : StorageLimitBytes is not > 0 ? "Nuvem: espaço não confirmado"
        : $"Nuvem: {StorageRemainingText} livres";

    /// <summary>
    /// The missing-limit case is tested before Status here. So trial_offline or activation_required
    /// without a positive limit show the legacy text or Message instead of their status-specific
    /// sentence.
    /// </summary>
    public string StorageDetailText =>
        StorageLimitBytes is not > 0
            ? UploadAlwaysAllowed
                ? Math.Max(0, StorageUsedBytes ?? 0) is var legacyBytes && legacyBytes > 0
                    ? $"Uso registrado na nuvem: {FileSizeText.Format(legacyBytes)}"
                    : "Upload liberado sem bloqueio automático por cota."
                : Message
            : Status == "trial_offline"
                ? "Cadastro da nuvem pendente. Os uploads ficam na fila e serão enviados quando a internet voltar."
            : Status == "activation_required"
                ? "A nuvem só será liberada depois de validar o código enviado para o e-mail cadastrado."
            : $"Usado na nuvem: {FileSizeText.Format(Math.Max(0, StorageUsedBytes ?? 0))} de {FileSizeText.Format(StorageLimitBytes.Value)}";

    /// <summary>
    /// When both dates exist, the combined sentence wins. A lone benefit date is checked before the
    /// Status cases, and a lone paid-until date only after them.
    /// </summary>
    public string BenefitText =>
        InitialBenefitEndsUtc is { } benefitEnds && SubscriptionPaidUntilUtc is { } paidUntil
            ? $"Benefício inicial até {FormatDate(benefitEnds)}; assinatura paga até {FormatDate(paidUntil)}."
            : InitialBenefitEndsUtc is { } benefitOnlyEnds
                ? $"Benefício inicial de 1 ano até {FormatDate(benefitOnlyEnds)}."
            : Status == "trial_offline"
                ? "Teste grátis local ativo neste computador. A nuvem será cadastrada automaticamente quando houver internet."
            : Status == "activation_required"
                ? "Use o código existente ou receba o código no e-mail cadastrado pelo botão destacado."
                : SubscriptionPaidUntilUtc is { } paid
                ? $"Assinatura paga até {FormatDate(paid)}."
                : "Nenhuma data de benefício ou assinatura foi confirmada.";

    /// <summary>
    /// Unlike Unknown and Unavailable, this state sets AppAllowed to false, blocking use until
    /// activation.
    /// </summary>
    public static CloudLicenseUiModel NeedsActivation() => new()
    {
        Status = "not_activated",
        SubscriptionStatus = "not_activated",
        AppAllowed = false,
        UploadAllowed = false,
        UpdatesAllowed = false,
        Message = "Inicie o teste grátis ou informe e-mail e código de ativação para liberar o uso neste computador."
    };

    /// <summary>
    /// Keeps the app usable but blocks upload and updates, stamps CheckedUtc with the current UTC
    /// time and passes through the optional retry delay.
    /// </summary>
    public static CloudLicenseUiModel Unavailable(string message, TimeSpan? retryAfter = null) => new()
    {
        Status = "unavailable",
        SubscriptionStatus = "unknown",
        AppAllowed = true,
        UploadAllowed = false,
        UpdatesAllowed = false,
        Message = message,
        RetryAfter = retryAfter,
        CheckedUtc = DateTimeOffset.UtcNow
    };

    /// <summary>
    /// Converts to the machine's local time zone before formatting as day/month/year with 24-hour
    /// time.
    /// </summary>
    private static string FormatDate(DateTimeOffset value) => value.ToLocalTime().ToString("dd/MM/yyyy HH:mm");

    private static string FormatBytes(long bytes) => FileSizeText.Format(bytes);
}
