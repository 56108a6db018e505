/*
 * Decides what the desktop UI tells the user about automatic local deletion after an upload.
 * ReadPreferenceAsync produces a three-state preference: on, off or unknown. Describe combines
 * that value with whether removal was requested and the confirmation time to produce a status, a
 * detail text and an eligible time. HasVerifiedConfirmation separately checks that a queue item's
 * upload confirmation is complete and consistent.
 */
using OblaVo.Core.Models;
using OblaVo.Core.Uploads;

namespace OblaVo.Desktop.Services;

public sealed record AutomaticDeletionNotice(
    string Status,
    string Detail,
    DateTimeOffset? EligibleUtc);

public static class AutomaticDeletionUiPolicy
{
    /// <summary>
    /// Uses IAutomaticDeletionPreferenceSource when the settings object implements it; otherwise it
    /// reads AutomaticDelete from a full settings load.
    /// </summary>
    public static async Task<bool?> ReadPreferenceAsync(
        ISettingsUiService settings,
        CancellationToken token)
    {
        try
        {
            if (settings is IAutomaticDeletionPreferenceSource explicitSource)
            {
                return await explicitSource.ReadAutomaticDeletionEnabledAsync(token).ConfigureAwait(false);
            }

            return (await settings.LoadAsync(token).ConfigureAwait(false)).AutomaticDelete;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Requires a Confirmed item with a time and a remote id, matching non-negative local and
    /// remote sizes, a 64-hex-digit local hash equal to the remote one ignoring case, and no lease
    /// token, owner or expiry left.
    /// </summary>
    public static bool HasVerifiedConfirmation(UploadQueueItem item) =>
        item.State == UploadQueueState.Confirmed
        && item.ConfirmedUtc.HasValue
        && !string.IsNullOrWhiteSpace(item.RemoteObjectId)
        && item.FileSizeBytes is >= 0
        && item.RemoteSizeBytes == item.FileSizeBytes
        && IsSha256(item.ContentSha256)
        && string.Equals(item.ContentSha256, item.RemoteSha256, StringComparison.OrdinalIgnoreCase)
        && item.LeaseToken is null
        && item.LeaseOwner is null
        && item.LeaseExpiresUtc is null;

    public static AutomaticDeletionNotice Describe(
        bool? enabled,
        bool requested,
        DateTimeOffset? confirmedUtc,
        DateTimeOffset utcNow)
    {
        // The checks run in this order, so a disabled or unknown preference hides any schedule
        // even when a request and a confirmation time exist.
        if (enabled == false)
        {
            return new(
                "remoção automática desativada",
                "Nenhuma exclusão automática está programada pela preferência atual.",
                null);
        }

        if (enabled is null)
        {
            return new(
                "preferência de remoção não confirmada",
                "Não foi possível confirmar a preferência atual; nenhum horário de remoção é afirmado.",
                null);
        }

        if (!requested)
        {
            return new(
                "remoção automática ainda não agendada",
                "A retenção mínima é de 24 horas após a confirmação; este item ainda não possui solicitação de remoção.",
                null);
        }

        DateTimeOffset? eligible =
            AutomaticLocalRetentionPolicy.GetEligibleUtc(confirmedUtc);
        if (eligible is null)
        {
            return new(
                "prazo de remoção não confirmado",
                "Não há uma data válida para calcular as 24 horas; nenhuma remoção é anunciada.",
                null);
        }

        // The comparison is strict: an eligible time equal to utcNow is already reported as past
        // its deadline.
        return eligible > utcNow
            ? new(
                "retenção local mínima de 24 horas",
                $"Remoção automática a partir de {FormatDate(eligible.Value)} " +
                "(24 horas após a confirmação do envio).",
                eligible)
            : new(
                "prazo de 24 horas cumprido; aguardando remoção",
                $"O prazo mínimo terminou em {FormatDate(eligible.Value)}; a remoção física ainda não foi confirmada.",
                eligible);
    }

    public static string FormatDate(DateTimeOffset utc) =>
        utc.LocalDateTime.ToString(
            "dd/MM/yyyy HH:mm:ss",
            System.Globalization.CultureInfo.InvariantCulture);

    private static bool IsSha256(string? value) =>
        value is { Length: 64 } && value.All(character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F');
}
