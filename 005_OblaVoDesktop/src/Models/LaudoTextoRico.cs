using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace OblaVo.Desktop.Models;

// Uma linha do laudo com a formatação inline aplicada pelo editor do médico.
/// <param name="Tipo">Parágrafo comum, marcador (•) ou item numerado (1., 2.).</param>
public sealed record LaudoLinha(LaudoLinhaTipo Tipo, IReadOnlyList<LaudoRun> Runs)
{
    /// <summary>Número do item, para a numeração persistir entre itens.
    /// 0 em linhas que não são itens.</summary>
    public int Numero { get; init; }

    /// <summary>
    /// Concatenates the runs with no separator, so formatting boundaries never add spaces.
    /// </summary>
    public string TextoSimples => string.Concat(Runs.Select(run => run.Texto));
}

// CorHex nulo = cor herdada do documento.
public sealed record LaudoRun(
    string Texto,
    bool Negrito = false,
    bool Italico = false,
    bool Sublinhado = false,
    string? CorHex = null);

/// <summary>
/// Conversão entre o texto rico persistido e o FlowDocument do editor do Laudo.
///
/// O formato persistido é um subconjunto inline (`<b>`, `<i>`, `<u>`,
/// `<font color="#RRGGBB">`) com linhas de lista marcadas por "- " ou "N. ".
/// Letra e pontuação NÃO se mexem: é só envolver o trecho já existente.
/// </summary>
public static class LaudoTextoRico
{
    /// <summary>
    /// Black is treated as "no colour": colours that normalise to it are never written back as a
    /// font tag.
    /// </summary>
    private const string CorPadrao = "#000000";

    /// <summary>Há formatação de fato, ou o texto é só texto limpo?</summary>
    public static bool TemFormatacao(string? texto)
    {
        if (string.IsNullOrEmpty(texto)) return false;
        // Only opening tags are checked; a closing tag or an unknown tag on its own does not count
        // as formatting.
        return texto.Contains("<b>", StringComparison.OrdinalIgnoreCase)
            || texto.Contains("<strong>", StringComparison.OrdinalIgnoreCase)
            || texto.Contains("<i>", StringComparison.OrdinalIgnoreCase)
            || texto.Contains("<em>", StringComparison.OrdinalIgnoreCase)
            || texto.Contains("<u>", StringComparison.OrdinalIgnoreCase)
            || texto.Contains("<font", StringComparison.OrdinalIgnoreCase)
            || LinhaDeLista(texto);
    }

    // Lista em estado bruto marca as linhas com um traço ("- ") ou com "N. ", e isso
    // também conta como formatação.
    private static bool LinhaDeLista(string texto)
    {
        foreach (var bruta in QuebrarLinhas(texto))
        {
            var linha = bruta.TrimStart();
            if (linha.StartsWith("- ", StringComparison.Ordinal) || linha.StartsWith("* ", StringComparison.Ordinal)) return true;

            // Only the first ". " is tested, so "1.5. x" is not a numbered line.
            var ponto = linha.IndexOf(". ", StringComparison.Ordinal);
            // The number before the dot has one to three characters, so "1. " to "999. " qualify;
            // "1000. " does not. A sign such as "+1. " also parses as an integer here.
            if (ponto > 0 && ponto <= 3 && int.TryParse(linha[..ponto], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out _)) return true;
        }
        return false;
    }

    /// <summary>Texto puro equivalente, sem marcas. É o que entra no laudo final.</summary>
    public static string TextoSimples(string? texto)
    {
        if (string.IsNullOrEmpty(texto)) return string.Empty;
        var linhas = Analisar(texto);
        var saida = new System.Text.StringBuilder(texto.Length);
        for (var i = 0; i < linhas.Count; i++)
        {
            if (i > 0) saida.Append('\n');
            var linha = linhas[i];
            // Bullet lines come out with "•", not the stored "- ", so this text is not meant to be
            // parsed again as a list.
            if (linha.Tipo == LaudoLinhaTipo.Marcador) saida.Append("• ");
            else if (linha.Tipo == LaudoLinhaTipo.Numerada) saida.Append(linha.Numero).Append(". ");
            saida.Append(linha.TextoSimples);
        }
        return saida.ToString();
    }

