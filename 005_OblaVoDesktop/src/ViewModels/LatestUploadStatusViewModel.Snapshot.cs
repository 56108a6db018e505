/*
 * Fills the latest-upload panel from a snapshot. When there is no item it shows a grey notice;
 * otherwise it shows the status, a timeline with one line per entry, and a colour.
 */
using System.Windows.Media;
using OblaVo.Desktop.Services;

namespace OblaVo.Desktop.ViewModels;

public sealed partial class LatestUploadStatusViewModel
{
    private void ApplySnapshot(LatestUploadStatusSnapshot snapshot)
    {
        // These two values are set before the early return, so they stay correct even when there
        // is no item.
        QueryAvailable = true;
        HasPendingCloudUpload = snapshot.HasPendingCloudUpload;
        if (!snapshot.HasItem)
        {
            StatusText = "Nenhum item enviado para a fila neste computador";
            TimelineText = "Nenhum envio foi confirmado por esta consulta.";
            StatusBrush = Brushes.SlateGray;
            return;
        }

        StatusText = $"Último envio: {snapshot.StatusText}";
        TimelineText = string.Join(Environment.NewLine,
            FormatDate("Enfileirado", snapshot.QueuedUtc),
            FormatDate("Transferência confirmada", snapshot.ConfirmedUtc),
            FormatDate("Removido localmente", snapshot.RemovedLocallyUtc),
            snapshot.Detail);
        // A snapshot that needs attention outranks a pending upload: orange comes first, then
        // steel blue, then sea green.
        StatusBrush = snapshot.NeedsAttention ? Brushes.DarkOrange
            : snapshot.HasPendingCloudUpload ? Brushes.SteelBlue
            : Brushes.SeaGreen;
    }
}
