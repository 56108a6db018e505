using System.Text;

namespace OblaVo.Desktop.Services;

/// <summary>
/// Codec do protocolo serial G1 usado na viewfinder física.
/// </summary>
public static class CameraG1Protocol
{
    /// <summary>
    /// The first byte of every outgoing frame. Replies are expected to start with the response
    /// header instead.
    /// </summary>
    public const byte CabecalhoEnvio = 0xAA;
    public const byte CabecalhoResposta = 0x55;
    /// <summary>Polinômio 8-bit usado pelo firmware para o CRC.</summary>
    public const byte PolinomioCrc = 0xD5;

    public const byte ErroOk = 0x00;
    public const byte ErroCabecalho = 0x01;
    public const byte ErroComando = 0x02;
    public const byte ErroTamanho = 0x03;
    public const byte ErroCrc = 0x04;
    public const byte ErroIgnorado = 0xFF;

    /// <summary>Byte de estado do comando 0x00/0x03 (aparelho está em prévia).</summary>
    public const byte EstadoPrevia = 0x05;
    /// <summary>Byte de estado do comando 0x00/0x03 (aparelho está gravando).</summary>
    public const byte EstadoGravando = 0x11;

    /// <summary>CRC-8 do firmware (bit a bit, polinômio 0xD5, sem tabela).</summary>
    public static byte CalcularCrc(ReadOnlySpan<byte> dados)
    {
        // The CRC starts at zero and has no final XOR, so empty input yields 0. Bits are shifted
        // out MSB-first.
        byte crc = 0;
        foreach (byte b in dados)
        {
            crc ^= b;
            for (int i = 0; i < 8; i++)
            {
                crc = (crc & 0x80) != 0
                    ? (byte)((crc << 1) ^ PolinomioCrc)
                    : (byte)(crc << 1);
            }
        }
        return crc;
    }

    /// <summary>Monta <c>AA LL cmd [params...] crc</c> com o CRC já calculado.</summary>
    public static byte[] Montar(byte comando, params byte[] parametros)
    {
        parametros ??= [];
        // The size counts the header, the length byte, the command, the parameters and the CRC.
        // For example, Estado() builds AA 05 00 03 crc.
        int tamanhoTotal = 3 + parametros.Length + 1;
        // The whole frame length must fit in the single length byte, which allows at most 251
        // parameter bytes.
        if (tamanhoTotal > 255)
        {
            throw new ArgumentOutOfRangeException(nameof(parametros), "O quadro G1 nao pode passar de 255 bytes.");
        }

        var quadro = new byte[tamanhoTotal];
        quadro[0] = CabecalhoEnvio;
        quadro[1] = (byte)tamanhoTotal;
        quadro[2] = comando;
        Array.Copy(parametros, 0, quadro, 3, parametros.Length);
        // The CRC covers every preceding byte, including the header and the length byte.
        quadro[^1] = CalcularCrc(quadro.AsSpan(0, tamanhoTotal - 1));
        return quadro;
    }

    /// <summary>
    /// Lê <c>55 LL cmd erro tipo [dados...] crc</c>; devolve <c>false</c> e o motivo quando recusa o quadro.
    /// </summary>
    public static bool TentarLerResposta(byte[] quadro, out RespostaG1? resposta, out string motivo)
    {
        resposta = null;
        if (quadro is null || quadro.Length < 6)
        {
            motivo = "quadro curto";
            return false;
        }
        if (quadro[0] != CabecalhoResposta)
        {
            motivo = $"cabecalho 0x{quadro[0]:X2} (esperado 0x{CabecalhoResposta:X2})";
            return false;
        }
        if (quadro[1] != quadro.Length)
        {
            motivo = $"tamanho {quadro[1]} no quadro de {quadro.Length} bytes";
            return false;
        }
        byte crc = CalcularCrc(quadro.AsSpan(0, quadro.Length - 1));
        if (crc != quadro[^1])
        {
            motivo = $"CRC 0x{quadro[^1]:X2} (calculado 0x{crc:X2})";
            return false;
        }
        resposta = new RespostaG1(quadro[2], quadro[3], quadro[4], quadro[5..^1]);
        motivo = string.Empty;
        return true;
    }

    // Quadros de consulta.
    public static byte[] VersaoFirmware() => Montar(0x00, 0x01);
    public static byte[] VersaoProtocolo() => Montar(0x00, 0x02);
    public static byte[] Estado() => Montar(0x00, 0x03);
    public static byte[] EspacoDoCartao() => Montar(0x00, 0x06);
    public static byte[] FatorDeZoom() => Montar(0x00, 0x08);

    // Quadros de ação.
    public static byte[] Foto() => Montar(0x01, 0x04);
    public static byte[] AlternarGravacao() => Montar(0x01, 0x05);
    public static byte[] ZoomMais() => Montar(0x01, 0x0A, 0x01);
    public static byte[] ZoomMenos() => Montar(0x01, 0x0A, 0x02);

    public static string DescreverErro(byte erro) => erro switch
    {
        ErroOk => "OK",
        ErroCabecalho => "erro de cabecalho",
        ErroComando => "comando nao aceito",
        ErroTamanho => "tamanho invalido",
        ErroCrc => "CRC recusado",
        ErroIgnorado => "comando ignorado",
        _ => $"erro 0x{erro:X2}",
    };

    /// <summary>
    /// Interpreta o estado de captura a partir da resposta do comando 0x00/0x03.
    /// Retorna <c>null</c> quando a resposta nao traz o byte esperado.
    /// </summary>
    public static bool? LerGravando(RespostaG1? resposta)
    {
        // Error replies and replies with no data both yield null rather than false, so callers can
        // tell "unknown" from "not recording".
        if (resposta is null || !resposta.Sucesso || resposta.Dados.Length == 0)
        {
            return null;
        }

        // Any state byte other than recording or preview also maps to null.
        return resposta.Dados[0] switch
        {
            EstadoGravando => true,
            EstadoPrevia => false,
            _ => null,
        };
    }

    /// <summary>Resposta G1 já decodificada e com CRC conferido.</summary>
    public sealed record RespostaG1(byte Comando, byte Erro, byte Tipo, byte[] Dados)
    {
        /// <summary>
        /// Only ErroOk counts as success. ErroIgnorado is treated as a failure too.
        /// </summary>
        public bool Sucesso => Erro == ErroOk;

        /// <summary>Texto ASCII dos bytes de dados (versões de firmware/protocolo).</summary>
        public string Texto => Dados.Length == 0 ? string.Empty : Encoding.ASCII.GetString(Dados).TrimEnd('\0', ' ');

        /// <summary>Número dos bytes de dados, em ordem de firmware (LSB primeiro).</summary>
        public uint? Numero => Dados.Length switch
        {
            1 => Dados[0],
            2 => (uint)(Dados[0] | Dados[1] << 8),
            4 => (uint)(Dados[0] | Dados[1] << 8 | Dados[2] << 16 | Dados[3] << 24),
            _ => null,
        };

        /// <summary>Fator de zoom (já em milésimos → valor real), para a consulta de zoom.</summary>
        public double? FatorZoom => Dados.Length >= 4
            ? (Dados[0] | Dados[1] << 8 | Dados[2] << 16 | Dados[3] << 24) / 1000.0
            : null;

        /// <summary>
        /// Each data byte is written as two uppercase hex digits separated by spaces, for example
        /// "0A FF".
        /// </summary>
        public string Hex => string.Join(" ", Dados.Select(b => b.ToString("X2")));
    }
}
