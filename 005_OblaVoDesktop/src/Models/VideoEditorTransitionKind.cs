/*
 * Ten transitions numbered 0 to 9; None is zero and the default.
 */
namespace OblaVo.Desktop.Models;

public enum VideoEditorTransitionKind
{
    None,
    FadeToBlack,
    Dissolve,
    FadeToWhite,
    SlideLeft,
    SlideRight,
    SlideUp,
    SlideDown,
    ZoomIn,
    ZoomOut
}
