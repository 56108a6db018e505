/*
 * Describes one navigation entry: its page key, title, subtitle, glyph and the page view model it
 * opens. All of these are fixed at construction. Only IsVisible can change, and it raises a change
 * notification so a bound menu can show or hide the entry.
 */
using OblaVo.Desktop.Infrastructure;

namespace OblaVo.Desktop.ViewModels;

public sealed class NavigationItemViewModel : ObservableObject
{
    private bool _isVisible;

    public NavigationItemViewModel(
        PageKey key,
        string title,
        string subtitle,
        string glyph,
        PageViewModel page,
        bool isVisible = true)
    {
        Key = key;
        Title = title;
        Subtitle = subtitle;
        Glyph = glyph;
        Page = page;
        _isVisible = isVisible;
    }

    public PageKey Key { get; }

    public string Title { get; }

    public string Subtitle { get; }

    public string Glyph { get; }

    public PageViewModel Page { get; }

    public bool IsVisible
    {
        get => _isVisible;
        set => SetProperty(ref _isVisible, value);
    }
}
