using OblaVo.Capture.Contracts;

namespace OblaVo.Desktop.Models;

/// <summary>
/// Prazos da conexão com o processo de captura. O processo envia heartbeat a cada intervalo;
/// separar conexão, heartbeat e primeiro quadro evita usar um único tempo curto para duas situações distintas:
/// "o processo não respondeu" e "a câmera externa demorou para entregar vídeo".
/// </summary>
public static class CaptureConnectionHealthPolicy
{
    /// <summary>
    /// A placa EZCAP pode exigir quase um minuto para ligar e estabilizar o caminho USB
    /// em um computador secundário. Estes prazos cobrem esse aquecimento em notebooks mais lentos,
    /// sem deixar um driver travado indefinidamente.
    /// </summary>
    public static readonly TimeSpan OpeningTimeout = TimeSpan.FromSeconds(90);
    /// <summary>
    /// The heartbeat timeout must stay above the capture process's heartbeat interval, or normal
    /// gaps would trigger recovery.
    /// </summary>
    public static readonly TimeSpan HeartbeatTimeout = TimeSpan.FromSeconds(8);
    public static readonly TimeSpan FrameStallTimeout = TimeSpan.FromSeconds(12);
    public static readonly TimeSpan DefaultCommandTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Iniciar e abrir as configurações do dispositivo dependem do driver da EZCAP. Deixar esses
    /// comandos com 30 segundos fazia o pedido expirar antes do aspecto final do controle nativo,
    /// enquanto uma abertura tardia ainda ativava a visualização no processo externo. Comandos curtos
    /// permanecem curtos para identificar travamentos reais.
    /// </summary>
    public static TimeSpan GetCommandTimeout(CaptureCommand command)
    {
        if (command is StartCaptureCommand)
            return OpeningTimeout;

        // Ten minutes lets the user keep the native driver dialog open without the request
        // expiring.
        return command is ShowCameraDriverSettingsCommand
            ? TimeSpan.FromMinutes(10)
            : DefaultCommandTimeout;
    }

    /// <summary>
    /// O motivo é devolvido pelo mesmo contador de alta precisão que aciona a recuperação.
    /// A interface não deve reexaminar um relógio próprio depois da chamada: isso poderia exibir
    /// outra causa quando a condição mudasse entre as duas leituras.
    /// </summary>
    public static string? GetRecoveryReason(
        bool connectionUnavailable,
        bool awaitingFirstFrame,
        long lastHeartbeatTimestamp,
        long stalledSinceTimestamp,
        long nowTimestamp,
        long timestampFrequency)
    {
        if (connectionUnavailable)
            return "processo de captura encerrado";

        if (HasExpired(lastHeartbeatTimestamp, nowTimestamp, timestampFrequency, HeartbeatTimeout))
            return "heartbeat do processo de captura expirado";

        // While waiting for the first frame, the longer opening timeout applies; the reason text
        // below repeats its 90 seconds and must change with it.
        var timeout = awaitingFirstFrame ? OpeningTimeout : FrameStallTimeout;
        if (HasExpired(stalledSinceTimestamp, nowTimestamp, timestampFrequency, timeout))
        {
            return awaitingFirstFrame
                ? "abertura USB sem primeiro quadro no prazo de 90 segundos"
                : "driver USB sem entregar quadros";
        }

        return null;
    }

    private static bool HasExpired(long started, long now, long frequency, TimeSpan timeout) =>
        started > 0 && frequency > 0 && now >= started &&
        (now - started) / (double)frequency >= timeout.TotalSeconds;
}
