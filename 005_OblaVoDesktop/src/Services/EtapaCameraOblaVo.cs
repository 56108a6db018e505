/*
 * Six camera setup steps numbered 0 to 5, with Pronta last.
 */
namespace OblaVo.Desktop.Services;

public enum EtapaCameraOblaVo
{
    SemCameraConfigurada,
    LigarACamera,
    ProcurandoARede,
    Conectando,
    TestandoOVideo,
    Pronta
}
