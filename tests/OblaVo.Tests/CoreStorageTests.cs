/*
 * Exercises the storage core end to end against real SQLite databases and files, and each test
 * builds its own CoreTestRoot so no state is shared between tests. Most tests create a procedure
 * through the repository and then attach media, upload queue items or cloud ids to its id before
 * checking what the repository reports back. Other tests cover path containment, the settings
 * file, the DICOM reader, and cloud registration through an in-process HTTP handler that counts
 * requests. Tests that touch tables call InitializeAsync first, either directly or through
 * ProcedureAsync.
 */
using System.Net;
using System.Text;
using Microsoft.Data.Sqlite;
using OblaVo.Core;
using OblaVo.Core.Cloud;
using OblaVo.Core.Dicom;
using OblaVo.Core.Media;
using OblaVo.Core.Models;
using OblaVo.Core.Settings;
using OblaVo.Core.Storage;
using OblaVo.Desktop;
using OblaVo.Desktop.Services;

namespace OblaVo.Tests;

/// <summary>A repository on a fresh temporary data root.</summary>
internal sealed class CoreTestRoot : IDisposable
{
    /// <summary>
    /// Each instance points at a new folder under the temp directory. The folder name carries a
    /// GUID in "N" form (32 hex digits, no dashes), so tests running in parallel never share a
    /// database or a media tree.
    /// </summary>
    public CoreTestRoot()
    {
        Paths = OblaVoPaths.FromRoot(Path.Combine(Path.GetTempPath(), "oblavo-test-" + Guid.NewGuid().ToString("N")));
        Repository = new OblaVoRepository(new OblaVoDatabase(Paths));
    }

    public OblaVoPaths Paths { get; }

    public OblaVoRepository Repository { get; }

    /// <summary>
    /// Initializes the schema, then inserts one live procedure and returns its new id. Calling it
    /// twice in one test works because initialization can run again on the same database.
    /// </summary>
    public async Task<long> ProcedureAsync(string nome = "Maria")
    {
        await Repository.InitializeAsync();
        return await Repository.CreateProcedureAsync(new Procedimento { Nome = nome, Data = "05/03/2024 10:00:00", Deletado = 0 });
    }

    /// <summary>
    /// Creates the procedure's folder if needed and writes a small text file there. The content
    /// includes the name, so no two files are byte-identical.
    /// </summary>
    public string MediaFile(long procedureId, string name)
    {
        var path = Path.Combine(Paths.GetProcedureDirectory(procedureId), name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "conteudo " + name);
        return path;
    }

    /// <summary>The procedure service as DesktopComposition joins it, the procedures folder set in Settings.</summary>
    public async Task<SqliteProcedureUiService> DesktopProceduresAsync()
    {
        // The same startup task goes to both the settings service and the composition. The
        // procedures folder is set under the data root, so Dispose removes it along with
        // everything else.
        var startup = Repository.InitializeAsync();
        var settings = new PersistentSettingsUiService(Paths, Repository, startup);
        var model = await settings.LoadAsync();
        model.ProceduresFolder = Path.Combine(Paths.RootDirectory, "procedimentos");
        await settings.SaveAsync(model);
        return DesktopComposition.CreateProcedureService(Repository, Paths, settings, startup);
    }

    /// <summary>A photo written to the procedure's media folder and added as the gallery adds it.</summary>
    public static async Task PhotoAsync(SqliteProcedureUiService procedures, long procedureId, string name)
    {
        // Takes the folder from the service rather than from Paths, so the photo lands where the
        // gallery would put it. The null-forgiving operator assumes the procedure exists.
        var path = Path.Combine((await procedures.GetMediaFolderAsync(procedureId, default))!, name);
        await File.WriteAllBytesAsync(path, [0xFF, 0xD8, 0xFF, 0xD9]);
        await procedures.AddMediaAsync(procedureId, path, "Imagem", null, default);
    }

    public void Dispose()
    {
        // Pooled SQLite connections keep the database file open. Clearing every pool first lets
        // the recursive delete succeed, and any IOException that remains is ignored so cleanup
        // never fails a test.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Paths.RootDirectory, true); } catch (IOException) { }
    }
}

