/*
 * Three camera availability outcomes; NotInstalled is zero, the default.
 */
namespace OblaVo.Desktop.Services;

public enum OblaVoVirtualCameraAvailability
{
    NotInstalled,
    OblaVoDetected,
    CompatibleThirdPartyDetected
}
