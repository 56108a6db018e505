/*
 * Observable report cell whose setters normalize input before passing it to SetProperty.
 */
using OblaVo.Desktop.Infrastructure;

namespace OblaVo.Desktop.Models;

public sealed class ReportCellSettings : ObservableObject
{
    private string _text = string.Empty;
    private string _alignment = "Esquerdo";

    public string Text
    {
        get => _text;
        set => SetProperty(ref _text, value ?? string.Empty);
    }

    public string Alignment
    {
        get => _alignment;
        // Null, empty or whitespace input falls back to "Esquerdo", the field's default.
        set => SetProperty(
            ref _alignment,
            string.IsNullOrWhiteSpace(value) ? "Esquerdo" : value);
    }
}