public sealed class CoreStorageTests
{
    [Fact]
    public async Task ProcedureIsCreatedFoundUpdatedAndListed()
    {
        using var root = new CoreTestRoot();
        var id = await root.ProcedureAsync("Maria_Silva");
        await root.ProcedureAsync("João");

        // The fragment fits only the first procedure's name, so exactly one result is expected.
        var found = await root.Repository.QueryProceduresAsync(new ProcedureQuery { SearchText = "a_s" });
        var procedure = Assert.Single(found);
        procedure.Peso = "70";
        Assert.True(await root.Repository.UpdateProcedureAsync(procedure));
        Assert.Equal("70", (await root.Repository.GetProcedureAsync(id))!.Peso);
        // Deleting only sets a flag: the plain lookup then returns null, while includeDeleted
        // still finds the row.
        Assert.True(await root.Repository.SetProcedureDeletedAsync(id, true));
        Assert.Null(await root.Repository.GetProcedureAsync(id));
        Assert.NotNull(await root.Repository.GetProcedureAsync(id, includeDeleted: true));
    }

    [Fact]
    public async Task VisibleMediaLeaveOutRemovedOnes()
    {
        using var root = new CoreTestRoot();
        var id = await root.ProcedureAsync();
        await root.Repository.CreateImageAsync(new ProcedimentoImagem { IdProcedimento = id, Nome = "a.jpg" });
        // This image is created already flagged as deleted, so it counts in the full list but not
        // in the visible one.
        await root.Repository.CreateImageAsync(new ProcedimentoImagem { IdProcedimento = id, Nome = "b.jpg", Deletado = 1 });
        var video = new ProcedimentoVideo { IdProcedimento = id, Nome = "/x/v.mp4" };
        var videoId = await root.Repository.GetOrCreateVideoByAbsolutePathAsync(video);

        // A second call with the same absolute path returns the first id instead of adding another
        // row.
        Assert.Equal(videoId, await root.Repository.GetOrCreateVideoByAbsolutePathAsync(new ProcedimentoVideo { IdProcedimento = id, Nome = "/x/v.mp4" }));
        Assert.Equal("a.jpg", Assert.Single(await root.Repository.GetVisibleImagesAsync(id)).Nome);
        Assert.Equal(2, (await root.Repository.GetImagesAsync(id)).Count);
        Assert.Single(await root.Repository.GetVisibleVideosAsync(id));
    }

    [Fact]
    public async Task LocalDeletionRefusesQueuedFileAndDeletesConfirmedOne()
    {
        using var root = new CoreTestRoot();
        var id = await root.ProcedureAsync();
        var queued = root.MediaFile(id, "a.jpg");
        var kept = root.MediaFile(id, "b.jpg");
        var queuedId = await root.Repository.CreateImageAsync(new ProcedimentoImagem { IdProcedimento = id, Nome = queued });
        var keptId = await root.Repository.CreateImageAsync(new ProcedimentoImagem { IdProcedimento = id, Nome = kept });
        // Queues only the first image for upload, using its real byte length. The second image
        // stays out of the queue.
        Assert.True(await new UploadQueueEnqueueService(root.Repository).TryEnqueueImageAsync(id, queuedId, queued, new FileInfo(queued).Length, default));

        // A file still waiting in the upload queue may not be deleted locally while the cloud is
        // configured.
        var refused = await root.Repository.InspectLocalMediaDeletionAsync(new(id, UploadMediaKind.Image, queuedId, queued), cloudUnconfigured: false);
        var request = new ManualMediaRemovalRequest(id, UploadMediaKind.Image, keptId, kept);
        Assert.True((await root.Repository.InspectLocalMediaDeletionAsync(request, false)).Allowed);
        // AlreadyAbsent is false because the unqueued file existed until this call removed it.
        var result = await root.Repository.DeleteMediaLocallyAsync(request, false);

        Assert.False(refused.Allowed);
        Assert.False(result.AlreadyAbsent);
        Assert.False(File.Exists(kept));
        Assert.Equal(queuedId, Assert.Single(await root.Repository.GetVisibleImagesAsync(id)).IdProcedimentoImagem);

        // This file sits under the data root but outside the procedure's folder, so a
        // procedure-wide plan that names it must be refused.
        var outside = Path.Combine(root.Paths.RootDirectory, "fora.jpg");
        File.WriteAllText(outside, "x");
        var plan = await root.Repository.InspectProcedureLocalDeletionAsync(id, [new(id, UploadMediaKind.Image, queuedId, outside)], true);
        Assert.False(plan.Allowed);
        // With the cloud unconfigured, the queued file no longer blocks deletion, and the plan is
        // marked as allowing its queue item.
        plan = await root.Repository.InspectProcedureLocalDeletionAsync(id, [new(id, UploadMediaKind.Image, queuedId, queued)], true);
        Assert.True(plan.AllowUnconfiguredCloudQueue);
        // Procedure deletion removes the row itself, not just a flag. The queue snapshot,
        // requested with null, then shows no items.
        Assert.Equal(new LocalProcedureDeletionResult(1, 0), await root.Repository.DeleteProcedureLocallyAsync(plan));
        Assert.Null(await root.Repository.GetProcedureAsync(id, includeDeleted: true));
        Assert.Equal(0, (await root.Repository.GetUploadQueueSnapshotAsync(null)).Total);
    }

