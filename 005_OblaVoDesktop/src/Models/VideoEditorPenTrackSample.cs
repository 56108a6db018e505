namespace OblaVo.Desktop.Models;

/// <summary>
/// Amostra temporal da caneta. A posição absoluta da tela varia entre eventos,
/// portanto a trajetória é persistida relativamente ao ponto inicial da ação.
/// </summary>
public sealed record VideoEditorPenTrackSample(
    double Seconds,
    double OffsetX,
    double OffsetY);
