/*
 * Decides whether a cloud license is a free trial, returns a downgraded copy once the trial has
 * ended, and turns trial state plus local bytes used into a reason to block recording, or null
 * when recording may go on.
 */
namespace OblaVo.Desktop.Models;

internal static class FreeTrialPolicy
{
    public const int Days = 7;
    public const long StorageBytes = 18_000_000_000L;
    public const long FinalizationReserveBytes = 256_000_000L;
    public const string Summary = "7 dias grátis · 18 GB no computador + 18 GB na nuvem. Use também a webcam do notebook.";

    /// <summary>
    /// Both statuses are checked for a case-insensitive "trial" prefix, so a status of
    /// "trial_expired" still counts as a trial here.
    /// </summary>
    public static bool IsTrial(CloudLicenseUiModel license)
        => license.SubscriptionStatus.StartsWith("trial", StringComparison.OrdinalIgnoreCase)
           || license.Status.StartsWith("trial", StringComparison.OrdinalIgnoreCase);

    public static CloudLicenseUiModel ApplyExpiry(CloudLicenseUiModel license, DateTimeOffset now)
    {
        if (!IsTrial(license))
        {
            return license;
        }

        // A missing end date never counts as past, so such a license is never downgraded.
        var beyondInitialPeriod = license.InitialBenefitEndsUtc is { } endUtc && now >= endUtc;

        // Não rebaixa pela idade do cache enquanto não houver sinal suficiente do backend.
        if (!beyondInitialPeriod
            || license.CheckedUtc is not null && now >= license.CheckedUtc.Value.AddMinutes(-5))
        {
            // Also reached when CheckedUtc is set and now is at most five minutes before it; for
            // example, CheckedUtc 10:00 and now 10:02 keep the license unchanged.
            return license;
        }

        return license with
        {
            AppAllowed = false,
            UploadAllowed = false,
            UpdatesAllowed = false,
            Status = "trial_expired",
            Message = "Teste gratuito vencido. Seus arquivos foram preservados no computador. Escolha um plano ou libere a licença para continuar enviando à nuvem.",
        };
    }

    public static string? RecordingBlockReason(CloudLicenseUiModel license, DateTimeOffset now, long usedBytes)
    {
        if (!IsTrial(license))
        {
            return null;
        }

        var effective = ApplyExpiry(license, now);
        if (!effective.AppAllowed)
        {
            return "O teste gratuito não está ativo. Seus arquivos continuam disponíveis no histórico.";
        }

        // A negative count is treated as a failed measurement, not as zero use.
        if (usedBytes < 0)
        {
            return "Não foi possível conferir o espaço do teste. Verifique a pasta de gravação.";
        }

        // 18,000,000,000 minus 256,000,000 leaves 17,744,000,000 bytes for recording, and the
        // remainder is kept for finalizing the file.
        var availableForRecording = StorageBytes - FinalizationReserveBytes;
        if (usedBytes >= availableForRecording)
        {
            return "O espaço local do teste foi atingido. O vídeo será finalizado com segurança; nenhum arquivo será excluído.";
        }

        return null;
    }
}
