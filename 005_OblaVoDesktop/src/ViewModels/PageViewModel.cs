/*
 * Base class for pages, holding a title and subtitle that each derived page sets once through its
 * constructor.
 */
using OblaVo.Desktop.Infrastructure;

namespace OblaVo.Desktop.ViewModels;

public abstract class PageViewModel : ObservableObject
{
    protected PageViewModel(string title, string subtitle)
    {
        Title = title;
        Subtitle = subtitle;
    }

    public string Title { get; }

    public string Subtitle { get; }
}
