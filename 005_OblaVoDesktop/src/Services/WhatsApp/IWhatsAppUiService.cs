/*
 * Async connect, disconnect, logout and status calls each return a status model, alongside
 * synchronous recipient and file-planning members. Recipients is an ObservableCollection a view
 * can bind to, and SaveRecipient returns the same item type that RemoveRecipient takes.
 * VideoLimitBytes is settable, and SendAsync takes a request plus a progress sink.
 */
using System.Collections.ObjectModel;

namespace OblaVo.Desktop.Services.WhatsApp;

public interface IWhatsAppUiService : IDisposable
{
    string EngineDiagnosticsFolder { get; }

    Task<WhatsAppServiceAccessUiModel> GetAccessAsync(CancellationToken cancellationToken = default);

    Task<WhatsAppStatusUiModel> GetStatusAsync(CancellationToken cancellationToken = default);

    Task<WhatsAppStatusUiModel> ConnectAsync(CancellationToken cancellationToken = default);

    Task<WhatsAppStatusUiModel> DisconnectAsync(CancellationToken cancellationToken = default);

    Task<WhatsAppStatusUiModel> LogoutAsync(CancellationToken cancellationToken = default);

    ObservableCollection<WhatsAppRecipientUiModel> Recipients { get; }

    WhatsAppRecipientUiModel SaveRecipient(string name, string phone, string notes);

    void RemoveRecipient(WhatsAppRecipientUiModel recipient);

    long VideoLimitBytes { get; set; }

    WhatsAppFilePlanUiModel PlanFile(string filePath);

    Task<WhatsAppSendResult> SendAsync(WhatsAppSendRequest request, IProgress<WhatsAppSendProgress> progress, CancellationToken cancellationToken);
}
