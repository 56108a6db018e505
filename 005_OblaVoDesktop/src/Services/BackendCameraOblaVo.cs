/*
 * Five camera backends; Desconhecido is zero, the default value.
 */
namespace OblaVo.Desktop.Services;

public enum BackendCameraOblaVo
{
    Desconhecido,
    IcatchPtpIp,
    G1,
    NovatekHttp,
    YizhiHttp
}
