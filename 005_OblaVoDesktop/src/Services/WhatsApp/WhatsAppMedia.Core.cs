/*
 * Holds the models for sending WhatsApp media, a static policy that sorts files into media kinds
 * by extension and gives each kind a size limit, labels and phone normalization, and a store that
 * keeps a recipient list in a JSON file. The store loads the file into an observable collection,
 * dropping invalid phones and ordering by most recent use, then by name. Save, Remove and MarkUsed
 * change the collection under one lock and then write the whole list back through Persist. If the
 * last load failed on a read or access error, Persist reads the file again and merges before
 * writing, and skips the write if reading still fails.
 */
using System.IO;
using System.Collections.ObjectModel;
using System.Text;
using System.Text.Json;

namespace OblaVo.Desktop.Services.WhatsApp;

public sealed record WhatsAppServiceAccessUiModel(bool IsActive, string Message)
{
    public static WhatsAppServiceAccessUiModel Blocked(string message) => new(false, message);
    public static WhatsAppServiceAccessUiModel Active(string message) => new(true, message);
}

public sealed record WhatsAppSendProgress(string Phase, double Percent, string FileName, int FileIndex, int FileCount, bool IsIndeterminate = false);

public sealed class WhatsAppSendRequest
{
    public WhatsAppRecipientUiModel Recipient { get; init; } = new(Guid.Empty, string.Empty, string.Empty, null, null);
    public IReadOnlyList<string> FilePaths { get; init; } = [];
    public string? Caption { get; init; }
    /// <summary>
    /// LimitFor clamps this value, so a request cannot raise the video limit above 64 MiB or lower
    /// it below 16 MiB.
    /// </summary>
    public long VideoLimitBytes { get; init; } = WhatsAppMediaPolicy.VideoLimitBytes;
}

public static class WhatsAppMediaPolicy
{
    public const long ImageLimitBytes = 16L * 1024 * 1024;
    public const long AudioLimitBytes = 16L * 1024 * 1024;
    public const long VideoLimitBytes = 64L * 1024 * 1024;
    public const long VideoCompatibilityLimitBytes = 16L * 1024 * 1024;
    public const long DocumentLimitBytes = 100L * 1024 * 1024;

