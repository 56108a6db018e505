/*
 * Thirteen navigation page keys numbered 0 to 12 in declared order, with Dashboard as zero.
 */
namespace OblaVo.Desktop.ViewModels;

public enum PageKey
{
    Dashboard,
    NewProcedure,
    History,
    Agenda,
    Report,
    LaudoModelos,
    Capture,
    CaptureAdjustment,
    LiveStreaming,
    VideoEditor,
    WhatsApp,
    CamerasOblaVo,
    Settings
}