    [Fact]
    public async Task SameMediaEnqueuedTwiceIsOneItem()
    {
        using var root = new CoreTestRoot();
        var id = await root.ProcedureAsync();
        var file = root.MediaFile(id, "v.mp4");
        var videoId = await root.Repository.CreateVideoAsync(new ProcedimentoVideo { IdProcedimento = id, Nome = file });
        var request = new UploadQueueEnqueueRequest { JobIdempotencyKey = "k1", ProcedureId = id, MediaKind = UploadMediaKind.Video, MediaRecordId = videoId, LocalPath = file };

        // The first request carries no content hash, so its item starts in Preparing. Repeating
        // the request with a hash and size updates that same item to Pending instead of adding a
        // second one.
        var first = await root.Repository.EnqueueUploadAsync(request);
        var second = await root.Repository.EnqueueUploadAsync(request with { ContentSha256 = new string('A', 64), FileSizeBytes = 9 });

        Assert.Equal(first.Id, second.Id);
        Assert.Equal(UploadQueueState.Preparing, first.State);
        Assert.Equal(UploadQueueState.Pending, second.State);
        var snapshot = await root.Repository.GetUploadQueueSnapshotAsync(id);
        Assert.Equal((1, 1, 0), (snapshot.Total, snapshot.Pending, snapshot.PreparingHash));
        // Once a hash is recorded, the same key with a different hash is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => root.Repository.EnqueueUploadAsync(request with { ContentSha256 = new string('b', 64) }));
        // A new key that points at a record id never created, on the same path, is refused as
        // well.
        await Assert.ThrowsAsync<InvalidOperationException>(() => root.Repository.EnqueueUploadAsync(request with { JobIdempotencyKey = "k2", MediaRecordId = videoId + 1 }));
    }

    [Fact]
    public async Task SuggestionOutboxKeepsAttemptsUntilRemoved()
    {
        using var root = new CoreTestRoot();
        await root.Repository.InitializeAsync();
        var id = await root.Repository.AddSuggestionAsync("Captura", "ideia", "Mais atalhos", "app");
        // Each attempt raises Tentativas by one and stores the error text. The suggestion stays
        // pending until it is removed.
        await root.Repository.RegisterSuggestionAttemptAsync(id, "offline");

        var pending = Assert.Single(await root.Repository.ListPendingSuggestionsAsync(10));
        Assert.Equal((1, "offline", "Mais atalhos"), (pending.Tentativas, pending.UltimoErro, pending.Texto));
        await root.Repository.RemoveSuggestionAsync(id);
        Assert.Equal(0, await root.Repository.CountPendingSuggestionsAsync());
    }

    [Fact]
    public async Task ComplementaryFileIsImportedAndListed()
    {
        using var root = new CoreTestRoot();
        var id = await root.ProcedureAsync();
        var source = Path.Combine(root.Paths.RootDirectory, "exame.pdf");
        await File.WriteAllTextAsync(source, "%PDF-1.4 laudo externo");
        var importer = new ComplementaryFileImporter(root.Repository, root.Paths);

        // One source file gives one success. The stored record must resolve to an existing file,
        // and RemoveAsync must report true and drop it from the listing.
        var summary = await importer.ImportAsync(id, [source]);

        Assert.Equal(1, summary.SuccessCount);
        var stored = Assert.Single(await importer.ListAsync(id));
        Assert.True(File.Exists(importer.ResolveStoredPath(stored)));
        Assert.True(await importer.RemoveAsync(stored.IdProcedimentoComplementar));
        Assert.Empty(await importer.ListAsync(id));
    }

