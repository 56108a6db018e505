using System.Text.RegularExpressions;
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

/// <summary>Resultado da leitura de um ditado como comando de voz.</summary>
public sealed record LaudoComandoVoz(bool EhComando, LaudoSugestao? Sugestao, string Mensagem);

/// <summary>
/// Assistente do laudo: atalhos "/alias", sugestoes pela sobreposicao com o texto digitado,
/// comandos de voz e dados prontos do procedimento. Tudo local, sobre a biblioteca ja carregada.
/// </summary>
public static class LaudoAssistente
{
    // The shortcut is the last token of the field: "/" after a space (or at the start) and then
    // letters or digits, so dates such as 12/05 never count.
    private static readonly Regex Atalho = new(@"(^|\s)/([\p{L}\p{N}_-]+)\s*$", RegexOptions.CultureInvariant);

    // Spoken words that turn a dictation into a command; the rest names the library item.
    private static readonly string[] GatilhosVoz = ["inserir", "insira", "colocar", "coloque", "frase", "modelo", "classificacao", "atalho", "barra"];

    private static readonly char[] Separadores = [' ', '\t', '\r', '\n', ',', '.', ';', ':', '(', ')', '/', '-', '!', '?', '"', '\''];

    /// <summary>O alias depois da barra no fim do texto ("... /hp" da "hp"); vazio se nao houver.</summary>
    public static string LerAtalho(string? texto)
    {
        var achado = Atalho.Match(texto ?? string.Empty);
        return achado.Success ? achado.Groups[2].Value : string.Empty;
    }

    /// <summary>O texto sem o "/alias" final.</summary>
    public static string RemoverAtalho(string? texto)
    {
        var atual = texto ?? string.Empty;
        var achado = Atalho.Match(atual);
        return achado.Success ? atual[..achado.Index].TrimEnd() : atual;
    }

    /// <summary>
    /// Itens da biblioteca que respondem ao alias: uma palavra do nome ou da categoria que comeca
    /// por ele, ou as iniciais do nome ("H. pylori" responde a /hp). Palavra inteira vem antes.
    /// </summary>
    public static IReadOnlyList<LaudoSugestao> PorAtalho(string texto, string secao, IReadOnlyList<LaudoModelo> lib)
    {
        var alias = LaudoFiltro.Normalizar(LerAtalho(texto));
        if (alias.Length == 0)
        {
            return Array.Empty<LaudoSugestao>();
        }

        var encontrados = new List<(LaudoSugestao Sugestao, int Nota, LaudoModelo Modelo)>();
        foreach (var modelo in lib)
        {
            var palavras = Palavras(modelo.Nome + " " + modelo.Categoria);
            var iniciais = string.Concat(Palavras(modelo.Nome).Select(palavra => palavra[0]));
            var nota = palavras.Contains(alias) ? 3
                : iniciais.StartsWith(alias, StringComparison.Ordinal) ? 2
                : palavras.Any(palavra => palavra.StartsWith(alias, StringComparison.Ordinal)) ? 1
                : 0;
            if (nota > 0 && Criar(modelo, secao) is { } sugestao)
            {
                encontrados.Add((sugestao, nota, modelo));
            }
        }

        return encontrados
            .OrderByDescending(item => item.Nota)
            .ThenByDescending(item => item.Modelo.Favorito)
            .ThenByDescending(item => item.Modelo.Uso)
            .Select(item => item.Sugestao)
            .ToList();
    }

    /// <summary>
    /// Ate <paramref name="max"/> itens ordenados pelas palavras que dividem com o que foi escrito
    /// (o nome vale mais que o corpo). Textos que ja estao no campo ficam de fora; no empate a
    /// ordem da lista recebida (frases antes) se mantem.
    /// </summary>
    public static IReadOnlyList<LaudoSugestao> Sugerir(string texto, string secao, IReadOnlyList<LaudoModelo> lib, int max)
    {
        var digitado = Palavras(texto).Where(palavra => palavra.Length >= 3).ToHashSet(StringComparer.Ordinal);
        if (digitado.Count == 0 || max <= 0)
        {
            return Array.Empty<LaudoSugestao>();
        }

        var normalizado = LaudoFiltro.Normalizar(texto);
        var campo = Secao(secao);
        var encontrados = new List<(LaudoSugestao Sugestao, int Nota, LaudoModelo Modelo)>();
        foreach (var modelo in lib)
        {
            if (Criar(modelo, secao) is not { } sugestao
                || normalizado.Contains(LaudoFiltro.Normalizar(sugestao.Texto).Trim(), StringComparison.Ordinal))
            {
                continue;
            }

            var nota = 2 * Palavras(modelo.Nome).Distinct().Count(digitado.Contains)
                       + Palavras(sugestao.Texto).Distinct().Count(digitado.Contains);
            if (nota == 0)
            {
                continue;
            }

            // A phrase meant for this very section goes ahead of an equal match from another one.
            if (string.Equals(Secao(sugestao.Secao), campo, StringComparison.Ordinal))
            {
                nota++;
            }

            encontrados.Add((sugestao, nota, modelo));
        }

        return encontrados
            .OrderByDescending(item => item.Nota)
            .ThenByDescending(item => item.Modelo.Favorito)
            .Take(max)
            .Select(item => item.Sugestao)
            .ToList();
    }

