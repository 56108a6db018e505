/*
 * Imports source files into one procedure's complementary subfolder and registers each copy in the
 * local database. Every file is checked in turn: blocked extension, allowed extension, existence,
 * header content and length. It is then copied to a ".parcial" file while being hashed, renamed to
 * a unique final name and recorded with its relative path, size and SHA-256. A rejected file, or a
 * copy that fails with an I/O or access error, becomes a failed entry in the summary. Cancellation
 * and database errors propagate and stop the batch. Removal marks the record deleted before
 * deleting its copy.
 */
using System.Globalization;
using OblaVo.Core.Models;
using OblaVo.Core.Storage;

namespace OblaVo.Core.Media;

/// <summary>
/// Copies complementary files (reports, exams, imaging, import logs) into the procedure folder and
/// registers an immutable copy in the local database. Sources are never overwritten, never moved
/// and never deleted.
/// </summary>
public sealed class ComplementaryFileImporter
{
    /// <summary>Subfolder (inside the procedure folder) that holds complementary files.</summary>
    public const string ComplementaryFolderName = "Complementares";

    /// <summary>Buffer used while copying and hashing complementary files (1 MB).</summary>
    private const int BufferSize = 1024 * 1024;

    private readonly OblaVoRepository _repository;
    private readonly OblaVoPaths _paths;

    public ComplementaryFileImporter(OblaVoRepository repository, OblaVoPaths paths)
    {
        ArgumentNullException.ThrowIfNull(repository);
        ArgumentNullException.ThrowIfNull(paths);
        _repository = repository;
        _paths = paths;
    }

    /// <summary>Absolute path of a procedure's complementary folder (created on demand by the importer).</summary>
    public string GetComplementaryFolder(long procedureId)
    {
        // Zero or negative ids throw before any path is built, so no folder is ever computed for
        // them.
        if (procedureId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(procedureId));
        }

