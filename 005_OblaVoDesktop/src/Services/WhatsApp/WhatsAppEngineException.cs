namespace OblaVo.Desktop.Services.WhatsApp;

/// <summary>
/// Falha de preparo, validação ou envio no WhatsApp. Code é estável para o código decidir
/// (ex.: "destinatario_invalido", "compressao_insuficiente"); Message é o texto mostrado ao usuário.
/// </summary>
public sealed class WhatsAppEngineException : Exception
{
    public WhatsAppEngineException(string code, string message)
        : base(message)
    {
        Code = code;
    }

    public string Code { get; }
}
