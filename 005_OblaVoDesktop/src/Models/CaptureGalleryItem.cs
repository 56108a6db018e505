/*
 * Wraps a stored media asset as a bindable grid row. The constructor copies the asset once,
 * rechecks the file on disk and precomputes display text. After that, only the report flag, report
 * order, caption, scene second and thumbnail change, and each setter raises a notification.
 * SeloDoLaudo is derived from IncludeInReport and OrdemNoLaudo, so both of those setters also
 * announce it.
 */
using System.Globalization;
using OblaVo.Desktop.Infrastructure;
using System.Windows.Media.Imaging;

namespace OblaVo.Desktop.Models;

/// <summary>
/// Uma mídia que já existe em disco, com estado editável na grid.
/// A legenda, a inclusão no laudo, a ordem e a miniatura notificam suas alterações.
/// </summary>
public sealed class CaptureGalleryItem : ObservableObject
{
    private bool _includeInReport;
    private int _ordemNoLaudo;
    private string _caption;
    private string _frameSecondText;
    private BitmapSource? _thumbnail;

    public CaptureGalleryItem(MediaAssetUiModel asset)
    {
        ArgumentNullException.ThrowIfNull(asset);
        Id = asset.Id;
        Name = asset.Name;
        Kind = asset.Kind;
        FilePath = asset.FilePath;
        // True only if the metadata says the file exists, there is a path, and the file is present
        // right now.
        Exists = asset.Exists && !string.IsNullOrWhiteSpace(asset.FilePath) && File.Exists(asset.FilePath);
        IsVideo = asset.IsVideo;
        _includeInReport = asset.IncludeInReport;
        _caption = asset.Caption ?? string.Empty;
        // A missing print order becomes 0. CaptureGalleryOrder.Move later numbers items from 1.
        PrintOrder = asset.PrintOrder ?? 0;
        CreatedAt = asset.CreatedAt;
        // This uses the asset's own flag rather than the disk check above, so a file deleted since
        // the metadata was read still shows its stored size.
        SizeText = asset.Exists ? asset.FileSizeText : "arquivo local não encontrado";
        // Rounded to whole seconds and shown as mm:ss, so 125.6 s becomes 02:06. No duration, zero
        // or a negative value gives empty text, which SubtitleText then omits.
        DurationText = asset.Duration is { TotalSeconds: > 0 } duration
            ? TimeSpan.FromSeconds(Math.Round(duration.TotalSeconds))
                .ToString(@"mm\:ss", CultureInfo.CurrentCulture)
            : string.Empty;
        // Half the duration with Math.Round's to-even rounding, so 125 s gives 62.5 and then 62.
        // One second or less gives "0".
        _frameSecondText = asset.Duration is { TotalSeconds: > 1 } midpoint
            ? Math.Round(midpoint.TotalSeconds / 2d).ToString("0", CultureInfo.CurrentCulture)
            : "0";
    }

    public long Id { get; }
    public string Name { get; }
    public string Kind { get; }
    public string FilePath { get; }

    /// <summary>O metadado pode permanecer depois de o arquivo sumir; a UI precisa saber a diferença.</summary>
    public bool Exists { get; }
    public bool IsVideo { get; }
    public DateTimeOffset? CreatedAt { get; }
    public string SizeText { get; }
    public string DurationText { get; }

    /// <summary>
    /// Usado no seletor de cenas. O padrão é a metade do vídeo.
    /// </summary>
    public string FrameSecondText
    {
        get => _frameSecondText;
        // Null is stored as an empty string.
        set => SetProperty(ref _frameSecondText, value ?? string.Empty);
    }

    public string TypeGlyph => IsVideo ? "\uE714" : "\uEB9F";
    public string TypeText => IsVideo ? "Vídeo" : "Imagem";
    public string SubtitleText =>
        string.IsNullOrWhiteSpace(DurationText)
            ? SizeText
            : $"{DurationText} · {SizeText}";

    public bool IncludeInReport
    {
        get => _includeInReport;
        set
        {
            // SetProperty reports a real change only, so the badge is re-announced only then.
            if (SetProperty(ref _includeInReport, value))
                OnPropertyChanged(nameof(SeloDoLaudo));
        }
    }

    public int OrdemNoLaudo
    {
        get => _ordemNoLaudo;
        set
        {
            if (SetProperty(ref _ordemNoLaudo, value))
                OnPropertyChanged(nameof(SeloDoLaudo));
        }
    }

    /// <summary>
    /// Empty when the item is excluded. An included item shows its position only when OrdemNoLaudo
    /// is positive, so 2 gives "✓ 2º no laudo".
    /// </summary>
    public string SeloDoLaudo => IncludeInReport
        ? OrdemNoLaudo > 0
            ? $"✓ {OrdemNoLaudo}º no laudo"
            : "✓ vai no laudo"
        : string.Empty;

    public string Caption
    {
        get => _caption;
        set => SetProperty(ref _caption, value ?? string.Empty);
    }

    /// <summary>
    /// Has no notification. Move assigns it directly.
    /// </summary>
    public int PrintOrder { get; set; }

    public BitmapSource? Thumbnail
    {
        get => _thumbnail;
        set => SetProperty(ref _thumbnail, value);
    }
}
