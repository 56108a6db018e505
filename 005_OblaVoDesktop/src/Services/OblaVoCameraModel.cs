/*
 * Describes a camera model's Wi-Fi name patterns, RTSP port and likely IPs. The first likely IP
 * gives the default address and stream URL, or empty text when none is listed.
 */
using System.Collections.Generic;

namespace OblaVo.Desktop.Services;

public sealed record OblaVoCameraModel(
    string Id,
    string Nome,
    string App,
    string SsidConhecido,
    IReadOnlyList<string> SsidPadroes,
    int PortaRtsp,
    IReadOnlyList<string> IpsProvaveis,
    string CaminhoRtspPadrao = "/")
{
    public string IpPadrao => IpsProvaveis.Count > 0 ? IpsProvaveis[0] : string.Empty;
    public string UrlRtspPadrao => string.IsNullOrWhiteSpace(IpPadrao) ? string.Empty : OblaVoCameraNetworkService.MontarUrl(IpPadrao, PortaRtsp, CaminhoRtspPadrao);
}
