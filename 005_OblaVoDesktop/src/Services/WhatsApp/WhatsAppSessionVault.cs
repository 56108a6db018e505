/*
 * Keeps session files encrypted in a vault folder and exposes them in plain form in a runtime
 * folder. Restore decrypts each .enc file into the runtime folder unless a usable copy is already
 * there. Seal encrypts runtime files back into the vault, deletes the plain copies, then drops
 * vault files that no runtime file produced. Both use one 32-byte AES-GCM key stored beside the
 * vault, wrapped with DPAPI for the current user. Writes go through a temporary file, and
 * deletions overwrite the contents with zeros first.
 */
using System.Security.Cryptography;
using System.Text;

namespace OblaVo.Desktop.Services.WhatsApp;

/// <summary>
/// Mantém a sessão do WA.js criptografada em repouso. O runtime .NET descriptografa para uma pasta privada apenas enquanto o serviço local roda.
/// </summary>
internal sealed class WhatsAppSessionVault
{
    private const string KeyFileName = "sessao.chave";
    private const string EncryptedExtension = ".enc";
    /// <summary>
    /// The encrypted layout is Magic, a 12-byte nonce, a 16-byte tag, then ciphertext as long as
    /// the plain file. Encrypt and Decrypt both rely on these sizes.
    /// </summary>
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private static readonly byte[] Magic = "HPW1"u8.ToArray();
    /// <summary>
    /// Changing this makes the stored key unreadable. LoadOrCreateKey would then create a new key,
    /// and existing vault files would no longer decrypt.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("OblaVo.WhatsApp.Session.v1");

    private readonly string _runtimeDirectory;
    private readonly string _vaultDirectory;
    private readonly string _keyPath;

    public WhatsAppSessionVault(string runtimeDirectory, string vaultDirectory)
    {
        _runtimeDirectory = runtimeDirectory ?? throw new ArgumentNullException(nameof(runtimeDirectory));
        _vaultDirectory = vaultDirectory ?? throw new ArgumentNullException(nameof(vaultDirectory));
        _keyPath = Path.Combine(_vaultDirectory, KeyFileName);
    }

    public string RuntimeDirectory => _runtimeDirectory;
    public string VaultDirectory => _vaultDirectory;

    /// <summary>
    /// The key file lacks the .enc extension, so it never counts.
    /// </summary>
    public bool HasProtectedSession =>
        Directory.Exists(_vaultDirectory) &&
        Directory.EnumerateFiles(_vaultDirectory, "*" + EncryptedExtension).Any();

    public void Restore()
    {
        Directory.CreateDirectory(_runtimeDirectory);
        Directory.CreateDirectory(_vaultDirectory);

        if (!HasProtectedSession)
            return;

        var key = LoadOrCreateKey();
        var removedTransientFiles = new List<string>();
        foreach (var sourcePath in Directory.EnumerateFiles(_vaultDirectory, "*" + EncryptedExtension))
        {
            var fileName = Path.GetFileName(sourcePath);
            // Strips the .enc suffix. A file named only ".enc" leaves an empty name and is
            // skipped.
            fileName = fileName[..^EncryptedExtension.Length];
            if (string.IsNullOrWhiteSpace(fileName))
                continue;
            // Encrypted -shm files are never restored. They are collected and deleted after the
            // enumeration finishes.
            if (IsTransientSharedMemory(fileName))
            {
                removedTransientFiles.Add(sourcePath);
                continue;
            }

            var targetPath = Path.Combine(_runtimeDirectory, fileName);
            // An existing runtime file is kept unless its SQLite header looks inconsistent.
            if (File.Exists(targetPath) && !LooksDamaged(targetPath))
                continue;

            // Throws on an unknown format or a failed tag check, which stops the restore at this
            // file.
            var plain = Decrypt(File.ReadAllBytes(sourcePath), key);
            WriteAllBytesAtomic(targetPath, plain);
            CryptographicOperations.ZeroMemory(plain);
        }

        foreach (var transientPath in removedTransientFiles)
            DeleteWithOverwrite(transientPath);
    }

