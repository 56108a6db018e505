/*
 * Nine timeline track kinds, numbered 0 to 8 in declared order.
 */
namespace OblaVo.Desktop.Models;

public enum VideoEditorTimelineTrackKind
{
    Video,
    Reaction,
    OriginalAudio,
    Audio,
    Text,
    Watermark,
    Element,
    Pen,
    Transition
}
