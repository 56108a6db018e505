/*
 * Three audio source kinds; Original is the zero default value.
 */
namespace OblaVo.Desktop.Models;

public enum VideoEditorAudioKind
{
    Original,
    Narration,
    Music
}