    public void Seal()
    {
        if (!Directory.Exists(_runtimeDirectory))
            return;

        Directory.CreateDirectory(_vaultDirectory);
        var key = LoadOrCreateKey();
        var sealed_ = false;
        var runtimeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var sourcePath in Directory.EnumerateFiles(_runtimeDirectory))
        {
            var fileName = Path.GetFileName(sourcePath);
            // engine.json and .log files are not encrypted and not recorded, so any vault copy of
            // them is purged as an orphan.
            if (fileName.Equals("engine.json", StringComparison.OrdinalIgnoreCase) ||
                fileName.EndsWith(".log", StringComparison.OrdinalIgnoreCase))
                continue;

            // Other names, including -shm files, are recorded so PurgeOrphans keeps their vault
            // copies.
            runtimeNames.Add(fileName);
            if (IsTransientSharedMemory(fileName))
            {
                DeleteWithOverwrite(sourcePath);
                continue;
            }

            var plain = File.ReadAllBytes(sourcePath);
            var encrypted = Encrypt(plain, key);
            // The vault copy is written before the plain file is deleted, so a failure in between
            // leaves both copies.
            WriteAllBytesAtomic(Path.Combine(_vaultDirectory, fileName + EncryptedExtension), encrypted);
            CryptographicOperations.ZeroMemory(plain);
            DeleteWithOverwrite(sourcePath);
            sealed_ = true;
        }

