/*
 * Turns an upload queue entry into the Portuguese status line and detail text shown for a media
 * file, plus two flags for MediaTransferUiModel. Map first handles a missing entry. For a
 * succeeded upload it checks the confirmation, then the deletion outcome, and then the
 * automatic-deletion description; every other queue state follows after that. DescreverEspera
 * supplies the waiting text for queued and retrying entries.
 */
using OblaVo.Core.Models;
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

public static class MediaTransferPresentation
{
    public static MediaTransferUiModel Map(
        UploadQueueItem? item,
        bool? automaticDeletionEnabled = null,
        DateTimeOffset? utcNow = null)
    {
        // No queue entry means the file was never queued, so the local-only model is shown.
        if (item is null)
        {
            return MediaTransferUiModel.LocalOnly;
        }

        if (item.State == UploadQueueState.Succeeded)
        {
            // Confirmation is checked before any deletion state, so an entry marked Deleted still
            // shows as incomplete without a verified confirmation.
            if (!AutomaticDeletionUiPolicy.HasVerifiedConfirmation(item))
            {
                return new(
                    "Confirmação incompleta",
                    "Não há comprovante íntegro para afirmar transferência ou programar remoção.",
                    false,
                    true);
            }

            if (item.DeletionState == UploadDeletionState.Deleted)
            {
                // Deleted without DeletedUtc counts as unconfirmed removal. Only with the
                // timestamp does the first flag become true, the one place in this method where it
                // does.
                return item.DeletedUtc is null
                    ? new("Transferido; remoção local não confirmada", "O registro da remoção está incompleto.", false, true)
                    : new("Transferido e removido localmente", "Transferência verificada. O processamento e as miniaturas no portal podem levar tempo.", true, false);
            }

            if (item.DeletionState == UploadDeletionState.Failed)
            {
                return new("Transferido; falha ao remover a cópia local", "A remoção automática falhou; confira o estado do arquivo local.", false, true);
            }

            // A Pending deletion counts as requested even when DeleteAfterConfirmation is false.
            // Callers can pass utcNow to fix the clock; otherwise the current UTC time is used.
            var deletion = AutomaticDeletionUiPolicy.Describe(
                automaticDeletionEnabled,
                item.DeleteAfterConfirmation || item.DeletionState == UploadDeletionState.Pending,
                item.ConfirmedUtc,
                utcNow ?? DateTimeOffset.UtcNow);
            return new(
                "Transferido e verificado; " + deletion.Status,
                deletion.Detail + " O processamento e as miniaturas no portal podem levar tempo.",
                false,
                false)
            {
                LocalRemovalEligibleUtc = deletion.EligibleUtc
            };
        }

        // Succeeded never reaches this switch, and any state not listed falls back to local-only.
        return item.State switch
        {
            UploadQueueState.Preparing => new("Preparando envio", "Verificando tamanho e integridade do arquivo local.", false, true),
            UploadQueueState.Queued => CloudUploadStatus.IsConfigured == false
                ? new("Na fila para envio", CloudUploadStatus.Message, false, true)
                : new("Na fila para envio", DescreverEspera(item), false, true),
            UploadQueueState.Uploading => new("Enviando agora", "A transferência ainda não foi confirmada.", false, true),
            UploadQueueState.Retrying => new("Nova tentativa automática", DescreverEspera(item), false, true),
            UploadQueueState.Failed => new("Falha no envio", "O envio não foi confirmado. Confira a conexão e a configuração do serviço.", false, false),
            _ => MediaTransferUiModel.LocalOnly
        };
    }

    private static string DescreverEspera(UploadQueueItem item)
    {
        // The two known error codes are matched case-insensitively and take precedence over the
        // scheduled time.
        if (string.Equals(item.LastError, "cloud_upload_procedure_missing", StringComparison.OrdinalIgnoreCase))
        {
            return "O cadastro do procedimento na nuvem será refeito automaticamente. O arquivo continua neste computador e sobe sozinho na próxima tentativa.";
        }

        if (string.Equals(item.LastError, "cloud_upload_procedure_missing_limit", StringComparison.OrdinalIgnoreCase))
        {
            return "O procedimento não foi reconhecido na nuvem depois de várias tentativas. O arquivo continua neste computador; fale com o suporte para conferir o cadastro.";
        }

        // The next attempt is shown in local time as day/month and hour:minute. The invariant
        // culture keeps the separators fixed whatever the user's regional settings are.
        return item.NextAttemptUtc is { } nextAttempt
            ? "O envio não foi confirmado ainda. A cópia local foi preservada e a próxima tentativa está marcada para " + nextAttempt.ToLocalTime().ToString("dd/MM 'às' HH:mm", System.Globalization.CultureInfo.InvariantCulture) + "."
            : "Aguardando a próxima tentativa automática.";
    }
}
