namespace OblaVo.Desktop.Services;

/// <summary>
/// Aviso global sobre a nuvem, compartilhado pelas telas. IsConfigured fica nulo até alguém
/// informar o estado; Set marca a nuvem como não configurada quando recebe um aviso e como
/// configurada quando recebe texto vazio.
/// </summary>
public static class CloudUploadStatus
{
    private static readonly object Gate = new();
    private static string _message = string.Empty;
    private static bool? _isConfigured;

    public static event Action? Changed;

    public static string Message
    {
        get { lock (Gate) return _message; }
    }

    public static bool? IsConfigured
    {
        get { lock (Gate) return _isConfigured; }
    }

    public static void Set(string message)
    {
        var texto = (message ?? string.Empty).Trim();
        lock (Gate)
        {
            if (_isConfigured.HasValue && _message == texto)
                return;
            _message = texto;
            _isConfigured = texto.Length == 0;
        }
        Changed?.Invoke();
    }
}
