/*
 * Decides whether a recording may start, returning a reason text when blocked or null when
 * allowed. GetBlockReasonAsync loads the settings and reads the cached license. It blocks outright
 * when the app is not allowed and lets non-trial licenses through. For a trial it first asks
 * FreeTrialPolicy with zero bytes, so limits unrelated to storage are checked without scanning the
 * disk. It then measures local media and asks again with the real byte count. MeasureBytes merges
 * the catalogued paths with every file under the media root and counts each file once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaVo.Core.Storage;
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

internal sealed class TrialRecordingGuard
{
    private readonly ICloudLicenseUiService licenses;
    private readonly ISettingsUiService settings;
    private readonly OblaVoRepository repository;

    public TrialRecordingGuard(ICloudLicenseUiService licenses, ISettingsUiService settings, OblaVoRepository repository)
    {
        this.licenses = licenses;
        this.settings = settings;
        this.repository = repository;
    }

    public async Task<string?> GetBlockReasonAsync(string mediaRoot, CancellationToken token)
    {
        var current = await settings.LoadAsync(token).ConfigureAwait(false);
        var license = await licenses.GetCachedAsync(current, token).ConfigureAwait(false);
        if (!license.AppAllowed) { return license.Message; }
        if (!FreeTrialPolicy.IsTrial(license)) { return null; }
        var preBlock = FreeTrialPolicy.RecordingBlockReason(license, DateTimeOffset.UtcNow, 0L);
        if (preBlock is not null) { return preBlock; }
        try
        {
            var catalogPaths = await repository.GetLocalMediaPathsAsync(token).ConfigureAwait(false);
            // The directory walk and file sizing run on a thread-pool thread, so the caller's
            // context is not held during disk I/O.
            var bytes = await Task.Run(() => MeasureBytes(catalogPaths, mediaRoot, token), token).ConfigureAwait(false);
            return FreeTrialPolicy.RecordingBlockReason(license, DateTimeOffset.UtcNow, bytes);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Storage space must be confirmed before any trial recording starts.
            return "Não foi possível conferir o espaço local do teste. Verifique o acesso à pasta de gravação.";
        }
    }

    internal static long MeasureBytes(IEnumerable<string> catalogPaths, string mediaRoot, CancellationToken token)
    {
        // Paths are normalized and compared without regard to case, so a catalog entry and the
        // same file found by enumeration with different casing are counted once.
        var files = new HashSet<string>(catalogPaths.Select(Path.GetFullPath), StringComparer.OrdinalIgnoreCase);
        if (Directory.Exists(mediaRoot))
        {
            // Reparse points are skipped, so links and junctions are not followed.
            // IgnoreInaccessible is false, so an unreadable folder throws
            // UnauthorizedAccessException, which the caller turns into a block.
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = false, AttributesToSkip = FileAttributes.ReparsePoint };
            foreach (var file in Directory.EnumerateFiles(mediaRoot, "*", options))
            {
                token.ThrowIfCancellationRequested();
                files.Add(Path.GetFullPath(file));
            }
        }

        long total = 0;
        foreach (var file in files)
        {
            token.ThrowIfCancellationRequested();
            // Catalog entries whose files are gone count as zero. The checked sum throws
            // OverflowException, which is not caught here.
            try { total = checked(total + new FileInfo(file).Length); }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
        return total;
    }
}
