/*
 * Returns the id of a usable demo procedure, reusing one found by a patient-name search before
 * creating anything. A new procedure with a copied video is created only when no existing one
 * qualifies. The result is null when no existing demo has a video and no sample video is
 * installed, or when the new procedure has no media folder.
 */
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

/// <summary>
/// Finds the "Como funciona" procedure, or creates it with a copy of the sample video in its media
/// folder, so the editor can open it as the demo project.
/// </summary>
public sealed class DemoProcedureUiService : IDemoProcedureUiService
{
    private readonly IProcedureUiService _procedures;

    public DemoProcedureUiService(IProcedureUiService procedures)
    {
        _procedures = procedures ?? throw new ArgumentNullException(nameof(procedures));
    }

    public async Task<long?> EnsureDemoAsync(CancellationToken cancellationToken)
    {
        var sample = DemoEditorProject.ResolveSampleVideoPath();
        foreach (var item in await _procedures.SearchAsync(DemoEditorProject.PatientName, cancellationToken).ConfigureAwait(false))
        {
            var details = await _procedures.GetByIdAsync(item.Id, cancellationToken).ConfigureAwait(false);
            // A search hit must pass IsDemoProcedure on its full details and still have at least
            // one existing video. A demo whose video file is gone is skipped, which leads to a new
            // demo being created.
            if (details is not null && DemoEditorProject.IsDemoProcedure(details) && details.Videos.Any(video => video.Exists))
            {
                return details.Id;
            }
        }

        if (sample is null)
        {
            return null;
        }

        var id = await _procedures.CreateAsync(new ProcedureDraftUiModel(
            DateTimeOffset.Now, DemoEditorProject.PatientName, null, null, null, null, null, null, null, null, null, null, null,
            "Demonstração", DemoEditorProject.ProcedureName, null, null, null, null,
            "Procedimento fictício para conhecer o editor de vídeo.", string.Empty), cancellationToken).ConfigureAwait(false);
        var folder = await _procedures.GetMediaFolderAsync(id, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(folder))
        {
            return null;
        }

        Directory.CreateDirectory(folder);
        var copy = Path.Combine(folder, DemoEditorProject.SampleVideoFileName);
        // Overwriting replaces any earlier copy with the same file name in that folder before the
        // media is registered.
        File.Copy(sample, copy, overwrite: true);
        await _procedures.AddMediaAsync(id, copy, "video", "Vídeo de exemplo", cancellationToken).ConfigureAwait(false);
        return id;
    }
}
