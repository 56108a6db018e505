using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace OblaVo.Desktop.Services;

/// <summary>
/// Rota da internet: a placa Wi-Fi presa ao ponto de acesso da câmera não tem internet, então as
/// conexões da nuvem, do suporte e da atualização saem por outra placa com gateway.
/// </summary>
public static class InternetHttpRoute
{
    private static volatile string _adaptadorDaCamera = string.Empty;

    /// <summary>Guarda o nome da placa ligada à câmera; vazio desfaz a escolha.</summary>
    public static void AnotarAdaptadorDaCamera(string? adapterName)
        => _adaptadorDaCamera = (adapterName ?? string.Empty).Trim();

    /// <summary>
    /// Sem placa da câmera anotada, ou sem outra placa com gateway, a conexão segue a rota do
    /// sistema; senão cada conexão sai pelo IPv4 da outra placa.
    /// </summary>
    public static HttpMessageHandler CriarManipulador(bool allowAutomaticRedirect)
    {
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = allowAutomaticRedirect,
            PooledConnectionLifetime = TimeSpan.FromMinutes(2)
        };
        handler.ConnectCallback = async (context, cancellationToken) =>
        {
            var origem = EnderecoDeSaida(_adaptadorDaCamera);
            var socket = origem is null
                ? new Socket(SocketType.Stream, ProtocolType.Tcp)
                : new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.NoDelay = true;
            try
            {
                if (origem is not null)
                    socket.Bind(new IPEndPoint(origem, 0));
                await socket.ConnectAsync(context.DnsEndPoint, cancellationToken).ConfigureAwait(false);
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        };
        return handler;
    }

    internal static IPAddress? EnderecoDeSaida(string adaptadorDaCamera)
    {
        if (adaptadorDaCamera.Length == 0)
            return null;

        try
        {
            foreach (var placa in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (placa.OperationalStatus != OperationalStatus.Up
                    || placa.NetworkInterfaceType == NetworkInterfaceType.Loopback
                    || placa.Name.Equals(adaptadorDaCamera, StringComparison.OrdinalIgnoreCase)
                    || placa.Description.Equals(adaptadorDaCamera, StringComparison.OrdinalIgnoreCase))
                    continue;

                var propriedades = placa.GetIPProperties();
                if (!propriedades.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)))
                    continue;

                var endereco = propriedades.UnicastAddresses
                    .Select(u => u.Address)
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                if (endereco is not null)
                    return endereco;
            }
        }
        catch (NetworkInformationException)
        {
        }

        return null;
    }
}
