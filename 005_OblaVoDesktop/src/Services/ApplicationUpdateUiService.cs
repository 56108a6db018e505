/*
 * Checks a list of update manifest URLs in order, compares the advertised version with the running
 * build, and downloads and verifies the installer into an Updates folder under the app's root
 * directory. CheckAsync returns a model that DownloadAsync later consumes. DownloadAsync rebuilds
 * a manifest from that model, streams the installer to a temporary file, checks SHA-256 when one
 * is given, moves the file into place and prunes older installers.
 * StartInstallerAfterApplicationExitAsync writes a mode flag beside the installer and hands off to
 * UpdateInstallerLauncher, while a small JSON record of the last install request can be written,
 * read and cleared. All methods share the root path and the HttpClient.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using OblaVo.Core.Storage;
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

internal sealed class ApplicationUpdateUiService : IApplicationUpdateUiService, IDisposable
{
    /// <summary>
    /// Number of installers LimparInstaladoresAntigos keeps; with five installers on disk, the two
    /// ranked lowest are deleted.
    /// </summary>
    private const int InstaladoresMantidos = 3;

    /// <summary>
    /// Default mirrors, tried in array order by CheckAsync; used whenever the constructor receives
    /// null or an empty list.
    /// </summary>
    private static readonly Uri[] ManifestUris =
    [
        new("https://downloads.example/updates/app.json"),
        new("https://downloads.example/cloud/updates/app.json"),
        new("https://mirror.example/cloud/updates/app.json")
    ];

    /// <summary>
    /// Shared by MarkInstallRequested and ReadLastInstallAttempt so the attempt record is written
    /// and read with the same settings.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.General)
    {
        WriteIndented = false
    };

    private readonly OblaVoPaths _paths;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// True when this instance owns _httpClient, so Dispose releases it; false leaves a
    /// caller-supplied client alive.
    /// </summary>
    private readonly bool _disposeClient;
    private readonly IReadOnlyList<Uri> _manifestUris;

    /// <summary>
    /// Builds its own client with automatic redirects and a 60-second timeout, and passes true so
    /// Dispose disposes it.
    /// </summary>
    public ApplicationUpdateUiService(OblaVoPaths paths)
        : this(
            paths,
            new HttpClient(InternetHttpRoute.CriarManipulador(allowAutomaticRedirect: true))
            {
                Timeout = TimeSpan.FromSeconds(60)
            },
            true)
    {
    }

    /// <summary>
    /// Lets a caller supply the client, its ownership and the mirror list.
    /// </summary>
    internal ApplicationUpdateUiService(OblaVoPaths paths, HttpClient httpClient, bool disposeClient, IReadOnlyList<Uri>? manifestUris = null)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _disposeClient = disposeClient;
        _manifestUris = manifestUris is { Count: > 0 } ? manifestUris : ManifestUris;

        // Adds a User-Agent of "OblaVo/" plus the product version only when the client has none,
        // so a supplied client keeps its own.
        if (!_httpClient.DefaultRequestHeaders.UserAgent.Any())
        {
            _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("OblaVo/" + CurrentVersionText());
        }
    }

    /// <summary>
    /// Returns at the first mirror whose manifest carries a version, whether or not an update
    /// exists. Non-success status codes, a missing version and the listed exception types are
    /// recorded, and the next mirror is tried.
    /// </summary>
    public async Task<ApplicationUpdateUiModel> CheckAsync(CancellationToken cancellationToken)
    {
        var currentVersionText = CurrentVersionText();
        var currentVersion = ParseVersion(currentVersionText);
        var failures = new List<string>();

        foreach (var manifestUri in _manifestUris)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                using var response = await _httpClient.GetAsync(manifestUri, cancellationToken).ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    // Records entries such as "404 em host" for the summary message at the end.
                    failures.Add($"{(int)response.StatusCode} em {manifestUri.Host}");
                    continue;
                }

                await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
                var manifest = ParseManifest(document.RootElement, manifestUri);
                if (string.IsNullOrWhiteSpace(manifest.Version))
                {
                    failures.Add($"manifesto sem versão em {manifestUri.Host}");
                    continue;
                }

                var latestVersion = ParseVersion(manifest.Version);
                // Equal or older versions count as up to date; a manifest with 1.7.0-beta against
                // an installed 1.7.0 compares equal, since suffixes are dropped.
                if (latestVersion <= currentVersion)
                {
                    return new ApplicationUpdateUiModel
                    {
                        Success = true,
                        IsUpdateAvailable = false,
                        CurrentVersion = currentVersionText,
                        LatestVersion = manifest.Version,
                        Notes = manifest.Notes,
                        Message = $"OblaVo já está atualizado. Versão instalada: {currentVersionText}."
                    };
                }

                // A newer version with no resolvable installer link ends the loop with Success
                // false; later mirrors are not consulted.
                if (manifest.InstallerUri is null)
                {
                    return new ApplicationUpdateUiModel
                    {
                        Success = false,
                        IsUpdateAvailable = true,
                        CurrentVersion = currentVersionText,
                        LatestVersion = manifest.Version,
                        Notes = manifest.Notes,
                        Message = "Existe atualização, mas o manifesto não informou o instalador."
                    };
                }

                return new ApplicationUpdateUiModel
                {
                    Success = true,
                    IsUpdateAvailable = true,
                    CurrentVersion = currentVersionText,
                    LatestVersion = manifest.Version,
                    InstallerUrl = manifest.InstallerUri.ToString(),
                    Sha256 = manifest.Sha256,
                    Notes = manifest.Notes,
                    Message = $"Atualização {manifest.Version} disponível. Clique em Baixar atualização."
                };
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException or UnauthorizedAccessException or NotSupportedException or InvalidOperationException
                || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
            {
                // A canceled request that the caller did not cancel is the client timeout; the next
                // mirror is tried.
                failures.Add($"{manifestUri.Host}: {ex.Message}");
            }
        }

        // Reached only when every mirror failed; the message appends at most the first two
        // failures, joined by " | ".
        return new ApplicationUpdateUiModel
        {
            Success = false,
            IsUpdateAvailable = false,
            CurrentVersion = currentVersionText,
            Message = failures.Count == 0
                ? "Não foi possível consultar atualizações agora."
                : "Não foi possível consultar atualizações agora. " + string.Join(" | ", failures.Take(2))
        };
    }

    /// <summary>
    /// Accepts only a model with Success and IsUpdateAvailable set and an absolute InstallerUrl.
    /// Anything else throws InvalidOperationException before any network request is made.
    /// </summary>
    public async Task<ApplicationUpdateUiModel> DownloadAsync(
        ApplicationUpdateUiModel update,
        IProgress<ApplicationUpdateProgressUiModel>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(update);

        if (!update.Success || !update.IsUpdateAvailable)
        {
            throw new InvalidOperationException("Nenhuma atualização disponível para baixar.");
        }

        if (!Uri.TryCreate(update.InstallerUrl, UriKind.Absolute, out var installerUri))
        {
            throw new InvalidOperationException("O manifesto da atualização não informou um instalador válido.");
        }

        progress?.Report(new ApplicationUpdateProgressUiModel
        {
            Message = $"Conectando para baixar a atualização {update.LatestVersion}..."
        });

        // The manifest is rebuilt from the model's fields, so the Sha256 that CheckAsync stored is
        // the hash checked against the download.
        var manifest = new UpdateManifest(update.LatestVersion, installerUri, update.Sha256, update.Notes);
        var installerPath = await DownloadInstallerAsync(manifest, progress, cancellationToken).ConfigureAwait(false);
        // Pruning runs after the new installer has been moved into place, and its own IO failures
        // are swallowed.
        LimparInstaladoresAntigos();
        progress?.Report(new ApplicationUpdateProgressUiModel
        {
            Percent = 100,
            Message = "Download concluído. Verificando a integridade do instalador..."
        });
        // The record `with` expression returns a copy carrying InstallerPath; the caller's model
        // is left unchanged.
        return update with
        {
            InstallerPath = installerPath,
            Message = $"Atualização {update.LatestVersion} baixada e verificada. Clique em Instalar atualização (o Windows vai pedir permissão de administrador — clique em SIM)."
        };
    }

    /// <summary>
    /// All work is synchronous and a completed Task is returned. A blank or missing installer path
    /// throws FileNotFoundException before anything is written.
    /// </summary>
    public Task StartInstallerAfterApplicationExitAsync(string installerPath, bool silentInstall, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (string.IsNullOrWhiteSpace(installerPath) || !File.Exists(installerPath))
        {
            throw new FileNotFoundException("Instalador de atualização não encontrado.", installerPath);
        }

        try
        {
            var updatesDirectory = Path.GetDirectoryName(installerPath);
            if (!string.IsNullOrWhiteSpace(updatesDirectory))
            {
                Directory.CreateDirectory(updatesDirectory);
                // Writes "update" to oblavo-update-mode.flag in the installer's folder. A failure
                // to write it is ignored and the launch still proceeds.
                File.WriteAllText(Path.Combine(updatesDirectory, "oblavo-update-mode.flag"), "update");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Sem a marca, a instalação ainda roda.
        }

        // Passes the current process path (empty when unknown) and a working directory: the
        // installer's folder, or the root directory when the path has none.
        UpdateInstallerLauncher.Iniciar(
            installerPath,
            silentInstall,
            Environment.ProcessPath ?? string.Empty,
            Path.GetDirectoryName(installerPath) ?? _paths.RootDirectory);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Mantém os três instaladores mais recentes da pasta Updates e apaga os demais.
    /// A ordem é pela versão do nome e, no empate, pela data de gravação.
    /// </summary>
    internal void LimparInstaladoresAntigos()
    {
        try
        {
            var pasta = Path.Combine(_paths.RootDirectory, "Updates");
            if (!Directory.Exists(pasta))
            {
                return;
            }

            var antigos = Directory.GetFiles(pasta, "OblaVo-Setup-*.exe")
                .Select(caminho => (caminho, versao: VersaoDoNomeDoInstalador(caminho), gravacao: File.GetLastWriteTimeUtc(caminho)))
                .OrderByDescending(item => item.versao)
                .ThenByDescending(item => item.gravacao)
                .ToList()
                .Skip(InstaladoresMantidos);
            foreach (var antigo in antigos)
            {
                try
                {
                    File.Delete(antigo.caminho);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // rodando, em uso ou pasta protegida: é lixo a mais, não falha a atualização
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // pasta protegida (Arquivos de programas): a poda é higiene de disco, não pode falhar a atualização
        }
    }

    private static Version VersaoDoNomeDoInstalador(string caminho)
    {
        var nome = Path.GetFileNameWithoutExtension(caminho);
        var marca = nome.IndexOf("Setup-", StringComparison.OrdinalIgnoreCase);
        // Read like the manifest's version, so a pre-release name such as 1.7.0-beta sorts as 1.7.0.
        return ParseVersion(marca < 0 ? string.Empty : nome[(marca + "Setup-".Length)..]);
    }

    /// <summary>
    /// Devolve o instalador já baixado desta versão, se ele existir no caminho previsto.
    /// </summary>
    public string? FindDownloadedInstaller(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return null;
        }

        // Checks only the name CaminhoDoInstalador builds from the version, not a name taken from
        // the download URL.
        var path = CaminhoDoInstalador(version);
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// Blank versions are ignored. Otherwise the record is overwritten with the version, installer
    /// path and current UTC time; write failures are swallowed.
    /// </summary>
    public void MarkInstallRequested(string version, string? installerPath)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(_paths.RootDirectory);
            var attempt = new ApplicationUpdateAttemptUiModel(version, installerPath, DateTimeOffset.UtcNow);
            File.WriteAllText(CaminhoDoRegistroDeTentativa, JsonSerializer.Serialize(attempt, SerializerOptions));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // O registro é segurança de UX, não pode impedir o usuário de iniciar a instalação.
        }
    }

    /// <summary>
    /// Returns null when the record is absent, unreadable or not valid JSON, so callers treat all
    /// of these as "no pending attempt".
    /// </summary>
    public ApplicationUpdateAttemptUiModel? ReadLastInstallAttempt()
    {
        try
        {
            return File.Exists(CaminhoDoRegistroDeTentativa)
                ? JsonSerializer.Deserialize<ApplicationUpdateAttemptUiModel>(File.ReadAllText(CaminhoDoRegistroDeTentativa), SerializerOptions)
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Registro corrompido/em uso nunca pode quebrar a abertura do app — só sem o aviso de reinstalação.
            return null;
        }
    }

    /// <summary>
    /// Deletes the attempt record if present; IO and permission errors are ignored.
    /// </summary>
    public void ClearInstallAttempt()
    {
        try
        {
            if (File.Exists(CaminhoDoRegistroDeTentativa))
            {
                File.Delete(CaminhoDoRegistroDeTentativa);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // idem: o registro é só UX.
        }
    }

    /// <summary>
    /// For version 1.8.0 this gives Updates\OblaVo-Setup-1.8.0.exe under the root; the version text
    /// is used as given.
    /// </summary>
    private string CaminhoDoInstalador(string version) =>
        Path.Combine(_paths.RootDirectory, "Updates", $"OblaVo-Setup-{version}.exe");

    private string CaminhoDoRegistroDeTentativa =>
        Path.Combine(_paths.RootDirectory, "Updates", "ultima-tentativa-de-atualizacao.json");

    public void Dispose()
    {
        if (_disposeClient)
        {
            _httpClient.Dispose();
        }
    }

    /// <summary>
    /// Streams the installer to a uniquely named temporary file, verifies it, then renames it to
    /// its final name. The finally block removes the temporary file on any failure or cancellation.
    /// </summary>
    private async Task<string> DownloadInstallerAsync(
        UpdateManifest manifest,
        IProgress<ApplicationUpdateProgressUiModel>? progress,
        CancellationToken cancellationToken)
    {
        if (manifest.InstallerUri is null)
        {
            throw new InvalidOperationException("Manifesto sem instalador.");
        }

        // Uses the file name from the URL path when it ends in .exe. A link such as ".../download"
        // falls back to "OblaVo-Setup-" plus the sanitized version.
        var fileName = Path.GetFileName(manifest.InstallerUri.LocalPath);
        if (string.IsNullOrWhiteSpace(fileName) || !fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            fileName = "OblaVo-Setup-" + SafeVersionFileName(manifest.Version) + ".exe";
        }

        var updatesDirectory = Path.Combine(_paths.RootDirectory, "Updates");
        Directory.CreateDirectory(updatesDirectory);
        var outputPath = Path.Combine(updatesDirectory, fileName);
        // The GUID makes each temporary name unique, and FileMode.CreateNew throws rather than
        // reuse an existing file.
        var temporaryPath = outputPath + "." + Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture) + ".download";

        try
        {
            // ResponseHeadersRead returns once headers arrive, so the body is read as a stream
            // instead of being buffered whole in memory.
            using var response = await _httpClient.GetAsync(
                manifest.InstallerUri,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            // -1 marks a missing Content-Length; percentages are then null and messages show only
            // megabytes received.
            var totalBytes = response.Content.Headers.ContentLength ?? -1L;
            await using var remote = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            await using (var local = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                var buffer = new byte[1024 * 1024];
                var receivedBytes = 0L;
                var lastReportedPercent = -1;

                int read;
                while ((read = await remote.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await local.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    receivedBytes += read;

                    if (progress is null)
                    {
                        continue;
                    }

                    // With 5 MB of 20 MB received, this gives 25; Clamp caps it at 100 if more
                    // bytes arrive than announced.
                    var percent = totalBytes <= 0
                        ? (int?)null
                        : (int)Math.Clamp(receivedBytes * 100 / totalBytes, 0, 100);

                    // With a known length, a report is made only when the whole percent changes.
                    // With an unknown length, null differs from -1, so every chunk is reported.
                    if (percent != lastReportedPercent)
                    {
                        lastReportedPercent = percent ?? -1;
                        progress.Report(new ApplicationUpdateProgressUiModel
                        {
                            Percent = percent,
                            BytesReceived = receivedBytes,
                            TotalBytes = totalBytes > 0 ? totalBytes : 0,
                            Message = BuildDownloadMessage(receivedBytes, totalBytes)
                        });
                    }
                }

                await local.FlushAsync(cancellationToken).ConfigureAwait(false);
                // Flush(true) asks the OS to write the data to disk before the file is hashed and
                // moved.
                local.Flush(flushToDisk: true);
            }

            progress?.Report(new ApplicationUpdateProgressUiModel
            {
                Percent = 100,
                BytesReceived = totalBytes > 0 ? totalBytes : 0,
                TotalBytes = totalBytes > 0 ? totalBytes : 0,
                Message = "Conferindo o instalador baixado..."
            });

            // An empty Sha256 skips verification; a mismatch throws InvalidDataException, and the
            // finally block then deletes the temporary file.
            if (!string.IsNullOrWhiteSpace(manifest.Sha256) && !HashMatches(temporaryPath, manifest.Sha256))
            {
                throw new InvalidDataException("SHA-256 do instalador não confere com o manifesto.");
            }

            // Replaces any existing installer with the same name, and only after the hash check
            // has passed.
            File.Move(temporaryPath, outputPath, overwrite: true);
            return outputPath;
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so this deletes only
            // leftovers from failed or canceled downloads.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// The expected hash is trimmed, stripped of spaces and lowercased. The computed hash is
    /// hex-encoded in lowercase, so "AB CD..." matches "abcd...".
    /// </summary>
    private static bool HashMatches(string filePath, string expectedSha256)
    {
        var expected = expectedSha256.Trim().Replace(" ", string.Empty, StringComparison.Ordinal).ToLowerInvariant();
        using var sha = SHA256.Create();
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024);
        var actual = Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
        return string.Equals(actual, expected, StringComparison.Ordinal);
    }

    /// <summary>
    /// For each field, the first key present with a string value wins, for example version, then
    /// latestVersion, then versao. Missing fields become empty strings, and every value is trimmed.
    /// </summary>
    private static UpdateManifest ParseManifest(JsonElement root, Uri manifestUri)
    {
        var version = ReadString(root, "version")
            ?? ReadString(root, "latestVersion")
            ?? ReadString(root, "versao")
            ?? string.Empty;
        var installerText = ReadString(root, "installerUrl")
            ?? ReadString(root, "downloadUrl")
            ?? ReadString(root, "url")
            ?? string.Empty;
        var notes = ReadString(root, "notes")
            ?? ReadString(root, "releaseNotes")
            ?? ReadString(root, "mensagem")
            ?? string.Empty;
        var sha = ReadString(root, "sha256")
            ?? ReadString(root, "sha256Hex")
            ?? string.Empty;

        Uri? installerUri = null;
        if (!string.IsNullOrWhiteSpace(installerText))
        {
            // Relative links are resolved against the manifest URL: "OblaVo-Setup-1.8.0.exe" next
            // to ".../updates/app.json" becomes ".../updates/OblaVo-Setup-1.8.0.exe". Text that
            // cannot be resolved leaves installerUri null.
            Uri.TryCreate(manifestUri, installerText.Trim(), out installerUri);
        }

        return new UpdateManifest(version.Trim(), installerUri, sha.Trim(), notes.Trim());
    }

    /// <summary>
    /// Matches property names case-insensitively and returns the first match, in document order,
    /// whose value is a JSON string. Non-string values and non-object roots give null.
    /// </summary>
    private static string? ReadString(JsonElement root, string name)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        foreach (var item in root.EnumerateObject())
        {
            if (string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase)
                && item.Value.ValueKind == JsonValueKind.String)
            {
                return item.Value.GetString();
            }
        }

        return null;
    }

    /// <summary>
    /// Cuts at the first '-' or '+', so "2.1.0+abc" parses as 2.1.0. Version.TryParse needs two to
    /// four numeric parts, so "2" or "" becomes 0.0.0.0. Unset parts compare as -1, making 1.7
    /// lower than 1.7.0.
    /// </summary>
    private static Version ParseVersion(string value)
    {
        var normalized = (value ?? string.Empty).Trim();
        var suffixIndex = normalized.IndexOfAny(['-', '+']);
        if (suffixIndex >= 0)
        {
            normalized = normalized[..suffixIndex];
        }

        return Version.TryParse(normalized, out var version)
            ? version
            : new Version(0, 0, 0, 0);
    }

    private static string CurrentVersionText() => ApplicationBuildInfo.Current.ProductVersion;

    /// <summary>
    /// Formats with the invariant culture, so decimals use a dot: 5242880 of 20971520 bytes gives
    /// "25% (5.0 MB de 20.0 MB)".
    /// </summary>
    private static string BuildDownloadMessage(long receivedBytes, long totalBytes)
    {
        var receivedMb = receivedBytes / (1024d * 1024d);
        if (totalBytes <= 0)
        {
            return string.Create(CultureInfo.InvariantCulture, $"Baixando atualização... {receivedMb:0.0} MB recebidos");
        }

        var totalMb = totalBytes / (1024d * 1024d);
        var percent = (int)Math.Clamp(receivedBytes * 100 / totalBytes, 0, 100);
        return string.Create(CultureInfo.InvariantCulture, $"Baixando atualização... {percent}% ({receivedMb:0.0} MB de {totalMb:0.0} MB)");
    }

    /// <summary>
    /// Splits on characters that are invalid in file names on the current system, drops empty
    /// pieces and joins the rest with "-". A null or fully invalid value gives an empty string.
    /// </summary>
    private static string SafeVersionFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return string.Join("-", (value ?? string.Empty).Split(invalid, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    /// <summary>
    /// Sha256 and Notes hold empty strings rather than null when the manifest omits them;
    /// InstallerUri is null when no link resolved.
    /// </summary>
    private sealed record UpdateManifest(string Version, Uri? InstallerUri, string Sha256, string Notes);
}