    [Fact]
    public void PathsRefuseEscapes()
    {
        var paths = OblaVoPaths.FromRoot(Path.Combine(Path.GetTempPath(), "oblavo-paths"));
        // A relative path such as "7/a.jpg" resolves to a location inside MediaDirectory.
        Assert.StartsWith(paths.MediaDirectory, paths.ResolveMediaPath(Path.Combine("7", "a.jpg")));
        // A ".." step that would climb out of the media folder throws.
        Assert.Throws<ArgumentException>(() => paths.ResolveMediaPath(Path.Combine("..", "oblavo.db")));
        // A sibling folder whose name merely extends the media folder's name must also throw, so
        // sharing a text prefix does not count as being inside.
        Assert.Throws<ArgumentException>(() => OblaVoPaths.EnsureWithin(paths.MediaDirectory, paths.MediaDirectory + "-x"));
    }

    [Fact]
    public async Task InitializeRunsTwiceAndAddsMissingColumns()
    {
        using var root = new CoreTestRoot();
        // The folder is created by hand because a connection is opened before InitializeAsync. The
        // table mimics an older schema with only two columns and one row.
        Directory.CreateDirectory(root.Paths.RootDirectory);
        await using (var connection = await root.Repository.Database.OpenConnectionAsync())
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = "CREATE TABLE \"Procedimento\" (\"IdProcedimento\" INTEGER PRIMARY KEY, \"Nome\" TEXT); INSERT INTO \"Procedimento\" VALUES (1, 'Antigo');";
            await command.ExecuteNonQueryAsync();
        }

        await root.Repository.InitializeAsync();
        // The second run goes through a fresh repository on the same database. It must neither
        // fail nor lose the old row, and columns added by initialization read as null for that
        // row.
        await new OblaVoRepository(root.Repository.Database).InitializeAsync();