    /// <summary>
    /// Um ditado que comeca por "inserir", "frase", "modelo", "classificacao", "atalho" ou "barra"
    /// e um comando: o resto escolhe o item da biblioteca pelo nome. Qualquer outro ditado e texto.
    /// </summary>
    public static LaudoComandoVoz LerComandoVoz(string ditado, string textoDaSecao, string secao, IReadOnlyList<LaudoModelo> lib)
    {
        var palavras = Palavras(ditado);
        if (palavras.Count == 0 || !GatilhosVoz.Contains(palavras[0]))
        {
            return new LaudoComandoVoz(false, null, string.Empty);
        }

        var pedido = palavras.Skip(1).Where(palavra => !GatilhosVoz.Contains(palavra) && palavra is not ("a" or "o" or "de" or "da" or "do")).ToList();
        if (pedido.Count == 0)
        {
            return new LaudoComandoVoz(true, null, "Diga o nome da frase depois do comando (ex.: \"inserir forrest\").");
        }

        var melhor = lib
            .Select(modelo => (Modelo: modelo, Nota: pedido.Count(Palavras(modelo.Nome + " " + modelo.Categoria).Contains)))
            .Where(item => item.Nota > 0)
            .OrderByDescending(item => item.Nota)
            .ThenByDescending(item => item.Modelo.Favorito)
            .ThenByDescending(item => item.Modelo.Uso)
            .Select(item => Criar(item.Modelo, secao))
            .FirstOrDefault(sugestao => sugestao is not null);
        if (melhor is null)
        {
            return new LaudoComandoVoz(true, null, "Nao achei \"" + string.Join(' ', pedido) + "\" na biblioteca.");
        }

        if (LaudoFiltro.Normalizar(textoDaSecao).Contains(LaudoFiltro.Normalizar(melhor.Texto).Trim(), StringComparison.Ordinal))
        {
            return new LaudoComandoVoz(true, null, "\"" + melhor.Nome + "\" ja esta no campo.");
        }

        return new LaudoComandoVoz(true, melhor, "Comando de voz: \"" + melhor.Nome + "\" inserido.");
    }

    /// <summary>
    /// Dados do procedimento prontos para entrar no laudo, pelas mesmas chaves de
    /// <see cref="LaudoService.AplicarPlaceholders"/> (e com os mesmos valores).
    /// </summary>
    public static IEnumerable<(string Rotulo, string Chave, string Valor)> DadosProntos(ProcedureDetailsUiModel? procedimento, string profissional, string registro)
    {
        (string Rotulo, string Chave)[] dados =
        [
            ("Paciente", "paciente"), ("Idade", "idade"), ("Sexo", "sexo"), ("Data do exame", "data"),
            ("Nascimento", "nascimento"), ("Local", "local"), ("Convenio", "convenio"), ("Documento", "documento"),
            ("Profissional", "profissional"), ("Registro", "crm"), ("Codigo do laudo", "codigo"),
            ("Altura", "altura"), ("Peso", "peso"), ("Pressao", "pressao"),
        ];
        foreach (var (rotulo, chave) in dados)
        {
            yield return (rotulo, chave, LaudoService.AplicarPlaceholders("{{" + chave + "}}", procedimento, profissional, registro));
        }
    }

    // A phrase brings its own text and section; a whole model brings the text of the asked section.
    private static LaudoSugestao? Criar(LaudoModelo modelo, string secao)
    {
        var texto = modelo.EhFrase ? modelo.Conteudo : modelo.TextoDaSecao(secao);
        if (string.IsNullOrWhiteSpace(texto))
        {
            return null;
        }

        return new LaudoSugestao
        {
            Id = modelo.Id,
            Nome = modelo.Nome,
            Secao = modelo.EhFrase ? modelo.Secao : secao,
            Texto = texto,
            Categoria = modelo.Categoria,
        };
    }

    private static string Secao(string? secao) => (secao ?? string.Empty).Trim().ToLowerInvariant();

    private static List<string> Palavras(string? texto)
        => LaudoFiltro.Normalizar(texto ?? string.Empty)
            .Split(Separadores, StringSplitOptions.RemoveEmptyEntries)
            .ToList();
}
