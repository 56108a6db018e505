/*
 * Cleans dictated Portuguese text and links it to a catalogue of procedure names. Words are
 * compared in their NormalizeTerm form, without accents, punctuation or case, and up to four
 * spoken words are concatenated into one window, so a term the recogniser split or merged can
 * still line up. CorrectMedicalTerms rewrites near misses found with a bounded edit distance.
 * FindMedicalTerms only collects exact normalized hits, and BuildSummary reports those hits for a
 * set of narrated lines. ImproveSentence and BuildTitle format text without the catalogue.
 */
using System.Text;
using System.Text.RegularExpressions;
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

/// <summary>
/// Turns spoken Portuguese into readable sentences and corrects medical terms present in the
/// configurable catalogue. Misheard technical terms are matched only against that catalogue, never invented.
/// </summary>
internal static partial class MedicalNarrationTextService
{
    /// <summary>
    /// Normalized windows shorter than this are never compared, so short everyday words are not
    /// rewritten into terms.
    /// </summary>
    private const int MinimumTermLength = 8;
    /// <summary>
    /// Largest number of spoken words joined into one window. In CorrectMedicalTerms, a catalogue
    /// term with more words than this can never match.
    /// </summary>
    private const int MaximumWindowWords = 4;

    public static string CorrectMedicalTerms(string text, IReadOnlyList<string>? catalog = null)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            // Null becomes empty, and whitespace-only text is returned unchanged.
            return text ?? string.Empty;
        }

        var terms = PrepareTerms(catalog ?? ProcedureNameCatalog.DefaultNames);
        if (terms.Count == 0)
        {
            return text;
        }

        // Past this point the result is rebuilt from whitespace-split words, so tabs and line
        // breaks come back as single spaces even when nothing is corrected.
        var words = SplitWords(text);
        if (words.Count == 0)
        {
            return text;
        }

        var normalized = words.Select(NormalizeTerm).ToArray();
        var output = new List<string>(words);

        // Greedy left-to-right scan: at each position the longest window is tried first, and a
        // match consumes all its words so no later window reuses them.
        for (var index = 0; index < words.Count;)
        {
            var replaced = false;
            for (var size = Math.Min(MaximumWindowWords, words.Count - index); size >= 1; size--)
            {
                // Words are joined without spaces, so "laparo" + "scopia" gives "laparoscopia".
                var heard = string.Concat(normalized.Skip(index).Take(size));
                if (heard.Length < MinimumTermLength)
                {
                    continue;
                }

                var term = FindClosestTerm(terms, heard, size);
                if (term is null)
                {
                    continue;
                }

                // A window that equals the term after normalization is left untouched. Otherwise
                // the first word takes the catalogue term plus the last word's trailing
                // punctuation, and the other words are blanked and dropped at the join.
                if (!string.Equals(heard, NormalizeTerm(term), StringComparison.Ordinal))
                {
                    // With a catalogue term "Laparoscopia", the word "laparoscopya," is one edit
                    // away and becomes "Laparoscopia,", keeping the comma.
                    var (termWithoutPunctuation, _) = SplitTrailingPunctuation(term);
                    var punctuation = TrailingPunctuation(words[index + size - 1]);
                    output[index] = termWithoutPunctuation + punctuation;
                    for (var blank = 1; blank < size; blank++)
                    {
                        output[index + blank] = string.Empty;
                    }
                }

                // An exact match advances too, which stops a later, shorter window from rewriting
                // those words.
                index += size;
                replaced = true;
                break;
            }

            if (!replaced)
            {
                index++;
            }
        }

        // Blanked words are dropped here, and the regex merges any remaining runs of whitespace.
        var corrected = string.Join(' ', output.Where(part => part.Length > 0));
        return MultipleSpaces().Replace(corrected, " ");
    }

    public static string ImproveSentence(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // Only runs of two or more whitespace characters collapse, so a single tab or newline
        // stays.
        var compact = MultipleSpaces().Replace(text.Trim(), " ");
        var sentence = new StringBuilder(compact.Length + 1);
        var capitalize = true;

        foreach (var character in compact)
        {
            // Capitalisation waits for the next letter, so leading digits pass through unchanged:
            // "ok. tudo bem" becomes "Ok. Tudo bem." and "3 pontos" becomes "3 Pontos.".
            if (capitalize && char.IsLetter(character))
            {
                sentence.Append(char.ToUpper(character, System.Globalization.CultureInfo.GetCultureInfo("pt-BR")));
                capitalize = false;
            }
            else
            {
                sentence.Append(character);
                if (character is '.' or '!' or '?')
                {
                    capitalize = true;
                }
            }
        }

        var result = sentence.ToString();
        // A final period is added only when the text does not already end in '.', '!' or '?'.
        if (result.Length > 0 && result[^1] is not ('.' or '!' or '?'))
        {
            result += '.';
        }
        return result;
    }

    public static IReadOnlyList<string> FindMedicalTerms(string text, IReadOnlyList<string>? catalog = null)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return [];
        }

        var terms = PrepareTerms(catalog ?? ProcedureNameCatalog.DefaultNames);
        var words = SplitWords(text);
        var mentioned = new List<string>();
        for (var index = 0; index < words.Count; index++)
        {
            // Each start position tries window sizes 1 to 4, so overlapping windows can each
            // report a term.
            var maximum = Math.Min(MaximumWindowWords, words.Count - index);
            for (var size = 1; size <= maximum; size++)
            {
                var heard = string.Concat(words.Skip(index).Take(size).Select(NormalizeTerm));
                // Only exact normalized matches count here, and the term's word count is not
                // checked. Spoken "vídeo laparoscopia" normalizes to "videolaparoscopia" and would
                // match a one-word term with that spelling.
                if (heard.Length < MinimumTermLength || !ExactTerms(terms).TryGetValue(heard, out var term))
                {
                    continue;
                }

                // Each catalogue term is listed once, in the order it is first heard.
                if (!mentioned.Contains(term, StringComparer.Ordinal))
                {
                    mentioned.Add(term);
                }
            }
        }

        return mentioned;
    }

    public static string BuildTitle(string? procedureName, DateTimeOffset date)
    {
        var name = string.IsNullOrWhiteSpace(procedureName) ? "Procedimento" : procedureName.Trim();
        // The date is written as day/month/year using the Brazilian culture.
        return name + " — " + date.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));
    }

    public static string BuildSummary(IEnumerable<string> lines, IReadOnlyList<string>? catalog = null)
    {
        ArgumentNullException.ThrowIfNull(lines);

        var usefulLines = lines.Where(line => !string.IsNullOrWhiteSpace(line)).Select(line => line.Trim()).ToArray();
        // Lines are joined with spaces before searching, so a term split across two lines can
        // still be found.
        var mentioned = FindMedicalTerms(string.Join(' ', usefulLines), catalog);
        var builder = new StringBuilder();
        builder.Append("Resumo do procedimento").Append('\n');
        builder.Append("Trechos narrados: ").Append(usefulLines.Length.ToString(System.Globalization.CultureInfo.CurrentCulture));
        builder.Append('\n');
        builder.Append(mentioned.Count == 0
            ? "Nenhum procedimento do catálogo foi identificado na narração."
            : "Pontos citados: " + string.Join("; ", mentioned) + ".");
        return builder.ToString();
    }

    private static List<string> SplitWords(string text)
    {
        var words = new List<string>();
        var current = new StringBuilder();
        foreach (var character in text)
        {
            // Any Unicode whitespace separates words, and punctuation stays attached to its word.
            if (char.IsWhiteSpace(character))
            {
                if (current.Length > 0)
                {
                    words.Add(current.ToString());
                    current.Clear();
                }
            }
            else
            {
                current.Append(character);
            }
        }

        if (current.Length > 0)
        {
            words.Add(current.ToString());
        }
        return words;
    }

    internal static string NormalizeTerm(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // FormD splits an accented letter into its base letter plus a combining mark. Dropping
        // those marks and every non-letter, non-digit character turns "Vídeo-Cirurgia," into
        // "videocirurgia".
        var decomposed = value.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        foreach (var character in decomposed)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(character) != System.Globalization.UnicodeCategory.NonSpacingMark &&
                char.IsLetterOrDigit(character))
            {
                builder.Append(char.ToLowerInvariant(character));
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// Trims terms, drops blank ones and any under four characters, and removes exact duplicates in
    /// first-seen order. The callers apply the eight-character minimum on the normalized form
    /// later.
    /// </summary>
    private static List<string> PrepareTerms(IReadOnlyList<string> catalog) =>
        catalog.Where(term => !string.IsNullOrWhiteSpace(term))
               .Select(term => term.Trim())
               .Where(term => term.Length >= 4)
               .Distinct(StringComparer.Ordinal)
               .ToList();

    private static Dictionary<string, string> ExactTerms(IReadOnlyList<string> terms)
    {
        // When two terms normalize to the same key, the one earlier in the catalogue is kept.
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var term in terms)
        {
            var normalized = NormalizeTerm(term);
            if (normalized.Length >= MinimumTermLength && !result.ContainsKey(normalized))
            {
                result[normalized] = term;
            }
        }
        return result;
    }

    private static string? FindClosestTerm(IReadOnlyList<string> terms, string heard, int windowWords)
    {
        // Longer windows tolerate more errors: 14 or more normalized characters allow two edits,
        // and fewer characters allow one.
        var maximumDistance = heard.Length >= 14 ? 2 : 1;
        string? bestTerm = null;
        var bestDistance = int.MaxValue;

        foreach (var term in terms)
        {
            var normalized = NormalizeTerm(term);
            // A candidate must have as many words as the window and start with the same normalized
            // character as what was heard, which narrows the search and keeps rewrites
            // conservative.
            if (normalized.Length < MinimumTermLength || CountWords(term) != windowWords || normalized.Length == 0 || normalized[0] != heard[0])
            {
                continue;
            }

            var distance = EditDistance(normalized, heard, maximumDistance);
            // Distance 0 is the best possible match, so an exact normalized match is never
            // replaced by a nearby term. On equal distance the earlier catalogue term
            // wins.
            if (distance <= maximumDistance && distance < bestDistance)
            {
                bestTerm = term;
                bestDistance = distance;
            }
        }

        return bestTerm;
    }

    private static int CountWords(string value) => value.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;

    /// <summary>
    /// Levenshtein distance computed with two rolling rows. Any result above the limit is reported
    /// as limit + 1 instead of its exact value.
    /// </summary>
    internal static int EditDistance(string left, string right, int limit)
    {
        // Lengths that differ by more than the limit need at least that many insertions, so 12
        // against 15 characters with limit 2 returns 3 at once.
        if (Math.Abs(left.Length - right.Length) > limit)
        {
            return limit + 1;
        }

        var previous = new int[right.Length + 1];
        var current = new int[right.Length + 1];
        for (var column = 0; column <= right.Length; column++)
        {
            previous[column] = column;
        }

        for (var row = 1; row <= left.Length; row++)
        {
            current[0] = row;
            var rowMinimum = current[0];
            for (var column = 1; column <= right.Length; column++)
            {
                var substitution = left[row - 1] == right[column - 1] ? 0 : 1;
                current[column] = Math.Min(Math.Min(current[column - 1] + 1, previous[column] + 1), previous[column - 1] + substitution);
                rowMinimum = Math.Min(rowMinimum, current[column]);
            }

            // If every cell in a row exceeds the limit, no later row can go lower, so the
            // computation stops early.
            if (rowMinimum > limit)
            {
                return limit + 1;
            }

            (previous, current) = (current, previous);
        }

        // After the final swap, the last computed row is held in previous.
        return previous[right.Length];
    }

    private static (string Term, string Punctuation) SplitTrailingPunctuation(string value)
    {
        var end = value.Length;
        // Strips trailing characters that are not letters or digits, so "laparoscopya," splits
        // into "laparoscopya" and ",". A word made only of punctuation is returned entirely as
        // punctuation.
        while (end > 0 && !char.IsLetterOrDigit(value[end - 1]))
        {
            end--;
        }

        return (value[..end], value[end..]);
    }

    private static string TrailingPunctuation(string value) => SplitTrailingPunctuation(value).Punctuation;

    [GeneratedRegex(@"\s{2,}")]
    private static partial Regex MultipleSpaces();
}
