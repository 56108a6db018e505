/*
 * Four output frame shapes; Original is zero, the default value.
 */
namespace OblaVo.Desktop.Models;

public enum VideoEditorFrameAspect
{
    Original,
    Wide16By9,
    Vertical9By16,
    Square1By1
}
