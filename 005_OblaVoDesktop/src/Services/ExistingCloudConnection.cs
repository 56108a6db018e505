/*
 * Finds, decrypts and checks a stored set of sync connection settings, and falls back to a
 * built-in default when none can be read. LoadWithDiagnostics builds an ordered list of candidate
 * files: the canonical file under the data root, then that root's backups newest first, then,
 * unless OBLAVO_DATA_ROOT is set, a machine-wide copy and the backups of sibling data folders. It
 * reads each candidate through Ler, and the first usable one wins; when that winner is not the
 * canonical file, it is copied there. LoadOrCreateDefault calls this and, when nothing loads,
 * writes a default record through Escrever. Files are DPAPI-protected at LocalMachine scope with
 * fixed entropy, so they decrypt only on the machine that wrote them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Linq;
using System.Text;
using System.Text.Json;
using OblaVo.Core.Storage;

namespace OblaVo.Desktop.Services;

/// <summary>Lê a conexão externa de sincronização, sem expor segredos na UI.</summary>
internal sealed class ExistingCloudConnection
{
    internal const string FileName = "cloud-connection.dpapi";
    internal const string DefaultRegistrationEndpoint = "https://cloud-sync.example/cloud/cloud.ashx";
    private const string EndpointAntigo = "/Admin/cloud.ashx";
    private const string EndpointAtual = "/cloud/cloud.ashx";
    /// <summary>
    /// Escrever and Ler must use the same entropy bytes; with any other value, Unprotect throws
    /// CryptographicException and every existing file is reported as unreadable.
    /// </summary>
    private static readonly byte[] Entropia = Encoding.UTF8.GetBytes("OblaVo.CloudConnection.v1");

    public string FtpHost { get; set; } = "";
    /// <summary>
    /// System.Text.Json keeps initializer values for properties missing from the JSON, so a record
    /// without FtpPort loads with port 21.
    /// </summary>
    public int FtpPort { get; set; } = 21;
    public string FtpUsername { get; set; } = "";
    public string FtpPassword { get; set; } = "";
    public string FtpRemoteDirectory { get; set; } = "";
    public string RegistrationEndpoint { get; set; } = "";
    public bool UseTls { get; set; }

    // Endpoints gravados por antigas execuções/cache local usam a pasta
    // errada. Corrige somente a rota no host real do OblaVo.
    internal static string NormalizarEndpoint(string endpoint)
    {
        // Null becomes an empty string, while a whitespace-only value is returned as it is,
        // untrimmed.
        if (string.IsNullOrWhiteSpace(endpoint)) return endpoint ?? string.Empty;

        string normalizado = endpoint.Trim();
        // This cheap substring check, ignoring case, skips URI parsing for every endpoint that
        // lacks the old segment.
        if (!normalizado.Contains(EndpointAntigo, StringComparison.OrdinalIgnoreCase))
            return normalizado;

        if (!Uri.TryCreate(normalizado, UriKind.Absolute, out Uri? uri))
            return normalizado;

        string host = uri.Host;
        // Only these four hosts get rewritten; an old-style path on any other host stays as it is.
        bool hostReal = host.Equals("cloud-sync.example", StringComparison.OrdinalIgnoreCase) ||
                        host.Equals("www.cloud-sync.example", StringComparison.OrdinalIgnoreCase) ||
                        host.Equals("cloud-sync-br.example", StringComparison.OrdinalIgnoreCase) ||
                        host.Equals("www.cloud-sync-br.example", StringComparison.OrdinalIgnoreCase);
        if (!hostReal)
            return normalizado;

        return normalizado.Replace(
            EndpointAntigo,
            EndpointAtual,
            StringComparison.OrdinalIgnoreCase);
    }

    internal static ExistingCloudConnection? Load(OblaVoPaths paths)
    {
        // Returns null when no candidate is usable, but it may still have copied a backup into the
        // canonical file as a side effect.
        return LoadWithDiagnostics(paths).Connection;
    }

    /// <summary>Garante que a execução nova tenha o arquivo de conexão no diretório canônico.</summary>
    internal static LoadResult LoadOrCreateDefault(OblaVoPaths paths)
    {
        LoadResult carregado = LoadWithDiagnostics(paths);
        if (carregado.Connection is not null) return carregado;

        string destinoCanonico = Path.Combine(paths.RootDirectory, FileName);
        // A failed write does not block the default: the message goes into Problem, and SourcePath
        // still names the canonical path even if no file was written there.
        string? problemaPersistencia = TentarGravarConfiguracaoPadrao(destinoCanonico);
        return new LoadResult(
            ConfiguracaoPadrao(),
            destinoCanonico,
            Migrated: false,
            carregado.SearchedPaths,
            problemaPersistencia,
            AutoProvisioned: true);
    }

    /// <summary>
    /// Only the endpoint and TLS are set; the FTP fields stay empty and the port stays at 21. The
    /// endpoint is an absolute https URI, so this record would pass Ler's validation.
    /// </summary>
    private static ExistingCloudConnection ConfiguracaoPadrao()
        => new()
        {
            RegistrationEndpoint = DefaultRegistrationEndpoint,
            UseTls = true
        };

    private static string? TentarGravarConfiguracaoPadrao(string destino)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destino)!);

            // O arquivo inválido pode mascarar sincronizações históricas. Guarda
            // uma cópia diagnóstica antes de provisionar a configuração canônica.
            if (File.Exists(destino))
            {
                // The name joins a local timestamp in milliseconds with eight hex characters of a
                // new GUID, so two backups made in the same millisecond still get different names;
                // overwrite: false turns any clash into a reported IOException.
                string backup = destino + ".bak-" + DateTime.Now.ToString(
                        "yyyyMMdd-HHmmssfff",
                        System.Globalization.CultureInfo.InvariantCulture) +
                    "-" + Guid.NewGuid().ToString("N")[..8];
                File.Copy(destino, backup, overwrite: false);
            }

            // Escrever replaces the existing file, which is why the copy above must be made first.
            Escrever(destino, ConfiguracaoPadrao());
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                   or CryptographicException or JsonException
                                   or NotSupportedException or ArgumentException)
        {
            // Only the listed exception types become a message; any other exception reaches the
            // caller.
            return $"Configuração padrão da nuvem aplicada somente nesta execução porque não foi possível gravar {destino}: {ex.Message}";
        }
    }

    internal static LoadResult LoadWithDiagnostics(OblaVoPaths paths)
    {
        // OBLAVO_DATA_ROOT aponta para uma área isolada. Fora dela, a instalação
        // oficial e os backups de pastas vizinhas também são consultados.
        bool raizIsolada = !string.IsNullOrWhiteSpace(
            System.Environment.GetEnvironmentVariable("OBLAVO_DATA_ROOT"));

        // The canonical file goes first, so it wins over every backup that also holds a valid
        // record.
        string destinoCanonico = Path.Combine(paths.RootDirectory, FileName);
        var candidatos = new List<string> { destinoCanonico };
        AdicionarFilhas(
            Path.Combine(paths.RootDirectory, "Backups"),
            "InstalacaoAnterior-*",
            candidatos);

        // Under OBLAVO_DATA_ROOT, only the root itself and its own Backups are searched.
        if (!raizIsolada)
        {
            candidatos.Add(Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.CommonApplicationData),
                "OblaVo",
                FileName));

            // Trimming trailing separators makes GetDirectoryName return the parent of the root;
            // for example, "C:\Data\.oblavo\" gives "C:\Data", whose ".oblavo-dados-*" folders are
            // then scanned.
            string? pai = Path.GetDirectoryName(
                Path.GetFullPath(paths.RootDirectory)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (!string.IsNullOrWhiteSpace(pai))
                foreach (string pasta in Filhas(pai, ".oblavo-dados-*"))
                    AdicionarFilhas(
                        Path.Combine(pasta, "Backups"),
                        "InstalacaoAnterior-*",
                        candidatos);
        }

        // Only paths up to the returned one are recorded, so on success the later candidates are
        // not listed.
        var pesquisados = new List<string>(candidatos.Count);
        string? problema = null;
        foreach (string caminho in candidatos)
        {
            pesquisados.Add(caminho);
            // A missing file is skipped without setting problema; only files that exist can
            // produce a message.
            if (!File.Exists(caminho)) continue;
            try
            {
                ExistingCloudConnection? conexao = Ler(caminho);
                if (conexao is null)
                {
                    // Each later failure overwrites problema, so only the last one is reported.
                    problema = $"Configuração de nuvem incompleta em {caminho}";
                    continue;
                }

                bool migrado = false;
                // The case-insensitive comparison matches how Windows treats paths, so the
                // canonical file is never copied onto itself.
                if (!string.Equals(caminho, destinoCanonico, StringComparison.OrdinalIgnoreCase))
                    migrado = TentarCopiarPara(caminho, destinoCanonico);
                // On success Problem is null, even when earlier candidates failed.
                return new LoadResult(
                    conexao, caminho, migrado, pesquisados, null);
            }
            catch (Exception ex) when (ex is CryptographicException or InvalidDataException
                                           or IOException or UnauthorizedAccessException
                                           or JsonException or NotSupportedException)
            {
                problema = $"Configuração de nuvem ilegível em {caminho}: {ex.Message}";
            }
        }

        return new LoadResult(
            null, null, false, pesquisados, problema ?? "Configuração de nuvem não encontrada.");
    }

    internal sealed record LoadResult(
        ExistingCloudConnection? Connection,
        string? SourcePath,
        bool Migrated,
        IReadOnlyList<string> SearchedPaths,
        string? Problem,
        bool AutoProvisioned = false);

    private static ExistingCloudConnection? Ler(string caminho)
    {
        // The 32 KiB cap rejects large files before reading them; the caller catches the resulting
        // InvalidDataException as an unreadable file.
        if (new FileInfo(caminho).Length > 32 * 1024) throw new InvalidDataException("Configuração de nuvem inválida.");
        byte[]? claro = null;
        try
        {
            byte[] protegido = File.ReadAllBytes(caminho);
            claro = ProtectedData.Unprotect(protegido, Entropia, DataProtectionScope.LocalMachine);
            var conexao = JsonSerializer.Deserialize<ExistingCloudConnection>(claro);
            if (conexao is not null)
                conexao.RegistrationEndpoint = NormalizarEndpoint(conexao.RegistrationEndpoint);
            // Only an absolute http or https endpoint is accepted, and the FTP fields are not
            // checked; a null result is reported by the caller as incomplete.
            return conexao is not null &&
                   Uri.TryCreate(conexao.RegistrationEndpoint, UriKind.Absolute, out Uri? uri) &&
                   (uri.Scheme == "http" || uri.Scheme == "https")
                ? conexao
                : null;
        }
        finally
        {
            if (claro is not null) Array.Clear(claro);
        }
    }

    private static void Escrever(string caminho, ExistingCloudConnection conexao)
    {
        byte[]? claro = null;
        byte[]? protegido = null;
        // The temporary file sits next to the target so the move stays on one volume, and the GUID
        // keeps concurrent writers from sharing a name.
        string temporario = caminho + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            claro = JsonSerializer.SerializeToUtf8Bytes(conexao);
            protegido = ProtectedData.Protect(claro, Entropia, DataProtectionScope.LocalMachine);
            File.WriteAllBytes(temporario, protegido);
            // The target is replaced only after the full encrypted content has been written to
            // disk.
            File.Move(temporario, caminho, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is gone, so this cleanup only matters
            // when something failed.
            try { if (File.Exists(temporario)) File.Delete(temporario); }
            catch (Exception leftoverCleanupError) when (
                leftoverCleanupError is IOException or UnauthorizedAccessException)
            {
                // Arquivo temporário sem info secreta; execução segue mesmo
                // se não foi possível remover algum remanescente de gravação.
            }
            // The plaintext JSON and its encrypted form are zeroed whether or not the write
            // succeeded.
            if (claro is not null) Array.Clear(claro);
            if (protegido is not null) Array.Clear(protegido);
        }
    }

    private static bool TentarCopiarPara(string origem, string destino)
    {
        try
        {
            // An existing canonical file is never overwritten, even an unreadable one; in that
            // case the backup is used in place and Migrated stays false.
            if (File.Exists(destino)) return false;
            Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
            string temporario = destino + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.Copy(origem, temporario);
            // overwrite: false makes a canonical file that appeared after the check throw
            // IOException, which is caught and reported as not migrated.
            File.Move(temporario, destino, false);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                   or NotSupportedException or ArgumentException)
        {
            // A conexão da instalação antiga continua válida em modo somente leitura.
            return false;
        }
    }

    private static void AdicionarFilhas(
        string raiz,
        string filtro,
        List<string> destino)
    {
        // Newest folders come first; a folder whose timestamp cannot be read gets
        // DateTime.MinValue and sorts last.
        foreach (string pasta in Filhas(raiz, filtro)
            .OrderByDescending(UltimaAlteracaoUtc))
        {
            string candidato = Path.Combine(pasta, FileName);
            // The case-insensitive check keeps a folder reached by two routes from being read
            // twice.
            if (!destino.Contains(candidato, StringComparer.OrdinalIgnoreCase))
                destino.Add(candidato);
        }
    }

    private static IEnumerable<string> Filhas(string raiz, string filtro)
    {
        try
        {
            // The filter uses file-system wildcards and matches only direct subfolders; a missing
            // or inaccessible root simply yields no candidates.
            return Directory.Exists(raiz)
                ? Directory.GetDirectories(raiz, filtro)
                : Array.Empty<string>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    private static DateTime UltimaAlteracaoUtc(string pasta)
    {
        // DateTime.MinValue on failure makes an unreadable folder sort last rather than stopping
        // the search.
        try { return Directory.GetLastWriteTimeUtc(pasta); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return DateTime.MinValue; }
    }
}
