/*
 * Holds the display data for one file in the WhatsApp send list, set once through init. The only
 * derived values are the error flag and the status text, which shows the error when one exists and
 * the plan text otherwise.
 */
using OblaVo.Desktop.Infrastructure;
using OblaVo.Desktop.Services.WhatsApp;

namespace OblaVo.Desktop.ViewModels;

/// <summary>
/// One file of the WhatsApp send list.
/// </summary>
public sealed class WhatsAppSendFileItem : ObservableObject
{
    public required string FilePath { get; init; }

    public required string FileName { get; init; }

    public required string KindText { get; init; }

    public required string SizeText { get; init; }

    public required string PlanText { get; init; }

    public bool NeedsCompression { get; init; }

    /// <summary>
    /// True for any non-empty text, including whitespace only.
    /// </summary>
    public bool HasError => !string.IsNullOrEmpty(_errorText);

    private string _errorText = string.Empty;

    public string ErrorText { get => _errorText; init => _errorText = value; }

    public string StatusText => HasError ? ErrorText : PlanText;
}