    public static IReadOnlyList<LaudoLinha> Analisar(string? texto)
    {
        var linhas = new List<LaudoLinha>();
        if (string.IsNullOrEmpty(texto)) return linhas;

        var numero = 0;
        foreach (var bruta in QuebrarLinhas(texto))
        {
            var tipo = LaudoLinhaTipo.Normal;
            var resto = bruta.TrimStart();
            // Leading whitespace is measured before the markers are tested, so indented "- " lines
            // are still bullets.
            var recuo = bruta.Length - resto.Length;

            if (resto.StartsWith("- ", StringComparison.Ordinal) || resto.StartsWith("* ", StringComparison.Ordinal))
            {
                tipo = LaudoLinhaTipo.Marcador;
                resto = resto[2..];
            }
            else
            {
                // "1. " até "999. " — a própria linha em estado bruto marca os itens desse jeito.
                var ponto = resto.IndexOf(". ", StringComparison.Ordinal);
                if (ponto > 0 && ponto <= 3 && int.TryParse(resto[..ponto], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out _))
                {
                    tipo = LaudoLinhaTipo.Numerada;
                    resto = resto[(ponto + 2)..];
                }
            }

            // Linha comum mantém o recuo original.
            if (recuo > 0 && tipo == LaudoLinhaTipo.Normal) resto = bruta[recuo..];

            // Parágrafo comum com texto reinicia a contagem dos itens numerados.
            var numerado = 0;
            if (tipo == LaudoLinhaTipo.Numerada) numerado = ++numero;
            else if (tipo == LaudoLinhaTipo.Normal && resto.Length > 0) numero = 0;

            // Numero stays 0 on lines that are not numbered items.
            linhas.Add(new LaudoLinha(tipo, LerRuns(resto)) { Numero = numerado });
        }
        return linhas;
    }

    /// <summary>Texto sem marcas de formatação, para colar num campo comum que mostra o texto cru.
    /// Preserva parágrafos e itens.</summary>
    public static string ParaTextoDeCampo(string? texto)
        => TextoSimples(texto);

    // Remove a formatação e as marcas de lista, linha a linha.
    public static string RemoverFormatacao(string? trecho)
    {
        if (string.IsNullOrEmpty(trecho)) return string.Empty;
        var saida = new System.Text.StringBuilder(trecho.Length);
        foreach (var linha in Analisar(trecho))
        {
            // Assumes the first line has text: an empty first line is dropped and the next line
            // starts without a separator.
            if (saida.Length > 0) saida.Append('\n');
            saida.Append(linha.TextoSimples);
        }
        return saida.ToString();
    }