        var old = await root.Repository.GetProcedureAsync(1);
        Assert.Equal("Antigo", old!.Nome);
        Assert.Null(old.DataFimUpload);
    }

    [Fact]
    public async Task SettingsFileIsSharedAndBadFilesAreRefused()
    {
        using var root = new CoreTestRoot();
        var store = new JsonSettingsStore(root.Paths);
        await store.SaveAsync(new ApplicationSettings { CloudEmail = "clinica@example.com", Recording = { SegmentMinutes = 15 } });

        Assert.Equal(15, (await store.LoadAsync()).Recording.SegmentMinutes);
        // Reads the file as plain JSON to confirm CloudEmail is a top-level property, so other
        // readers of the same file find it under that name.
        using (var json = System.Text.Json.JsonDocument.Parse(await File.ReadAllTextAsync(root.Paths.SettingsPath)))
            Assert.Equal("clinica@example.com", json.RootElement.GetProperty("CloudEmail").GetString());
        // A file declaring Version 2 is refused with InvalidDataException, and so is text that
        // does not parse.
        await File.WriteAllTextAsync(root.Paths.SettingsPath, "{\"Version\": 2}");
        await Assert.ThrowsAsync<InvalidDataException>(() => store.LoadAsync());
        await File.WriteAllTextAsync(root.Paths.SettingsPath, "{ nao e json");
        await Assert.ThrowsAsync<InvalidDataException>(() => store.LoadAsync());
    }

    [Fact]
    public void SmallDicomFileIsRead()
    {
        // Lays out one explicit-VR element: group, element, two ASCII VR letters, a 16-bit length,
        // then the value. BitConverter uses the machine's byte order.
        static byte[] Element(ushort group, ushort element, string vr, byte[] value)
        {
            var head = new List<byte>();
            head.AddRange(BitConverter.GetBytes(group));
            head.AddRange(BitConverter.GetBytes(element));
            head.AddRange(Encoding.ASCII.GetBytes(vr));
            head.AddRange(BitConverter.GetBytes((ushort)value.Length));
            return [.. head, .. value];
        }

        var path = Path.Combine(Path.GetTempPath(), "oblavo-" + Guid.NewGuid().ToString("N") + ".dcm");
        // A 128-byte preamble and the "DICM" marker come before the elements: a meta element
        // naming the transfer syntax, the patient name, and a US value of 2.
        File.WriteAllBytes(path, [.. new byte[128], .. "DICM"u8,
            .. Element(0x0002, 0x0010, "UI", Encoding.ASCII.GetBytes("1.2.840.10008.1.2.1\0")),
            .. Element(0x0010, 0x0010, "PN", Encoding.ASCII.GetBytes("DOE^JANE")),
            .. Element(0x0028, 0x0010, "US", BitConverter.GetBytes((ushort)2))]);
        try
        {
            var file = DicomFileReader.Read(path);
            // The reader turns the caret-separated stored name into "JANE DOE", given name first.
            Assert.Equal("JANE DOE", file.Dataset.PatientName);
            Assert.Equal((ushort)2, file.Dataset.GetUShort(new DicomTag(0x0028, 0x0010)));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void ElementsAfterASequenceOfUndefinedLengthItemsAreRead()
    {
        static byte[] Element(ushort group, ushort element, string vr, byte[] value) =>
            [.. BitConverter.GetBytes(group), .. BitConverter.GetBytes(element), .. Encoding.ASCII.GetBytes(vr), .. BitConverter.GetBytes((ushort)value.Length), .. value];
        // Builds an item or delimiter tag: group FFFE, the given element and a 32-bit length, with
        // no VR letters.
        static byte[] Delimiter(ushort element, uint length) =>
            [.. BitConverter.GetBytes((ushort)0xFFFE), .. BitConverter.GetBytes(element), .. BitConverter.GetBytes(length)];

        // The SQ element has two reserved bytes and an undefined length. It holds one item of
        // undefined length that contains a single UI element and is closed by an item delimiter,
        // and a sequence delimiter then ends the sequence. The patient name after it is reached
        // only if the reader uses those delimiters to find where the sequence ends.
        byte[] bytes = [.. new byte[128], .. "DICM"u8,
            .. Element(0x0002, 0x0010, "UI", Encoding.ASCII.GetBytes("1.2.840.10008.1.2.1\0")),
            .. BitConverter.GetBytes((ushort)0x0008), .. BitConverter.GetBytes((ushort)0x1140), .. "SQ"u8, 0, 0, .. BitConverter.GetBytes(uint.MaxValue),
            .. Delimiter(0xE000, uint.MaxValue), .. Element(0x0008, 0x1155, "UI", Encoding.ASCII.GetBytes("1.2.3\0")), .. Delimiter(0xE00D, 0),
            .. Delimiter(0xE0DD, 0),
            .. Element(0x0010, 0x0010, "PN", Encoding.ASCII.GetBytes("DOE^JANE"))];
        var file = DicomFileReader.Read(new MemoryStream(bytes), "seq.dcm", bytes.Length);

        Assert.Single(file.Dataset.Get(new DicomTag(0x0008, 0x1140))!.Items);
        Assert.Equal("JANE DOE", file.Dataset.PatientName);
    }

    [Fact]
    public async Task ProcedureIsRegisteredOnceWithTheCloud()
    {
        using var root = new CoreTestRoot();
        var id = await root.ProcedureAsync("Ana");
        var handler = new RegistrationServer();
        // The handler takes the place of the network, and the email callback always supplies the
        // same address.
        using var service = new LegacyCloudRegistrationService(root.Repository, new Uri("https://cloud.test/registro"),
            _ => Task.FromResult<string?>("clinica@example.com"), Path.Combine(root.Paths.RootDirectory, "journal"), handler);

        // Both calls return 4711, but the handler sees only one POST, so the second call must use
        // the cloud id stored on the procedure (checked last). The form body carries nome=Ana.
        Assert.Equal(4711, await service.EnsureRegisteredAsync(id, default));
        Assert.Equal(4711, await service.EnsureRegisteredAsync(id, default));
        Assert.Equal(1, handler.Posts);
        Assert.Contains("nome=Ana", handler.LastBody);
        Assert.Equal(4711, (await root.Repository.GetProcedureAsync(id))!.IdProcedimentoCloud);
    }

    /// <summary>
    /// Answers every request with status 200 and body "4711", counting requests and keeping the
    /// last body.
    /// </summary>
    private sealed class RegistrationServer : HttpMessageHandler
    {
        public int Posts { get; private set; }

        public string LastBody { get; private set; } = string.Empty;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Posts++;
            // The null-forgiving operator assumes every request carries a body.
            LastBody = await request.Content!.ReadAsStringAsync(cancellationToken);
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("4711") };
        }
    }
}
