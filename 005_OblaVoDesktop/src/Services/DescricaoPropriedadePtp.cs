using System.Collections.Generic;

namespace OblaVo.Desktop.Services;

/// <summary>Uma propriedade lida do dispositivo PTP/WIA.</summary>
public sealed record DescricaoPropriedadePtp(
    uint Codigo,
    ushort Tipo,
    bool PodeEscrever,
    int ValorPadrao,
    int ValorAtual,
    byte Forma,
    int? Minimo,
    int? Maximo,
    int? Passo,
    IReadOnlyList<int>? ValoresAceitos = null);
