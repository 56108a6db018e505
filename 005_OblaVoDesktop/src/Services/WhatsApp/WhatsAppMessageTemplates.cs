/*
 * Fills WhatsApp message templates with procedure data and keeps the clinic's own templates in a
 * JSON file. Aplicar replaces brace placeholders with trimmed context values and tidies line
 * endings, and PrimeiroNome supplies the first-name value. WhatsAppMessageTemplateStore loads the
 * file into an observable collection. Save and Remove change that collection and then rewrite the
 * whole file, all under one lock. Load clears the collection and rebuilds it from disk, so it must
 * run before Save or Remove.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OblaVo.Desktop.Services.WhatsApp;

/// <summary>
/// Every field defaults to an empty string, so a caller can fill only what it has.
/// </summary>
public sealed record WhatsAppMessageContext(
    string Paciente = "",
    string Profissional = "",
    string Registro = "",
    string Exame = "",
    string Local = "",
    string Data = "",
    string Atendimento = "",
    string Clinica = "");

public static class WhatsAppMessageTemplates
{
    /// <summary>
    /// Built-in ids are fixed strings, while templates created by the store get 32-digit hex GUIDs.
    /// </summary>
    public const string PadraoId = "resultado-padrao";

    public const string AjudaDosCampos =
        "Nos modelos, os campos entre chaves entram sozinhos com os dados do procedimento: " +
        "{paciente}, {primeiro_nome}, {profissional}, {registro}, {exame}, {local}, {data} e {atendimento}. " +
        "Você pode editar o texto antes de enviar.";

    /// <summary>
    /// These built-in templates have DaClinica false and are never written to the JSON file. Only
    /// the store's custom templates are persisted.
    /// </summary>
    public static IReadOnlyList<WhatsAppMessageTemplate> Padrao { get; } =
    [
        new(
            Id: PadraoId,
            Nome: "Resultado pronto (padrão)",
            Texto:
                "Olá, {primeiro_nome}! Aqui é {profissional} ({registro}).\n" +
                "O seu exame de {exame}, realizado em {local} em {data}, já está pronto e estou enviando o laudo em PDF por aqui.\n" +
                "Se precisar de alguma orientação, é só responder esta mensagem. Um abraço!",
            DaClinica: false),
        new(
            Id: "resultado-video",
            Nome: "Resultado + vídeo do exame",
            Texto:
                "Olá, {primeiro_nome}! Aqui é {profissional} ({registro}).\n" +
                "O seu exame de {exame}, realizado em {local} em {data}, já está pronto.\n" +
                "Estou enviando o laudo em PDF e também o vídeo do exame. Se preferir só o laudo, me avise.\n" +
                "Qualquer dúvida sobre o resultado, estou à disposição. Um abraço!",
            DaClinica: false),
        new(
            Id: "resultado-fotos",
            Nome: "Resultado + fotos do exame",
            Texto:
                "Olá, {primeiro_nome}! Aqui é {profissional} ({registro}).\n" +
                "O seu exame de {exame}, realizado em {local} em {data}, já está pronto: estou enviando o laudo em PDF e as fotos do exame.\n" +
                "Qualquer dúvida, estou à disposição. Um abraço!",
            DaClinica: false),
        new(
            Id: "laudo-curto",
            Nome: "Só o laudo (curto)",
            Texto:
                "Olá, {primeiro_nome}! Segue o laudo do exame de {exame} ({data}), feito em {local}.\n" +
                "Qualquer dúvida, fale comigo. {profissional} - {registro}.",
            DaClinica: false),
        new(
            Id: "video-exame",
            Nome: "Só o vídeo do exame",
            Texto:
                "Olá, {primeiro_nome}! Conforme combinado, estou enviando o vídeo do seu exame de {exame}, realizado em {local} em {data}.\n" +
                "O laudo vai na sequência. Um abraço, {profissional}.",
            DaClinica: false),
    ];

    /// <summary>
    /// Replaces each placeholder in both {{token}} and {token} form, ignoring case, then trims
    /// trailing spaces from each line and from the whole result. Empty text or a null context
    /// returns the text as given, or an empty string for null. Example: "Olá, {PRIMEIRO_NOME}!  "
    /// followed by CRLF, with Paciente " Ana Souza ", becomes "Olá, Ana!".
    /// </summary>
    public static string Aplicar(string texto, WhatsAppMessageContext contexto)
    {
        if (string.IsNullOrEmpty(texto) || contexto is null) return texto ?? string.Empty;
        var result = texto;
        foreach (var (token, valor) in new[]
                 {
                     ("paciente", contexto.Paciente),
                     ("primeiro_nome", PrimeiroNome(contexto.Paciente)),
                     ("profissional", contexto.Profissional),
                     ("registro", contexto.Registro),
                     ("exame", contexto.Exame),
                     ("local", contexto.Local),
                     ("data", contexto.Data),
                     ("atendimento", contexto.Atendimento),
                     ("clinica", contexto.Clinica),
                 })
        {
            // Null values become empty and surrounding spaces are dropped, so a missing field
            // leaves no stray text.
            var substituto = (valor ?? string.Empty).Trim();
            // The double-brace form goes first; in the other order, {{exame}} would become the
            // value wrapped in single braces.
            result = result
                .Replace("{{" + token + "}}", substituto, StringComparison.OrdinalIgnoreCase)
                .Replace("{" + token + "}", substituto, StringComparison.OrdinalIgnoreCase);
        }
        // Only CRLF and LF count as line breaks, and lines are rejoined with the platform newline.
        var linhas = result.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n')
            .Select(linha => linha.TrimEnd());
        return string.Join(Environment.NewLine, linhas).Trim();
    }

    /// <summary>
    /// Returns the first space-separated word with commas, periods and semicolons trimmed from its
    /// ends, e.g. " Maria, da Silva" gives "Maria"; null or blank input gives an empty string.
    /// </summary>
    public static string PrimeiroNome(string nome)
    {
        var limpo = (nome ?? string.Empty).Trim();
        if (limpo.Length == 0) return string.Empty;
        var partes = limpo.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var primeira = partes[0];
        foreach (var parte in partes)
        {
            if (parte.StartsWith('(') || !string.Equals(parte, primeira, StringComparison.Ordinal)) break;
        }
        return primeira.Trim(',', '.', ';');
    }

    /// <summary>
    /// Names a template from its first non-empty line, capped at 48 characters: a 60-character line
    /// keeps its first 45 characters, trailing spaces removed, plus "...". A line starting with
    /// "Olá" in any case gets the "Modelo da clínica: " prefix, and a first line that trims to
    /// nothing falls back to "Modelo da clínica".
    /// </summary>
    public static string NomeSugerido(string texto)
    {
        var primeiraLinha = (texto ?? string.Empty)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault()?.Trim() ?? string.Empty;
        if (primeiraLinha.Length == 0) return "Modelo da clínica";
        var curto = primeiraLinha.Length <= 48 ? primeiraLinha : primeiraLinha[..45].TrimEnd() + "...";
        return curto.StartsWith("Olá", StringComparison.OrdinalIgnoreCase)
            ? "Modelo da clínica: " + curto
            : curto;
    }
}

public sealed class WhatsAppMessageTemplateStore
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading; null properties are
    /// left out of the written file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly string _path;
    /// <summary>
    /// Keeps Load, Save and Remove, including each file write, from overlapping on this instance.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Newest first; each entry has DaClinica true, since the built-in Padrao list is kept apart.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<WhatsAppMessageTemplate> Templates { get; } = [];

    public WhatsAppMessageTemplateStore(string directory)
    {
        // Creates the folder up front, so Persist can write without checking for it.
        Directory.CreateDirectory(directory);
        _path = Path.Combine(directory, "modelos-whatsapp.json");
    }

    public static WhatsAppMessageTemplateStore CreateDefault()
        => new(OblaVo.Core.Storage.OblaVoPaths.ResolveDefault().RootDirectory);

    /// <summary>
    /// A missing file, or one that fails to read or parse, leaves the collection empty and the
    /// failure is only logged. Entries with blank text are dropped, a blank id gets a new GUID, and
    /// a blank name comes from NomeSugerido. These generated values reach the file only on the next
    /// Save or Remove.
    /// </summary>
    public void Load()
    {
        lock (_gate)
        {
            Templates.Clear();
            if (!File.Exists(_path)) return;
            try
            {
                var json = File.ReadAllText(_path);
                var stored = JsonSerializer.Deserialize<List<StoredTemplate>>(json, JsonOptions) ?? [];
                foreach (var item in stored.Where(item => !string.IsNullOrWhiteSpace(item.Texto)))
                {
                    Templates.Add(new WhatsAppMessageTemplate(
                        string.IsNullOrWhiteSpace(item.Id) ? Guid.NewGuid().ToString("N") : item.Id,
                        string.IsNullOrWhiteSpace(item.Nome) ? WhatsAppMessageTemplates.NomeSugerido(item.Texto!) : item.Nome.Trim(),
                        item.Texto!.Trim(),
                        DaClinica: true));
                }
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                OblaVoLog.Warn("WhatsApp", $"Não foi possível ler os modelos de mensagem: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Blank text throws ArgumentException. Text exactly equal to an existing template returns that
    /// template unchanged, keeping its old name even if a different one is passed.
    /// </summary>
    public WhatsAppMessageTemplate Save(string nome, string texto)
    {
        var conteudo = (texto ?? string.Empty).Trim();
        if (conteudo.Length == 0) throw new ArgumentException("O modelo precisa de um texto.", nameof(texto));
        lock (_gate)
        {
            var existente = Templates.FirstOrDefault(item => string.Equals(item.Texto, conteudo, StringComparison.Ordinal));
            if (existente is not null) return existente;
            var criado = new WhatsAppMessageTemplate(
                Guid.NewGuid().ToString("N"),
                string.IsNullOrWhiteSpace(nome) ? WhatsAppMessageTemplates.NomeSugerido(conteudo) : nome.Trim(),
                conteudo,
                DaClinica: true);
            Templates.Insert(0, criado);
            Persist();
            return criado;
        }
    }

    /// <summary>
    /// Matches the id exactly and case-sensitively; returns false and writes nothing when no
    /// template matches.
    /// </summary>
    public bool Remove(string id)
    {
        lock (_gate)
        {
            var alvo = Templates.FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.Ordinal));
            if (alvo is null) return false;
            Templates.Remove(alvo);
            Persist();
            return true;
        }
    }

    /// <summary>
    /// Writes the whole collection in display order. DaClinica is not stored, and Load sets it back
    /// to true. A write failure is only logged, so the collection keeps the change even though the
    /// file may not reflect it.
    /// </summary>
    private void Persist()
    {
        try
        {
            var json = JsonSerializer.Serialize(
                Templates.Select(item => new StoredTemplate { Id = item.Id, Nome = item.Nome, Texto = item.Texto }).ToList(),
                JsonOptions);
            File.WriteAllText(_path, json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            OblaVoLog.Warn("WhatsApp", $"Não foi possível gravar os modelos de mensagem: {ex.Message}");
        }
    }

    /// <summary>
    /// Every property is nullable so that entries with missing fields still deserialize, and Load
    /// fills those gaps.
    /// </summary>
    private sealed class StoredTemplate
    {
        public string? Id { get; set; }
        public string? Nome { get; set; }
        public string? Texto { get; set; }
    }
}