    static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase) { ".jpg", ".jpeg", ".png", ".webp", ".bmp", ".gif", ".heic", ".heif" };
    static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase) { ".mp4", ".mov", ".m4v", ".webm", ".mkv", ".avi", ".wmv", ".3gp", ".mpeg", ".mpg" };
    static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase) { ".mp3", ".m4a", ".aac", ".ogg", ".opus", ".wav", ".amr" };

    /// <summary>
    /// The match is on the extension only, with no check of file contents. A path with no
    /// extension, or one not in any set, counts as a document; "clip.MOV" is classified as Video
    /// because the sets ignore case.
    /// </summary>
    public static WhatsAppMediaKind Classify(string filePath)
    {
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        if (ImageExtensions.Contains(extension)) return WhatsAppMediaKind.Image;
        if (VideoExtensions.Contains(extension)) return WhatsAppMediaKind.Video;
        if (AudioExtensions.Contains(extension)) return WhatsAppMediaKind.Audio;
        return WhatsAppMediaKind.Document;
    }

    /// <summary>
    /// Only the video limit is adjustable. For example, 100 MiB becomes 64 MiB and 0 becomes 16
    /// MiB; every other kind gets its fixed constant.
    /// </summary>
    public static long LimitFor(WhatsAppMediaKind kind, long videoLimitBytes) => kind switch
    {
        WhatsAppMediaKind.Image => ImageLimitBytes,
        WhatsAppMediaKind.Audio => AudioLimitBytes,
        WhatsAppMediaKind.Video => Math.Clamp(videoLimitBytes, ImageLimitBytes, VideoLimitBytes),
        _ => DocumentLimitBytes
    };

    /// <summary>
    /// Portuguese labels shown to the user, while EngineKind below gives lower-case kind names. Any
    /// kind not listed, including Document, falls to the last arm.
    /// </summary>
    public static string DescribeKind(WhatsAppMediaKind kind) => kind switch
    {
        WhatsAppMediaKind.Image => "Imagem",
        WhatsAppMediaKind.Video => "Vídeo",
        WhatsAppMediaKind.Audio => "Áudio",
        _ => "Documento"
    };

    public static string EngineKind(WhatsAppMediaKind kind) => kind switch
    {
        WhatsAppMediaKind.Image => "image",
        WhatsAppMediaKind.Video => "video",
        WhatsAppMediaKind.Audio => "audio",
        _ => "document"
    };

    /// <summary>
    /// Uses binary units and the pt-BR culture, so the decimal separator is a comma. For example,
    /// 1,572,864 bytes is 1.5 MiB and prints as "1,5 MB"; values under 1024 print as whole bytes.
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        if (bytes >= 1024L * 1024 * 1024) return (bytes / 1024d / 1024 / 1024).ToString("0.00", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")) + " GB";
        if (bytes >= 1024L * 1024) return (bytes / 1024d / 1024).ToString("0.0", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")) + " MB";
        if (bytes >= 1024L) return (bytes / 1024d).ToString("0", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")) + " KB";
        return bytes + " bytes";
    }

    /// <summary>
    /// Keeps only digits and stops at the first '@', so any suffix after it is dropped. A result of
    /// 10 or 11 digits is taken to lack a country code and gets "55" in front: "(11) 91234-5678"
    /// gives 11 digits, which become "5511912345678".
    /// </summary>
    public static string NormalizePhone(string phone)
    {
        if (string.IsNullOrWhiteSpace(phone)) return string.Empty;
        var raw = new StringBuilder(phone.Length);
        foreach (var c in phone)
        {
            if (char.IsDigit(c)) raw.Append(c);
            else if (c == '@') break;
        }

        var phoneDigits = raw.ToString();
        return phoneDigits.Length is 10 or 11 ? "55" + phoneDigits : phoneDigits;
    }

    /// <summary>
    /// Because 10- and 11-digit numbers gain a two-digit prefix, a normalized length of 10 or 11
    /// never occurs, and the lengths that pass are 12 to 15.
    /// </summary>
    public static bool IsValidPhone(string phone)
    {
        var normalized = NormalizePhone(phone);
        return normalized.Length is >= 10 and <= 15;
    }
}

internal sealed class WhatsAppRecipientStore
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Null notes and dates are
    /// left out of the file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };
    private readonly string _path;
    /// <summary>
    /// Guards both the collection and the file. Monitor locks are reentrant, so Persist can call
    /// Load while the caller already holds this lock.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Set only when reading failed on an I/O or access error. Persist checks it so that it does
    /// not overwrite a file it could not read.
    /// </summary>
    private bool _loadFailed;
    public ObservableCollection<WhatsAppRecipientUiModel> Recipients { get; } = new();

    public WhatsAppRecipientStore(string directory)
    {
        Directory.CreateDirectory(directory);
        _path = Path.Combine(directory, "destinatarios.json");
    }

    /// <summary>
    /// Rebuilds the collection from scratch. A missing file leaves the list empty and does not
    /// count as a failure.
    /// </summary>
    public void Load()
    {
        lock (_gate)
        {
            Recipients.Clear();
            _loadFailed = false;
            if (!File.Exists(_path)) return;
            try
            {
                var stored = JsonSerializer.Deserialize<List<StoredRecipient>>(File.ReadAllText(_path), JsonOptions) ?? [];
                // Entries with invalid phones are skipped. Entries with no last-used time sort
                // after all dated ones.
                foreach (var item in stored
                    .Where(item => WhatsAppMediaPolicy.IsValidPhone(item.Phone))
                    .OrderByDescending(item => item.LastUsedAtUtc ?? DateTimeOffset.MinValue)
                    .ThenBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase))
                {
                    // A stored empty Id gets a fresh one, and the phone is stored normalized so
                    // that Save can match it by ordinal comparison.
                    Recipients.Add(new WhatsAppRecipientUiModel(
                        item.Id == Guid.Empty ? Guid.NewGuid() : item.Id,
                        item.Name?.Trim() ?? string.Empty,
                        WhatsAppMediaPolicy.NormalizePhone(item.Phone),
                        item.Notes,
                        item.LastUsedAtUtc));
                }
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                // A file that cannot be read now is read again before the next save. One that is
                // not valid JSON holds nothing readable and is replaced by that save.
                _loadFailed = ex is not JsonException;
                OblaVoLog.Warn("WhatsApp", "Não foi possível ler a lista de destinatários: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Validates before taking the lock and throws on a bad phone. A phone already in the list
    /// updates that entry, keeping its name and notes when the new values are blank. A new phone is
    /// inserted at the top, matching the most-recent-first order.
    /// </summary>
    public WhatsAppRecipientUiModel Save(string name, string phone, string? notes)
    {
        if (!WhatsAppMediaPolicy.IsValidPhone(phone))
            throw new WhatsAppEngineException("destinatario_invalido", "Informe o número com DDI e DDD, por exemplo +55 11 91234-5678.");
        var normalized = WhatsAppMediaPolicy.NormalizePhone(phone);
        lock (_gate)
        {
            var existing = Recipients.FirstOrDefault(item => string.Equals(item.Phone, normalized, StringComparison.Ordinal));
            var updated = existing is null
                ? new WhatsAppRecipientUiModel(Guid.NewGuid(), name?.Trim() ?? string.Empty, normalized, notes?.Trim(), DateTimeOffset.UtcNow)
                : existing with
                {
                    Name = string.IsNullOrWhiteSpace(name) ? existing.Name : name.Trim(),
                    Notes = string.IsNullOrWhiteSpace(notes) ? existing.Notes : notes.Trim(),
                    LastUsedAt = DateTimeOffset.UtcNow
                };
            if (existing is null) Recipients.Insert(0, updated);
            else
            {
                var index = Recipients.IndexOf(existing);
                if (index >= 0) Recipients[index] = updated;
            }
            Persist();
            return updated;
        }
    }

    /// <summary>
    /// Matches by Id, not by reference, so a copy of a record with the same Id removes the stored
    /// entry.
    /// </summary>
    public void Remove(WhatsAppRecipientUiModel? recipient)
    {
        if (recipient is null) return;
        lock (_gate)
        {
            var existing = Recipients.FirstOrDefault(item => item.Id == recipient.Id);
            if (existing is null) return;
            Recipients.Remove(existing);
            Persist();
        }
    }

    /// <summary>
    /// Matches by Id and moves no item; only the timestamp changes, so the order is corrected at
    /// the next Load.
    /// </summary>
    public void MarkUsed(WhatsAppRecipientUiModel? recipient)
    {
        if (recipient is null) return;
        // The collection may be bound to the UI, so the change is marshalled to the dispatcher
        // thread when called from elsewhere. WPF exists only on Windows: elsewhere there is no
        // interface thread to marshal to.
        if (!OperatingSystem.IsWindows()) MarcarComoUsado(recipient);
        else ExecutarNaThreadDaInterface(() => MarcarComoUsado(recipient));
    }

    private void MarcarComoUsado(WhatsAppRecipientUiModel recipient)
    {
        lock (_gate)
        {
            var existing = Recipients.FirstOrDefault(item => item.Id == recipient.Id);
            if (existing is not null)
            {
                var index = Recipients.IndexOf(existing);
                Recipients[index] = existing with { LastUsedAt = DateTimeOffset.UtcNow };
            }
            // Writes the list even when the recipient was not found.
            Persist();
        }
    }

    /// <summary>
    /// Runs the action directly when there is no application dispatcher, when it is shutting down,
    /// or when the caller is already on its thread. Otherwise Invoke blocks until the action has
    /// run.
    /// </summary>
    static void ExecutarNaThreadDaInterface(Action alteracao)
    {
        var dispatcher = System.Windows.Application.Current?.MainWindow?.Dispatcher
            ?? System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished || dispatcher.CheckAccess())
        {
            alteracao();
            return;
        }
        dispatcher.Invoke(alteracao);
    }

    /// <summary>
    /// Called only while holding _gate.
    /// </summary>
    void Persist()
    {
        if (_loadFailed)
        {
            // The stored list is read again and the recipients changed since are put back over
            // it, so the write below does not drop the stored ones.
            var changed = Recipients.ToList();
            Load();
            // The list is walked backwards so that new entries inserted at index 0 keep their
            // earlier order. For example, new A then B are inserted as B, then A, giving A, B at
            // the top. Entries are matched by phone, and the in-memory version replaces the stored
            // one.
            foreach (var item in Enumerable.Reverse(changed))
            {
                var stored = Recipients.FirstOrDefault(other => string.Equals(other.Phone, item.Phone, StringComparison.Ordinal));
                if (stored is null) Recipients.Insert(0, item);
                else Recipients[Recipients.IndexOf(stored)] = item;
            }
            if (_loadFailed)
            {
                OblaVoLog.Warn("WhatsApp", "A lista de destinatários não foi salva porque a leitura do arquivo falhou.");
                return;
            }
        }
        try
        {
            var stored = Recipients.Select(item => new StoredRecipient { Id = item.Id, Name = item.Name, Phone = item.Phone, Notes = item.Notes, LastUsedAtUtc = item.LastUsedAt }).ToList();
            // Writing to a temp file and then moving it means the target is replaced only by a
            // fully written file.
            var temp = _path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(stored, JsonOptions));
            File.Move(temp, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            OblaVoLog.Warn("WhatsApp", "Não foi possível salvar a lista de destinatários: " + ex.Message);
        }
    }

    /// <summary>
    /// On-disk shape of a recipient. The date is written as LastUsedAtUtc and maps to the model's
    /// LastUsedAt.
    /// </summary>
    private sealed class StoredRecipient
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public string? Notes { get; set; }
        public DateTimeOffset? LastUsedAtUtc { get; set; }
    }
}
