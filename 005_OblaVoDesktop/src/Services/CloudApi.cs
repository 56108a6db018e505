using System.Net.Http.Json;
using System.Text.Json;

namespace OblaVo.Desktop.Services;

/// <summary>
/// Endereço e transporte comuns aos clientes da nuvem (agenda, laudos, sugestões, acesso e assistente
/// de IA). A variável de ambiente OBLAVO_CLOUD_API aponta os cinco para outro servidor, por exemplo o
/// substituto local de stubs/OblaVo.CloudStandIn.
/// </summary>
internal static class CloudApi
{
    public const string EnderecoPadrao = "https://portal.example/cloud/api/";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static Uri Endereco
    {
        get
        {
            var configurado = Environment.GetEnvironmentVariable("OBLAVO_CLOUD_API");
            var endereco = string.IsNullOrWhiteSpace(configurado) ? EnderecoPadrao : configurado.Trim();
            return new Uri(endereco.EndsWith('/') ? endereco : endereco + "/");
        }
    }

    /// <summary>
    /// Envia o corpo como JSON e lê a resposta. Falhas de rede, de servidor ou de formato não lançam:
    /// voltam como Erro, com o código HTTP quando houve resposta, para cada chamador responder do seu jeito.
    /// </summary>
    public static async Task<(T? Resposta, string Erro, int Status)> PostarAsync<T>(
        string caminho,
        object corpo,
        CancellationToken cancellationToken)
        where T : class
    {
        try
        {
            using var cliente = new HttpClient(InternetHttpRoute.CriarManipulador(false))
            {
                BaseAddress = Endereco,
                Timeout = TimeSpan.FromSeconds(30)
            };
            using var resposta = await cliente.PostAsJsonAsync(caminho, corpo, Json, cancellationToken).ConfigureAwait(false);
            var status = (int)resposta.StatusCode;
            if (!resposta.IsSuccessStatusCode)
            {
                return (null, $"A nuvem respondeu {status}.", status);
            }

            var lido = await resposta.Content.ReadFromJsonAsync<T>(Json, cancellationToken).ConfigureAwait(false);
            return lido is null ? (null, "A nuvem respondeu sem conteudo.", status) : (lido, string.Empty, status);
        }
        catch (Exception fault) when (!cancellationToken.IsCancellationRequested &&
                                      fault is HttpRequestException or JsonException or TaskCanceledException or NotSupportedException)
        {
            return (null, "Sem conexao com a nuvem agora: " + fault.Message, 0);
        }
    }
}
