/*
 * Records that carry what the network service reports: a visible Wi-Fi network, an adapter, the
 * current connection and a camera check result. Only the adapter builds a summary, and it uses a
 * generic label when the name is blank.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using OpenCvSharp;

namespace OblaVo.Desktop.Services;

public sealed record OblaVoWifiNetwork(string Ssid, string Sinal, string Tipo);

public sealed record OblaVoWifiAdapter(string Nome, string Descricao, string Estado)
{
    public string Resumo => (string.IsNullOrWhiteSpace(Nome) ? "Adaptador Wi-Fi" : Nome) +
        (string.IsNullOrWhiteSpace(Descricao) ? string.Empty : " - " + Descricao) +
        (string.IsNullOrWhiteSpace(Estado) ? string.Empty : " (" + Estado + ")");
}

public sealed record OblaVoWifiState(string Ssid, string Estado, string Ip, string Gateway);

public sealed record OblaVoCameraValidation(bool Encontrada, string Ip, int Porta, string CaminhoRtsp, string Codec, string Mensagem);
