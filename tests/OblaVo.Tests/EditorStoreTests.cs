/*
 * Checks that VideoEditorProjectStore writes an editor snapshot into the given folder and reads it
 * back with its clips, pen strokes, selection, aspect and output path unchanged. Each test
 * instance gets its own temporary folder, which Dispose deletes.
 */
using OblaVo.Desktop.Models;
using OblaVo.Desktop.Services;
using OblaVo.Desktop.ViewModels;

namespace OblaVo.Tests;

public sealed class EditorStoreTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("oblavo-edit-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void SavedEditIsRestoredFromItsProcedureFolder()
    {
        var store = new VideoEditorProjectStore();
        // The resolved project file sits in the given folder, and its name begins with FilePrefix.
        var path = store.ResolvePath(_dir, [Path.Combine(_dir, "a.mp4")]);
        var clip = new VideoEditorViewModel.ClipSnapshot(Path.Combine(_dir, "a.mp4"), null, "a", 1.5, 4, 10, VideoEditorTransitionKind.Dissolve, 0.5, 0, 1, 1.2, 8, -4, true, false, 0.8);
        var pen = new VideoEditorViewModel.PenStrokeSnapshot("Traço 1", "#FFFF3B30", 5, 2, 4, 1, true, [new(0.25, 0.5), new(0.75, 0.5)]);
        var saved = new VideoEditorViewModel.VideoEditorSnapshot([clip], [], [], [], [], [], [pen], 0, null, null, null, null, null, 3, 4.5, 100, Path.Combine(_dir, "out.mp4"), "Texto", VideoEditorFrameAspect.Square1By1);

        Assert.True(store.TrySave(path, saved));
        var loaded = store.TryLoad(path)!;

        Assert.StartsWith(Path.Combine(_dir, VideoEditorProjectStore.FilePrefix), path);
        Assert.Equal(clip, loaded.Clips.Single());
        // Record equality compares collection members by reference, so strokes are compared with
        // their points emptied and the points are compared separately by sequence.
        Assert.Equal(pen with { Points = [] }, loaded.PenStrokes.Single() with { Points = [] });
        Assert.Equal(pen.Points, loaded.PenStrokes.Single().Points);
        Assert.Equal((saved.SelectedClipIndex, saved.FrameAspect, saved.OutputPath), (loaded.SelectedClipIndex, loaded.FrameAspect, loaded.OutputPath));
    }
}
