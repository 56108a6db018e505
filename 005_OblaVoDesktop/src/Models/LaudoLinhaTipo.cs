/*
 * Three line kinds; Normal is zero, so it is the default.
 */
namespace OblaVo.Desktop.Models;

public enum LaudoLinhaTipo
{
    Normal,
    Marcador,
    Numerada
}