        var procedureDirectory = _paths.GetProcedureDirectory(procedureId);
        return Path.Combine(procedureDirectory, ComplementaryFolderName);
    }

    /// <summary>Resolves the absolute path a complementary record points to, without assuming its copy still exists.</summary>
    public string? ResolveStoredPath(ProcedimentoComplementar item)
    {
        ArgumentNullException.ThrowIfNull(item);

        // A record without a relative path yields null, which RemoveAsync reads as "no copy to
        // delete".
        if (string.IsNullOrWhiteSpace(item.CaminhoRelativo))
        {
            return null;
        }

        try
        {
            return _paths.ResolveMediaPath(item.CaminhoRelativo);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Lists non-deleted complementary records for a procedure.</summary>
    public Task<IReadOnlyList<ProcedimentoComplementar>> ListAsync(
        long procedureId,
        CancellationToken cancellationToken = default)
    {
        // Passing includeDeleted false hides records already soft-deleted by RemoveAsync.
        return _repository.GetComplementaryFilesAsync(procedureId, includeDeleted: false, cancellationToken);
    }

    /// <summary>Soft-deletes a complementary record and removes its copy from the procedure folder when present.</summary>
    /// <returns><c>true</c> when the record existed; <c>false</c> when it was not found.</returns>
    public async Task<bool> RemoveAsync(long id, CancellationToken cancellationToken = default)
    {
        var item = await _repository.GetComplementaryFileAsync(id, cancellationToken).ConfigureAwait(false);
        if (item is null)
        {
            return false;
        }

        // The path is resolved before the record is flagged. The flag is written before the file
        // is touched, and TryDelete swallows I/O errors, so true is returned even if the copy
        // stays on disk.
        var storedPath = ResolveStoredPath(item);

        await _repository.SetComplementaryFileDeletedAsync(id, true, cancellationToken).ConfigureAwait(false);
        if (storedPath is not null)
        {
            TryDelete(storedPath);
        }

        return true;
    }

    /// <summary>
    /// Copies the given source files into the procedure's complementary folder, registers an immutable
    /// local record for each one and returns a per-file summary. Nothing is written outside the OblaVo
    /// directory and source files are never modified.
    /// </summary>
    public async Task<ComplementaryImportSummary> ImportAsync(
        long procedureId,
        IReadOnlyList<string> sourcePaths,
        IProgress<ComplementaryImportProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sourcePaths);

        if (procedureId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(procedureId));
        }

        var results = new List<ComplementaryImportItemResult>(sourcePaths.Count);

        // The folder is created and checked once for the whole batch. Each final path is checked
        // again before copying.
        var folder = GetComplementaryFolder(procedureId);
        Directory.CreateDirectory(folder);
        OblaVoPaths.EnsureWithin(_paths.MediaDirectory, folder);

        for (var index = 0; index < sourcePaths.Count; index++)
        {
            // Cancellation is checked between files. Files imported before it stay on disk and in
            // the database, but the summary is never returned.
            cancellationToken.ThrowIfCancellationRequested();

            var sourcePath = sourcePaths[index];
            // A source path that ends in a directory separator gives an empty name, which is
            // reported as "Arquivo sem nome".
            var fileName = Path.GetFileName(sourcePath);

            // The index is passed 1-based, so three files report 1/3, 2/3 and 3/3.
            results.Add(
                await ImportSingleAsync(procedureId, folder, sourcePath, fileName, index + 1, sourcePaths.Count, progress, cancellationToken)
                    .ConfigureAwait(false));
        }

        return new ComplementaryImportSummary(results);
    }

    private async Task<ComplementaryImportItemResult> ImportSingleAsync(
        long procedureId,
        string folder,
        string sourcePath,
        string fileName,
        int index,
        int total,
        IProgress<ComplementaryImportProgress>? progress,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return new ComplementaryImportItemResult(sourcePath, sourcePath, false, "Arquivo sem nome.", null);
        }

        // A name without an extension gives an empty string. Neither list matches it, so it gets
        // the "not allowed" message.
        var extension = Path.GetExtension(fileName).ToLowerInvariant();

        // Security first: executables/scripts are rejected before anything else.
        if (ComplementaryFilePolicy.IsBlockedExtension(extension))
        {
            return new ComplementaryImportItemResult(
                sourcePath,
                fileName,
                false,
                $"Programa executavel ou script bloqueado ({extension}).",
                null);
        }

        if (!ComplementaryFilePolicy.IsAllowedExtension(extension))
        {
            return new ComplementaryImportItemResult(
                sourcePath,
                fileName,
                false,
                "Formato nao permitido. Videos (MP4, MOV, MKV, AVI, WMV...), imagens (JPG, PNG, GIF, BMP, WEBP, TIFF), PDF, Word/Excel/PowerPoint, OpenDocument, TXT/RTF/CSV, DICOM (DCM/DICOM/IMA) e pacotes ZIP/RAR/7Z.",
                null);
        }

        // Existence is tested only after the extension checks, so a missing ".exe" still reports
        // the blocked-extension reason.
        if (!File.Exists(sourcePath))
        {
            return new ComplementaryImportItemResult(sourcePath, fileName, false, "Arquivo nao encontrado no local informado.", null);
        }

        // Content-based validation: never trust the extension alone.
        var contentError = ComplementaryFilePolicy.ValidateFileContent(sourcePath, extension);
        if (contentError is not null)
        {
            return new ComplementaryImportItemResult(sourcePath, fileName, false, contentError, null);
        }

        // This length is reused as the progress total and as the stored Tamanho.
        var sourceInfo = new FileInfo(sourcePath);
        if (sourceInfo.Length <= 0)
        {
            return new ComplementaryImportItemResult(sourcePath, fileName, false, "Arquivo vazio.", null);
        }

        // Uniqueness is tested against final names only. If a stale ".parcial" file with the same
        // name exists, the CreateNew open fails with IOException and the file is reported as
        // failed.
        var finalName = BuildUniqueName(folder, fileName);
        var partialPath = Path.Combine(folder, finalName + ".parcial");
        var finalPath = Path.Combine(folder, finalName);

        OblaVoPaths.EnsureWithin(_paths.MediaDirectory, finalPath);

        // The first report carries 0 copied bytes, so a progress display can start at zero before
        // any chunk is read.
        progress?.Report(new ComplementaryImportProgress(index, total, fileName, 0, sourceInfo.Length, "Copiando"));

        string hash;
        try
        {
            hash = await CopyWithHashAsync(sourcePath, partialPath, sourceInfo.Length, index, total, fileName, progress, cancellationToken)
                .ConfigureAwait(false);

            // Overwrite is false. If a file with the final name appears during the copy, the move
            // throws IOException, the partial file is removed and a failed result is returned.
            File.Move(partialPath, finalPath, overwrite: false);
        }
        catch (OperationCanceledException)
        {
            // On cancellation the partial file is removed and the exception is rethrown, ending
            // the whole batch.
            TryDelete(partialPath);
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            TryDelete(partialPath);
            return new ComplementaryImportItemResult(
                sourcePath,
                fileName,
                false,
                $"Nao foi possivel copiar o arquivo para o armazenamento do OblaVo: {ex.Message}",
                null);
        }

        // The path is stored relative to the media directory. ResolveStoredPath maps it back
        // through ResolveMediaPath.
        var relativePath = Path.GetRelativePath(_paths.MediaDirectory, finalPath);
        var record = new ProcedimentoComplementar
        {
            IdProcedimento = procedureId,
            Nome = finalName,
            CaminhoRelativo = relativePath,
            Extensao = extension,
            Tamanho = sourceInfo.Length,
            Hash = hash,
            Deletado = 0,
            Data = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            Upload = 0,
        };

        try
        {
            await _repository.CreateComplementaryFileAsync(record, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // If the database insert fails, the final copy is deleted so no file is left without a
            // record. The exception then propagates.
            TryDelete(finalPath);
            throw;
        }

        // The closing report sets copied equal to total, for example 5000/5000 bytes.
        progress?.Report(new ComplementaryImportProgress(index, total, fileName, sourceInfo.Length, sourceInfo.Length, "Concluido"));

        // The returned name is the stored one, which may differ from the source, e.g.
        // "laudo-2.pdf".
        return new ComplementaryImportItemResult(
            sourcePath,
            finalName,
            true,
            "Arquivo copiado para o armazenamento do OblaVo.",
            relativePath,
            sourceInfo.Length,
            hash);
    }

    /// <summary>Copies the source file to the partial path while computing its SHA-256 in the same pass.</summary>
    private static async Task<string> CopyWithHashAsync(
        string sourcePath,
        string partialPath,
        long totalBytes,
        int index,
        int total,
        string fileName,
        IProgress<ComplementaryImportProgress>? progress,
        CancellationToken cancellationToken)
    {
        // The hash is fed with exactly the bytes written, chunk by chunk, so it matches the stored
        // copy without a second read.
        using var sha = System.Security.Cryptography.SHA256.Create();

        var buffer = new byte[BufferSize];
        var copied = 0L;

        await using var source = new FileStream(
            sourcePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            BufferSize,
            useAsync: true);

        // CreateNew with FileShare.None fails rather than overwrite an existing partial file.
        await using var target = new FileStream(
            partialPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            BufferSize,
            useAsync: true);

        while (true)
        {
            var read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            // A read of zero bytes ends the loop. Each report adds at most 1 MB, e.g. a 2.5 MB
            // file reports about 1, 2 and 2.5 MB.
            if (read <= 0)
            {
                break;
            }

            sha.TransformBlock(buffer, 0, read, null, 0);
            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);

            copied += read;
            // totalBytes was measured before the copy, so a file that grows meanwhile can report
            // more copied bytes than its total.
            progress?.Report(new ComplementaryImportProgress(index, total, fileName, copied, totalBytes, "Copiando"));
        }

        // Finishing with an empty block completes the hash after the last chunk, which was fed
        // through TransformBlock.
        sha.TransformFinalBlock([], 0, 0);
        // The flush happens while the stream is still open, before the caller renames the partial
        // file.
        await target.FlushAsync(cancellationToken).ConfigureAwait(false);

        // The result is the lowercase hex form of the 32-byte digest, 64 characters long.
        return Convert.ToHexString(sha.Hash ?? []).ToLowerInvariant();
    }

    /// <summary>Appends an ordinal suffix when a file with the same name already exists in the folder.</summary>
    private static string BuildUniqueName(string folder, string fileName)
    {
        // Any directory part is stripped again, so the candidate always sits directly in the
        // folder.
        var safeName = Path.GetFileName(fileName);
        var candidate = Path.Combine(folder, safeName);

        if (!File.Exists(candidate))
        {
            return safeName;
        }

        var stem = Path.GetFileNameWithoutExtension(safeName);
        var extension = Path.GetExtension(safeName);

        // Suffixes run from 2 to 999: if "laudo.pdf" exists, "laudo-2.pdf" is tried, then
        // "laudo-3.pdf". Once all of them are taken, a 32-digit GUID suffix is used.
        for (var ordinal = 2; ordinal < 1000; ordinal++)
        {
            var alternative = stem + "-" + ordinal.ToString(CultureInfo.InvariantCulture) + extension;
            if (!File.Exists(Path.Combine(folder, alternative)))
            {
                return alternative;
            }
        }

        return stem + "-" + Guid.NewGuid().ToString("N") + extension;
    }

    /// <summary>
    /// Deletes on a best-effort basis. A missing file is a no-op, and I/O or access errors are
    /// ignored, so callers never fail here.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