        // Runs only if at least one file was encrypted. A runtime folder holding only skipped
        // files leaves the vault untouched.
        if (sealed_)
        {
            PurgeOrphans(runtimeNames);
            DeleteWithOverwrite(Path.Combine(_runtimeDirectory, "engine.json"));
        }
    }

    private void PurgeOrphans(IReadOnlySet<string> runtimeNames)
    {
        foreach (var path in EnumerateVaultFiles())
        {
            var fileName = Path.GetFileName(path);
            // Runtime names are matched ignoring case.
            fileName = fileName[..^EncryptedExtension.Length];
            if (!runtimeNames.Contains(fileName))
                DeleteWithOverwrite(path);
        }
    }

    private IEnumerable<string> EnumerateVaultFiles() =>
        Directory.Exists(_vaultDirectory)
            ? Directory.EnumerateFiles(_vaultDirectory, "*" + EncryptedExtension)
            : [];

    private static bool IsTransientSharedMemory(string fileName) =>
        fileName.EndsWith("-shm", StringComparison.OrdinalIgnoreCase);

    private static readonly byte[] SqliteMagic = "SQLite format 3\0"u8.ToArray();

    /// <summary>
    /// Desfazer uma operação em duas fases deixou algumas sessões com páginas zeradas.
    /// O WhatsApp então conclui o login, mas o VERSION desaparece e a página trava em
    /// "carregando sessão". Esta checagem baixa o arquivo do cofre antes de o runtime
    /// gravar em cima de uma base já inválida.
    /// </summary>
    private static bool LooksDamaged(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists)
                return false;

            var length = info.Length;
            if (length < 16)
                return false;

            // The SQLite header is 100 bytes. A file with the signature but fewer readable bytes
            // is reported as damaged.
            Span<byte> header = stackalloc byte[100];
            var read = (int)Math.Min(100, length);
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                read = stream.Read(header[..read]);

            // Files without the signature are never reported as damaged.
            if (!header[..16].SequenceEqual(SqliteMagic))
                return false;
            if (read < header.Length)
                return true;

            // Big-endian page size, where 1 encodes 65536. A value below 512 or not a power of two
            // means damage.
            var pageSize = (header[16] << 8) | header[17];
            if (pageSize == 1)
                pageSize = 65536;
            if (pageSize < 512 || (pageSize & (pageSize - 1)) != 0)
                return true;

            var declaredPages =
                (header[28] << 24) | (header[29] << 16) | (header[30] << 8) | header[31];
            if (declaredPages <= 0)
                // O SQLite só preenche esse contador em um fechamento ordenado. Também
                // aparece em bases off-line antigas que perderam a memória compartilhada
                // durante um encerramento violento — ainda é um arquivo utilizável.
                return false;

            // A file is damaged when its length differs from pages × page size. For example, 10
            // pages of 4096 bytes require exactly 40960 bytes, otherwise the vault copy replaces
            // it.
            return length != (long)declaredPages * pageSize;
        }
        catch (IOException)
        {
            // Base ocupada, ainda não o quadro certo —, pois o ponto é preservar uma sessão saudável.
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            // An unreadable file also counts as healthy and is left in place.
            return false;
        }
    }

    /// <summary>
    /// Wipes the top-level files of both folders, including the key file, so any remaining vault
    /// data can no longer be decrypted. Subfolders and the folders themselves remain.
    /// </summary>
    public void Destroy()
    {
        foreach (var directory in new[] { _runtimeDirectory, _vaultDirectory })
        {
            if (!Directory.Exists(directory))
                continue;

            foreach (var file in Directory.EnumerateFiles(directory))
                DeleteWithOverwrite(file);
        }
    }

    private byte[] LoadOrCreateKey()
    {
        Directory.CreateDirectory(_vaultDirectory);
        if (File.Exists(_keyPath))
        {
            try
            {
                var stored = ProtectedData.Unprotect(
                    File.ReadAllBytes(_keyPath),
                    Entropy,
                    DataProtectionScope.CurrentUser);
                // A key that cannot be unwrapped or is not 32 bytes is replaced by a new random
                // key. Files sealed with the old key then fail in Restore.
                if (stored.Length == 32)
                    return stored;

                CryptographicOperations.ZeroMemory(stored);
            }
            catch (CryptographicException)
            {
            }
        }

        var key = RandomNumberGenerator.GetBytes(32);
        var protectedKey = ProtectedData.Protect(key, Entropy, DataProtectionScope.CurrentUser);
        WriteAllBytesAtomic(_keyPath, protectedKey);
        return key;
    }

    private static byte[] Encrypt(byte[] plaintext, byte[] key)
    {
        // A fresh nonce for each file is stored with the ciphertext, so one key can seal many
        // files.
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[TagSize];
        using (var gcm = new AesGcm(key, TagSize))
            gcm.Encrypt(nonce, plaintext, ciphertext, tag);

        var output = new byte[Magic.Length + NonceSize + TagSize + ciphertext.Length];
        Magic.CopyTo(output, 0);
        nonce.CopyTo(output, Magic.Length);
        tag.CopyTo(output, Magic.Length + NonceSize);
        ciphertext.CopyTo(output, Magic.Length + NonceSize + TagSize);
        return output;
    }

    private static byte[] Decrypt(byte[] payload, byte[] key)
    {
        // Rejects payloads shorter than the header or with a different magic before decrypting.
        // AesGcm.Decrypt throws on a tag mismatch.
        if (payload.Length < Magic.Length + NonceSize + TagSize ||
            !payload.AsSpan(0, Magic.Length).SequenceEqual(Magic))
        {
            throw new InvalidDataException("A sessão protegida do WhatsApp está em um formato desconhecido.");
        }

        var nonce = payload.AsSpan(Magic.Length, NonceSize);
        var tag = payload.AsSpan(Magic.Length + NonceSize, TagSize);
        var ciphertext = payload.AsSpan(Magic.Length + NonceSize + TagSize);
        var plaintext = new byte[ciphertext.Length];
        using var gcm = new AesGcm(key, TagSize);
        gcm.Decrypt(nonce, ciphertext, tag, plaintext);
        return plaintext;
    }

    private static void WriteAllBytesAtomic(string path, byte[] bytes)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        // The target is replaced only after the complete content has been flushed to the temporary
        // file.
        var tempPath = path + ".tmp";
        using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(bytes);
            stream.Flush(true);
        }
        File.Move(tempPath, path, overwrite: true);
    }

    /// <summary>
    /// Overwrites the file with zeros in chunks of at most 64 KiB, so 100 KiB is written as 64 plus
    /// 36. Then it deletes the file. Errors in either step are swallowed and leave the file in
    /// place.
    /// </summary>
    private static void DeleteWithOverwrite(string path)
    {
        try
        {
            if (!File.Exists(path))
                return;

            var length = new FileInfo(path).Length;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None))
            {
                if (length > 0)
                {
                    var buffer = new byte[Math.Min(length, 64L * 1024L)];
                    var remaining = length;
                    while (remaining > 0)
                    {
                        var chunk = (int)Math.Min(buffer.Length, remaining);
                        stream.Write(buffer, 0, chunk);
                        remaining -= chunk;
                    }
                    stream.Flush(true);
                }
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
