/*
 * Both public calls share one private helper that posts the trimmed e-mail and code to a cloud
 * path. The helper then normalizes the reply, so callers get no exception from it and never see a
 * null Message, Email or LoginUrl.
 */
namespace OblaVo.Desktop.Services;

/// <summary>
/// Acesso ao portal da nuvem: envia o acesso por e-mail ou gera uma senha nova. Password só vem
/// preenchida depois de uma senha nova.
/// </summary>
internal static class CloudAccessClient
{
    public sealed record Result(bool Ok, string Message, string Email, string? Password, string LoginUrl);

    public static Task<Result> SendByEmailAsync(string email, string code, CancellationToken cancellationToken = default)
        => PostAsync("acesso/enviar-email", email, code, cancellationToken);

    public static Task<Result> ResetAsync(string email, string code, CancellationToken cancellationToken = default)
        => PostAsync("acesso/resetar", email, code, cancellationToken);

    private static async Task<Result> PostAsync(string path, string email, string code, CancellationToken cancellationToken)
    {
        // A blank e-mail or code returns before any network call, with an empty LoginUrl and a
        // null Password.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(code))
        {
            return new Result(false, "Ative o OblaVo na nuvem (e-mail e codigo) para acessar a sua nuvem.", email ?? string.Empty, null, string.Empty);
        }

        var (answer, error, _) = await CloudApi.PostarAsync<Result>(
            path,
            new { email = email.Trim(), codigo = code.Trim() },
            cancellationToken).ConfigureAwait(false);
        // A null answer means CloudApi reported a failure, and its error text becomes the Message.
        // Otherwise, null strings from the server are replaced with empty ones, while Password
        // keeps whatever came back.
        return answer is null
            ? new Result(false, error, email, null, string.Empty)
            : answer with { Message = answer.Message ?? string.Empty, Email = answer.Email ?? string.Empty, LoginUrl = answer.LoginUrl ?? string.Empty };
    }
}