    // Percorre o subconjunto inline tag a tag. Tags desconhecidas ficam no texto,
    // entidades são decodificadas.
    private static List<LaudoRun> LerRuns(string conteudo)
    {
        var runs = new List<LaudoRun>();
        if (conteudo.Length == 0) return runs;

        var atual = new System.Text.StringBuilder();
        // Counters rather than flags, so nested "<b><b>x</b></b>" stays bold until the last close.
        var negrito = 0;
        var italico = 0;
        var sublinhado = 0;
        string? cor = null;

        // Fecha o trecho acumulado com a formatação vigente.
        void Fechar()
        {
            if (atual.Length == 0) return;
            runs.Add(new LaudoRun(atual.ToString(), negrito > 0, italico > 0, sublinhado > 0, cor));
            atual.Clear();
        }

        // `<font color="#RRGGBB">` pode aninhar (cor dentro de cor). Fechar `</font>` tem que
        // voltar para a cor ANTERIOR.
        var pilhaCor = new System.Collections.Generic.Stack<string?>();

        var i = 0;
        while (i < conteudo.Length)
        {
            var caractere = conteudo[i];

            if (caractere == '<')
            {
                var fim = conteudo.IndexOf('>', i + 1);
                // A "<" with no later ">" falls through and is kept as a literal character.
                if (fim > i)
                {
                    var tag = conteudo[(i + 1)..fim].Trim().ToLowerInvariant();
                    switch (tag)
                    {
                        case "b" or "strong":
                            Fechar(); negrito++; i = fim + 1; continue;
                        case "/b" or "/strong":
                            // Stray closing tags clamp at zero instead of going negative, so they
                            // cannot cancel a later opening tag.
                            Fechar(); negrito = Math.Max(0, negrito - 1); i = fim + 1; continue;
                        case "i" or "em":
                            Fechar(); italico++; i = fim + 1; continue;
                        case "/i" or "/em":
                            Fechar(); italico = Math.Max(0, italico - 1); i = fim + 1; continue;
                        case "u":
                            Fechar(); sublinhado++; i = fim + 1; continue;
                        case "/u":
                            Fechar(); sublinhado = Math.Max(0, sublinhado - 1); i = fim + 1; continue;
                        case "/font":
                            // An unmatched "</font>" resets to the inherited colour.
                            Fechar(); cor = pilhaCor.Count > 0 ? pilhaCor.Pop() : null; i = fim + 1; continue;
                        default:
                            if (tag.StartsWith("font ", StringComparison.Ordinal) || tag == "font")
                            {
                                Fechar();
                                // The previous colour is pushed even when the tag has no valid
                                // colour, so every "<font>" pairs with one "</font>".
                                pilhaCor.Push(cor);
                                // A font tag without a readable colour keeps the current colour.
                                cor = CorDaTag(tag) ?? cor;
                                i = fim + 1;
                                continue;
                            }
                            if (tag == "br" || tag == "/p" || tag == "p")
                            {
                                // Quebra de linha embutida: fica por conta das
                                // linhas já separadas, para não duplicar o parágrafo.
                                i = fim + 1;
                                continue;
                            }
                            // Unknown tags leave the switch and are appended as text, one
                            // character at a time, starting with the "<".
                            break;
                    }
                }
            }

            if (caractere == '&')
            {
                var decodificado = LerEntidade(conteudo, i, out var consumidos);
                // An "&" that is not a known entity is kept as a literal character.
                if (decodificado is not null)
                {
                    atual.Append(decodificado);
                    i += consumidos;
                    continue;
                }
            }

            atual.Append(caractere);
            i++;
        }

        Fechar();
        return runs;
    }

    // Da tag `font color="#F28C00"` sai `#F28C00`.
    private static string? CorDaTag(string tag)
    {
        var inicio = tag.IndexOf('#');
        // Needs six characters after "#"; shorter values such as "#FFF" give null.
        if (inicio >= 0 && inicio + 7 <= tag.Length)
        {
            var hex = tag.Substring(inicio + 1, 6);
            foreach (var c in hex) if (!Uri.IsHexDigit(c)) return null;
            return "#" + hex.ToUpperInvariant();
        }
        return null;
    }

    // Devolve a entidade decodificada e quantos caracteres ela consumiu.
    private static string? LerEntidade(string conteudo, int indice, out int consumidos)
    {
        consumidos = 0;
        var fim = conteudo.IndexOf(';', indice + 1);
        // Looks for the ";" at most 12 characters ahead, so a lone "&" far from any ";" is not
        // swallowed.
        if (fim < 0 || fim - indice > 12) return null;
        var nome = conteudo[(indice + 1)..fim].ToLowerInvariant();
        // Consumed covers "&", the name and ";", e.g. 5 for "&amp;".
        consumidos = fim - indice + 1;

        return nome switch
        {
            "amp" => "&",
            "lt" => "<",
            "gt" => ">",
            "quot" => "\"",
            "apos" => "'",
            "nbsp" => " ",
            _ when nome.StartsWith('#') && int.TryParse(nome[1..], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var codigo)
                => char.ConvertFromUtf32(codigo),
            _ => null,
        };
    }

    private static IEnumerable<string> QuebrarLinhas(string texto)
        => texto.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n');

