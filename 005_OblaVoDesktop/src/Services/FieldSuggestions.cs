namespace OblaVo.Desktop.Services;

/// <summary>
/// Autocompletar dos campos do cadastro: cada campo guarda nas configurações os valores já
/// digitados, o mais recente primeiro, sem repetir (maiúsculas e minúsculas iguais).
/// </summary>
public static class FieldSuggestions
{
    public const int MaximumPerField = 30;

    /// <summary>The field's stored values first, then the given defaults, each once.</summary>
    public static IEnumerable<string> Merge(IReadOnlyDictionary<string, List<string>>? stored, string field, IEnumerable<string>? defaults)
    {
        var values = stored is not null && stored.TryGetValue(field, out var list) && list is not null ? list : [];
        return values.Concat(defaults ?? [])
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.CurrentCultureIgnoreCase);
    }

    /// <summary>Puts the typed value first; a blank value leaves the history as it was.</summary>
    public static List<string> Remember(IReadOnlyList<string> history, string? value)
    {
        var typed = (value ?? string.Empty).Trim();
        var result = typed.Length == 0 ? new List<string>() : [typed];
        result.AddRange(Merge(null, string.Empty, history)
            .Where(item => !string.Equals(item, typed, StringComparison.CurrentCultureIgnoreCase)));
        return result.Take(MaximumPerField).ToList();
    }
}
