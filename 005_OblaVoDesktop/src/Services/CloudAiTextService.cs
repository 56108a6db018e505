namespace OblaVo.Desktop.Services;

/// <summary>
/// Assistente de IA da nuvem para a legenda do editor: devolve as linhas revisadas, na mesma ordem, e
/// um resumo (Text). Uma falha volta como Ok falso com a mensagem a mostrar.
/// </summary>
public sealed class CloudAiTextService
{
    public sealed record Result(bool Ok, string Message, IReadOnlyList<string> Lines, string Text);

    public async Task<Result> ImproveCaptionLinesAsync(
        string email,
        string code,
        string procedureName,
        string[] lines,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(code))
        {
            return new Result(false, "Ative o OblaVo na nuvem para usar o assistente de IA.", [], string.Empty);
        }

        var (answer, error, _) = await CloudApi.PostarAsync<Result>(
            "ia/legendas",
            new { email, codigo = code, procedureName, lines },
            cancellationToken).ConfigureAwait(false);
        return answer is null
            ? new Result(false, error, [], string.Empty)
            : answer with { Message = answer.Message ?? string.Empty, Lines = answer.Lines ?? [], Text = answer.Text ?? string.Empty };
    }
}