    /// <summary>
    /// Escapa &amp;, &lt; e &gt; para que o texto entre literal no formato persistido.
    /// </summary>
    public static string Escapar(string? texto)
        => (texto ?? string.Empty)
            .Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal);

    /// <summary>Envolve um trecho literal com a tag correspondente. Não mexe em letra nem pontuação.</summary>
    public static string Envolver(string? trecho, string tag, string? corHex = null)
    {
        var miolo = trecho ?? string.Empty;
        if (miolo.Length == 0) return miolo;

        // Any other tag name returns the text unchanged, as does "cor" without a colour.
        return tag switch
        {
            "b" or "strong" => $"<b>{miolo}</b>",
            "i" or "em" => $"<i>{miolo}</i>",
            "u" => $"<u>{miolo}</u>",
            "cor" when corHex is not null => $"<font color=\"{corHex}\">{miolo}</font>",
            _ => miolo,
        };
    }

    public static string NormalizarCor(string? corHex)
    {
        if (string.IsNullOrWhiteSpace(corHex)) return CorPadrao;
        var hex = corHex.Trim();
        // Accepts colours with or without "#"; anything not six hex digits falls back to black.
        if (!hex.StartsWith('#')) hex = "#" + hex;
        if (hex.Length != 7) return CorPadrao;
        var miolo = hex.Substring(1);
        foreach (var c in miolo) if (!Uri.IsHexDigit(c)) return CorPadrao;
        // Example: " f28c00 " becomes "#F28C00".
        return hex.ToUpperInvariant();
    }

    // Componentes R, G e B da cor, de 0 a 1.
    public static (double R, double G, double B) Componentes(string? corHex)
    {
        var hex = NormalizarCor(corHex);
        // Example: "#F28C00" gives R = 242/255 ≈ 0.949, G = 140/255 ≈ 0.549, B = 0.
        return (
            Convert.ToInt32(hex.Substring(1, 2), 16) / 255d,
            Convert.ToInt32(hex.Substring(3, 2), 16) / 255d,
            Convert.ToInt32(hex.Substring(5, 2), 16) / 255d);
    }

    // ---- Conversão com o FlowDocument do editor ----------------------------------------------

    /// <summary>Texto no formato inline vira o FlowDocument que o editor mostra.</summary>
    public static FlowDocument ParaFlowDocument(string? texto)
    {
        var documento = new FlowDocument
        {
            PagePadding = new Thickness(0),
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            FontSize = 13,
        };

        foreach (var linha in Analisar(texto))
        {
            var paragrafo = new Paragraph { Margin = new Thickness(0) };

            if (linha.Tipo != LaudoLinhaTipo.Normal)
            {
                var estilo = linha.Tipo == LaudoLinhaTipo.Marcador ? TextMarkerStyle.Disc : TextMarkerStyle.Decimal;
                // Linhas consecutivas do mesmo tipo compartilham uma lista só.
                var aberta = documento.Blocks.LastBlock as List;

                // A numbered list next to a bullet list opens a new List, because the marker style
                // differs.
                if (aberta is not null && aberta.MarkerStyle == estilo)
                {
                    aberta.ListItems.Add(new ListItem(paragrafo));
                }
                else
                {
                    var lista = new List { MarkerStyle = estilo, Margin = new Thickness(16, 0, 0, 0) };
                    lista.ListItems.Add(new ListItem(paragrafo));
                    documento.Blocks.Add(lista);
                }
            }
            else documento.Blocks.Add(paragrafo);

            foreach (var run in linha.Runs)
            {
                var inline = new Run(run.Texto);
                if (run.Negrito) inline.FontWeight = FontWeights.Bold;
                if (run.Italico) inline.FontStyle = FontStyles.Italic;
                if (run.Sublinhado) inline.TextDecorations = TextDecorations.Underline;

                // Sem cor, o trecho herda a cor do documento.
                if (!string.IsNullOrWhiteSpace(run.CorHex))
                    inline.Foreground = new SolidColorBrush(CorDoEditor(run.CorHex));
                paragrafo.Inlines.Add(inline);
            }
        }

        // An empty text still yields one empty paragraph, so the editor has a place for the caret.
        if (documento.Blocks.Count == 0) documento.Blocks.Add(new Paragraph());
        return documento;
    }

    /// <summary>FlowDocument do editor volta ao texto persistido no formato inline.</summary>
    public static string DeFlowDocument(FlowDocument? documento)
    {
        if (documento is null) return string.Empty;

        var saida = new System.Text.StringBuilder();
        var emitidos = 0;
        var numero = 0;

        foreach (var bloco in documento.Blocks)
        {
            if (bloco is List lista)
            {
                // Cada item da lista volta ao estado bruto de um parágrafo ("- " ou "N. "), que é
                // o que o Analisar entende.
                var numerada = lista.MarkerStyle == TextMarkerStyle.Decimal;
                // Only Paragraph blocks inside items are written; nested lists or other blocks in
                // an item are skipped.
                foreach (var paragrafo in lista.ListItems.SelectMany(item => item.Blocks.OfType<Paragraph>()))
                {
                    if (emitidos++ > 0) saida.Append('\n');
                    // Numbering restarts at each List and after each plain paragraph, matching
                    // what Analisar does.
                    numero = numerada ? numero + 1 : 0;
                    saida.Append(numerada ? $"{numero.ToString(System.Globalization.CultureInfo.InvariantCulture)}. " : "- ");
                    EscreverParagrafo(paragrafo, saida);
                }
                continue;
            }

            // Blocks other than List and Paragraph, such as tables or sections, are dropped from
            // the stored text.
            if (bloco is not Paragraph paragrafoSimples) continue;

            if (emitidos++ > 0) saida.Append('\n');
            numero = 0;
            var inicio = saida.Length;
            EscreverParagrafo(paragrafoSimples, saida);
            EscaparMarcador(saida, inicio);
        }

        return saida.ToString();
    }

    // Parágrafo comum que começa como "- " ou "N. " tem o primeiro caractere escrito como
    // entidade, para voltar como parágrafo comum.
    private static void EscaparMarcador(System.Text.StringBuilder saida, int inicio)
    {
        var fim = inicio;
        while (fim < saida.Length && saida[fim] != '\n') fim++;
        var linha = saida.ToString(inicio, fim - inicio);
        if (!LinhaDeLista(linha)) return;
        var posicao = inicio + (linha.Length - linha.TrimStart().Length);
        var codigo = (int)saida[posicao];
        saida.Remove(posicao, 1).Insert(posicao, $"&#{codigo.ToString(System.Globalization.CultureInfo.InvariantCulture)};");
    }

    private static void EscreverParagrafo(Paragraph paragrafo, System.Text.StringBuilder saida)
    {
        foreach (var inline in paragrafo.Inlines) EscreverInline(inline, saida);
    }

    private static void EscreverInline(Inline inline, System.Text.StringBuilder saida)
    {
        // Quebra de linha manual vira quebra de linha no texto.
        if (inline is LineBreak) { saida.Append('\n'); return; }
        if (inline is not Run run)
        {
            // Hyperlink e Span aninham outros inlines; descer neles mantém o texto.
            if (inline is Span span) foreach (var filho in span.Inlines) EscreverInline(filho, saida);
            return;
        }

        var texto = run.Text ?? string.Empty;
        if (texto.Length == 0) return;

        // SemiBold and lighter weights do not count as bold; anything Bold or heavier is stored as
        // bold.
        var negrito = run.FontWeight >= FontWeights.Bold;
        var italico = run.FontStyle == System.Windows.FontStyles.Italic;
        // Any decoration, including strikethrough or overline, is stored as underline.
        var sublinhado = run.TextDecorations is not null && run.TextDecorations.Count > 0;
        string? cor = null;
        if (run.Foreground is SolidColorBrush pincel)
        {
            // Only RGB is kept; the alpha of the brush is dropped.
            var corHex = "#" + pincel.Color.R.ToString("X2", System.Globalization.CultureInfo.InvariantCulture)
                       + pincel.Color.G.ToString("X2", System.Globalization.CultureInfo.InvariantCulture)
                       + pincel.Color.B.ToString("X2", System.Globalization.CultureInfo.InvariantCulture);
            // Black is not stored as a colour, so text the user explicitly painted black reloads
            // as inherited colour.
            if (!string.Equals(corHex, CorPadrao, StringComparison.OrdinalIgnoreCase)) cor = corHex;
        }

        // O texto digitado entra escapado; a formatação vai como tag.
        var corpo = Escapar(texto);
        // Tags are nested in a fixed order, bold outermost and colour innermost, which LerRuns
        // reads back to the same runs.
        if (cor is not null) corpo = $"<font color=\"{cor}\">{corpo}</font>";
        if (sublinhado) corpo = $"<u>{corpo}</u>";
        if (italico) corpo = $"<i>{corpo}</i>";
        if (negrito) corpo = $"<b>{corpo}</b>";
        saida.Append(corpo);
    }

    private static Color CorDoEditor(string corHex)
    {
        var hex = NormalizarCor(corHex);
        try { return (Color)ColorConverter.ConvertFromString(hex); }
        catch { return Colors.Black; }
    }
}
