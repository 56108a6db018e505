/*
 * Retimes a single-track MP4 video in place by replacing the durations in its moov index with ones
 * derived from recorder frame timestamps. RewriteFile checks the top-level layout, reads the moov
 * box that must end the file and passes it to RewriteMoov. RewriteMoov parses it into a Box tree,
 * rejects anything outside a narrow whitelist, and cross-checks the sample, chunk and duration
 * tables against each other and the single mdat. It then rewrites mvhd, tkhd, mdhd, elst and stts
 * and serializes the tree. The new moov is appended after the old one and read back, and the old
 * box is then retyped to free, so the mdat and its chunk offsets never move. Every failed check
 * throws InvalidDataException through Require.
 */
using System.Text;

namespace OblaVo.CaptureHost;

public static class Mp4TimingRewriter
{
    /// <summary>
    /// Upper bound on the moov box, both as read from the file and as rebuilt; it also keeps every
    /// inner size within int range, so the int casts in ParseBoxes and SerializeBox hold.
    /// </summary>
    private const int MaximumMovieBytes = 32 * 1024 * 1024;
    /// <summary>
    /// Cap on boxes per level, applied to the file's top level and to each parsed box.
    /// </summary>
    private const int MaximumBoxes = 256;
    /// <summary>
    /// Box types whose payload ParseBoxes also splits into child boxes; every other type, including
    /// udta and dref, stays an opaque byte payload.
    /// </summary>
    private static readonly HashSet<string> ContainerTypes = new(StringComparer.Ordinal)
    {
        "moov", "trak", "mdia", "minf", "stbl", "edts", "dinf"
    };

    /// <summary>
    /// Opens the file with FileShare.None so no other handle can touch it between the checks and
    /// the swap. The result carries sample count, timescale, duration ticks, original length, new
    /// length and a rewritten flag; the flag is false and both lengths are equal when the moov does
    /// not hold exactly one track, and the file is then left unwritten.
    /// </summary>
    public static Mp4TimingRewriteResult RewriteFile(
        string path, IReadOnlyList<long> frameTimestamps, long endTimestamp, long timestampFrequency)
    {
        // Built before the file is opened, so bad timestamps fail without touching the file.
        var timeline = RecordingTimelineBuilder.Build(frameTimestamps, endTimestamp, timestampFrequency);
        using var file = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        long originalLength = file.Length;
        var topLevel = ReadTopLevel(file);
        Require(topLevel.Count > 0 && topLevel[0].Type == "ftyp", "Cabeçalho MP4 ausente.");
        Require(topLevel.All(item => item.Type is "ftyp" or "free" or "skip" or "mdat" or "moov"),
            "A estrutura MP4 contém blocos superiores não suportados.");
        Require(topLevel.Count(item => item.Type == "ftyp") == 1 && topLevel.Count(item => item.Type == "moov") == 1,
            "O MP4 deve ter um único cabeçalho e um único índice de vídeo.");
        var movie = topLevel.Single(item => item.Type == "moov");
        // The moov must end the file so the replacement can be written directly after it and the
        // old box can be neutralized by changing only its four type bytes.
        Require(movie.Offset + movie.Length == originalLength, "O índice MP4 deve estar no final do arquivo.");
        // Each range covers the mdat payload only, skipping its 8- or 16-byte header.
        Mp4MediaRange[] media = topLevel
            .Where(item => item.Type == "mdat")
            .Select(item => new Mp4MediaRange(item.Offset + item.HeaderBytes, item.Length - item.HeaderBytes))
            .ToArray();
        Require(media.Length == 1 && media[0].Length > 0, "É necessário um único bloco de mídia local.");
        Require(movie.Length <= MaximumMovieBytes && movie.Length >= 8, "Índice MP4 fora do limite de segurança.");
        // The int cast holds because the previous check bounds the length by MaximumMovieBytes.
        var movieBytes = new byte[(int)movie.Length];
        file.Position = movie.Offset;
        ReadExactly(file, movieBytes);
        // Files with zero or several tracks are reported as not rewritten instead of failing.
        if (CountTracks(movieBytes) != 1)
            return new Mp4TimingRewriteResult(
                timeline.SampleDurations.Count, timeline.Timescale, timeline.DurationTicks,
                originalLength, originalLength, false);
        byte[] replacement = RewriteMoov(movieBytes, timeline, media);
        // Appending at the old end leaves the ftyp, mdat and old moov bytes in place, so the
        // absolute chunk offsets in stco or co64, which RewriteMoov copies unchanged, still point
        // at the same samples.
        file.Position = originalLength;
        file.Write(replacement, 0, replacement.Length);
        file.Flush(flushToDisk: true);
        file.Position = originalLength;
        // Reads the appended bytes back after flushing to disk and compares them byte for byte
        // before the old index is retired.
        var verification = new byte[replacement.Length];
        ReadExactly(file, verification);
        Require(verification.SequenceEqual(replacement), "A verificação da linha do tempo gravada falhou.");
        byte[] movieType = Encoding.ASCII.GetBytes("moov");
        byte[] freeType = Encoding.ASCII.GetBytes("free");
        try
        {
            // Offset + 4 is the type field of the box header; writing "free" there turns the old
            // index into a free box of the same size, so the appended box becomes the only moov.
            // Until this write both boxes carry type moov.
            file.Position = movie.Offset + 4;
            file.Write(freeType, 0, freeType.Length);
            file.Flush(flushToDisk: true);
            // Rescans the whole file to confirm a single moov that is last and starts at the
            // former end of file.
            var updated = ReadTopLevel(file);
            Require(updated.Count(item => item.Type == "moov") == 1 &&
                    updated.Last().Type == "moov" && updated.Last().Offset == originalLength,
                    "A troca do índice temporal MP4 não pôde ser confirmada.");
        }
        catch
        {
            // Any failure after the swap began puts the old box's type bytes back to "moov" before
            // the original exception is rethrown.
            try
            {
                file.Position = movie.Offset + 4;
                file.Write(movieType, 0, movieType.Length);
                file.Flush(flushToDisk: true);
            }
            catch (Exception)
            {
                // Preserve the original write failure.
            }
            throw;
        }
        // The new length includes the appended moov; the old one stays in the file as a free box.
        return new Mp4TimingRewriteResult(
            timeline.SampleDurations.Count, timeline.Timescale, timeline.DurationTicks,
            originalLength, file.Length, true);
    }
    /// <summary>
    /// Takes a complete moov box, header included, and returns a complete replacement. Validation
    /// runs top-down through moov, trak, mdia, minf and stbl, then checks that the original
    /// durations describe the whole media exactly. Only mvhd, tkhd and mdhd durations, the mdhd
    /// timescale, the elst entry and the stts table change; every other box is carried over byte
    /// for byte.
    /// </summary>
    public static byte[] RewriteMoov(byte[] movieBox, RecordingTimeline timeline,
        IReadOnlyList<Mp4MediaRange> mediaRanges)
    {
        ArgumentNullException.ThrowIfNull(movieBox);
        ArgumentNullException.ThrowIfNull(timeline);
        ArgumentNullException.ThrowIfNull(mediaRanges);
        ValidateTimeline(timeline);
        Require(movieBox.Length is >= 8 and <= MaximumMovieBytes, "Índice MP4 fora do limite de segurança.");
        Require(mediaRanges.Count == 1 && mediaRanges[0].Offset >= 0 &&
                mediaRanges[0].Length > 0 && mediaRanges[0].Offset <= long.MaxValue - mediaRanges[0].Length,
                "Intervalo de mídia inválido.");
        var boxes = ParseBoxes(movieBox, 0, movieBox.Length, 0);
        Require(boxes.Count == 1 && boxes[0].Type == "moov", "Índice moov inválido.");
        var movie = boxes[0];
        // Each RequireAllowed call both whitelists the children and forbids duplicates other than
        // free, so the later Only calls find exactly one box.
        RequireAllowed(movie, "mvhd", "trak", "udta", "iods", "free");
        var track = Only(movie, "trak");
        var movieHeader = Only(movie, "mvhd");
        RequireAllowed(track, "tkhd", "edts", "mdia", "udta", "free");
        var trackHeader = Only(track, "tkhd");
        var media = Only(track, "mdia");
        RequireAllowed(media, "mdhd", "hdlr", "minf", "free");
        var mediaHeader = Only(media, "mdhd");
        var handler = Only(media, "hdlr").Payload;
        // hdlr payload holds 4 bytes of version and flags and 4 bytes pre_defined, then the
        // handler type at offset 8.
        Require(handler.Length >= 12 && handler[0] == 0 && Text(handler, 8, 4) == "vide",
            "A trilha MP4 não é um vídeo local suportado.");
        var information = Only(media, "minf");
        RequireAllowed(information, "vmhd", "dinf", "stbl", "free");
        // vmhd is only required to be present; its contents are not read.
        Only(information, "vmhd");
        ValidateDataReference(Only(information, "dinf"));
        var stbl = Only(information, "stbl");
        RequireAllowed(stbl, "stsd", "stts", "ctts", "stss", "stsc", "stsz", "stco", "co64", "free");
        ValidateSampleDescription(Only(stbl, "stsd"));
        // The stsz sample count must equal the number of timeline durations, so each recorder
        // frame maps to exactly one MP4 sample.
        var sizes = ReadSampleSizes(Only(stbl, "stsz"), timeline.SampleDurations.Count);
        // The returned total is in the mdhd timescale.
        ulong sourceMediaDuration = ValidateTimeToSample(Only(stbl, "stts"), sizes.Length);
        var composition = Optional(stbl, "ctts");
        if (composition is not null)
            ValidateCompositionOffsets(composition, sizes.Length);
        var sync = Optional(stbl, "stss");
        if (sync is not null)
            ValidateSyncSamples(sync, sizes.Length);
        // Checked against the mdat range because the chunk offset table is kept unchanged in the
        // output.
        ValidateChunks(stbl, sizes, mediaRanges[0]);
        uint sourceMediaScale = ReadHeaderTimescale(mediaHeader);
        uint sourceMovieScale = ReadHeaderTimescale(movieHeader);
        // These consistency checks ensure the original index describes exactly the whole media
        // before any duration is overwritten.
        Require(ReadHeaderDuration(mediaHeader) == sourceMediaDuration,
            "A duração original da mídia não corresponde aos quadros indexados.");
        Require(sourceMediaScale > 0 && sourceMovieScale != 0, "Escala temporal original inválida.");
        // Example: media duration 90000 at mdhd timescale 30000 with movie timescale 1000 gives
        // ceil(90000 × 1000 / 30000) = 3000, which mvhd and tkhd must both hold.
        ulong sourceMovieDuration = ScaleCeiling(sourceMediaDuration, sourceMovieScale, sourceMediaScale);
        Require(ReadHeaderDuration(movieHeader) == sourceMovieDuration &&
                ReadHeaderDuration(trackHeader) == sourceMovieDuration,
                "A duração original da apresentação não corresponde à mídia integral.");
        var editList = Optional(track, "edts");
        if (editList is not null)
        {
            RequireAllowed(editList, "elst");
            ValidateEditList(Only(editList, "elst"), sourceMovieDuration);
        }
        // The movie keeps its own timescale; for example 100 ticks at timeline timescale 30 with
        // movie timescale 1000 give ceil(3333.33…) = 3334.
        ulong movieDuration = ScaleCeiling(timeline.DurationTicks, sourceMovieScale, timeline.Timescale);
        movieHeader.Payload = UpdateDurationHeader(movieHeader, sourceMovieScale, movieDuration);
        // mdhd takes the timeline's timescale because the new stts deltas are expressed in it.
        mediaHeader.Payload = UpdateDurationHeader(mediaHeader, timeline.Timescale, timeline.DurationTicks);
        // tkhd has no timescale field, so the 0 passed here is never written.
        trackHeader.Payload = UpdateDurationHeader(trackHeader, 0, movieDuration);
        if (editList is not null)
            Only(editList, "elst").Payload = BuildEditList(movieDuration);
        Only(stbl, "stts").Payload = BuildTimeToSample(timeline.SampleDurations);
        // Containers are reserialized from their children, so the size changes of rewritten leaves
        // propagate up to the moov header.
        byte[] replacement = SerializeBox(movie);
        Require(replacement.Length <= MaximumMovieBytes, "O índice temporal ultrapassou o limite de segurança.");
        return replacement;
    }
    /// <summary>
    /// Counts trak children of the single top-level moov box; RewriteFile uses the count to choose
    /// between rewriting and returning unchanged.
    /// </summary>
    private static int CountTracks(byte[] movieBox)
    {
        var boxes = ParseBoxes(movieBox, 0, movieBox.Length, 0);
        Require(boxes.Count == 1 && boxes[0].Type == "moov", "Índice moov inválido.");
        return boxes[0].Children?.Count(child => string.Equals(child.Type, "trak", StringComparison.Ordinal)) ?? 0;
    }

    /// <summary>
    /// Requires a positive timescale, 1 to 500000 durations, each positive, and a sum equal to
    /// DurationTicks; for example [3000, 3000, 3001] needs DurationTicks 9001.
    /// </summary>
    private static void ValidateTimeline(RecordingTimeline timeline)
    {
        Require(timeline.Timescale > 0 && timeline.SampleDurations is not null &&
                timeline.SampleDurations.Count is >= 1 and <= 500_000,
            "Linha do tempo vazia ou fora dos limites.");
        ulong sum = 0;
        foreach (uint duration in timeline.SampleDurations)
        {
            // The guard runs before the addition so the ulong sum cannot wrap.
            Require(duration > 0 && sum <= ulong.MaxValue - duration, "Duração de amostra inválida.");
            sum += duration;
        }
        Require(sum == timeline.DurationTicks && sum != 0, "A soma temporal não corresponde à duração total.");
    }

    /// <summary>
    /// Accepts the dinf box and requires that it hold only a dref with one self-contained entry.
    /// </summary>
    private static void ValidateDataReference(Box information)
    {
        RequireAllowed(information, "dref");
        byte[] dataReference = Only(information, "dref").Payload;
        // dref is a full box: version and flags must be zero, then an entry count of one, with the
        // entries following at offset 8 as ordinary boxes.
        Require(dataReference.Length >= 8 && Read32(dataReference, 0) == 0 &&
                Read32(dataReference, 4) == 1, "Referências externas ou múltiplas não são suportadas.");
        var references = ParseBoxes(dataReference, 8, dataReference.Length - 8, 0);
        // A url entry with flags 1 and no location string is the self-contained form, meaning the
        // samples live in this file.
        Require(references.Count == 1 && references[0].Type == "url " &&
                references[0].Payload.Length == 4 && Read32(references[0].Payload, 0) == 1,
                "A mídia deve estar contida no próprio arquivo.");
    }

    private static void ValidateSampleDescription(Box description)
    {
        byte[] payload = description.Payload;
        // stsd uses the same full-box layout: zero version and flags, then an entry count that
        // must be one.
        Require(payload.Length >= 8 && Read32(payload, 0) == 0 && Read32(payload, 4) == 1,
            "A descrição de amostras deve conter somente um formato.");
        var formats = ParseBoxes(payload, 8, payload.Length - 8, 0);
        // The 78-byte minimum covers the fixed visual sample entry fields; offset 6, after six
        // reserved bytes, is the data reference index, which must name the single dref entry.
        Require(formats.Count == 1 && formats[0].Type is "mp4v" or "avc1" &&
                formats[0].Payload.Length >= 78 && Read16(formats[0].Payload, 6) == 1,
            "Somente vídeo MP4v/H.264 sem referências externas é suportado para esta correção temporal.");
    }

    /// <summary>
    /// stsz payload is version and flags, a default sample size, a sample count, then a per-sample
    /// table only when the default is zero. Returns one size per sample.
    /// </summary>
    private static uint[] ReadSampleSizes(Box sizeBox, int expectedCount)
    {
        byte[] payload = sizeBox.Payload;
        Require(payload.Length >= 12 && Read32(payload, 0) == 0, "Tabela de tamanhos inválida.");
        uint fixedSize = Read32(payload, 4);
        uint count = Read32(payload, 8);
        Require(count == expectedCount, "A quantidade de amostras MP4 difere dos quadros confirmados pelo gravador.");
        // Length must match exactly: with default 0 and 3 samples that is 12 + 12 = 24 bytes; with
        // a nonzero default it is exactly 12.
        Require(payload.Length == 12 + (fixedSize == 0 ? 4L * count : 0), "Tabela de tamanhos truncada ou ambígua.");
        var sizes = new uint[expectedCount];
        for (int index = 0; index < sizes.Length; index++)
        {
            sizes[index] = fixedSize == 0 ? Read32(payload, 12 + (index * 4)) : fixedSize;
            Require(sizes[index] != 0, "Uma amostra MP4 está vazia.");
        }
        return sizes;
    }

    /// <summary>
    /// Each stts entry is a sample count and a delta; the return value is the summed duration, so
    /// entries (2, 1000) and (1, 1001) for 3 samples give 3001.
    /// </summary>
    private static ulong ValidateTimeToSample(Box timing, int count)
    {
        byte[] payload = timing.Payload;
        Require(payload.Length >= 8 && Read32(payload, 0) == 0, "Tabela temporal original inválida.");
        uint runs = Read32(payload, 4);
        Require(runs > 0 && runs <= 500_000 && (ulong)payload.Length == 8 + (runs * 8UL), "Tabela temporal truncada.");
        ulong samples = 0, duration = 0;
        for (int index = 0; index < runs; index++)
        {
            uint sampleCount = Read32(payload, 8 + (index * 8));
            uint sampleDelta = Read32(payload, 12 + (index * 8));
            Require(sampleCount > 0 && sampleDelta > 0, "Tabela temporal contém uma duração ou contagem nula.");
            // Checked before adding, so the running total can never pass the stsz sample count.
            Require(samples <= (ulong)count && sampleCount <= (ulong)(count - (long)samples),
                "Tabela temporal contém mais amostras do que a mídia.");
            samples += sampleCount; duration = checked(duration + ((ulong)sampleCount * sampleDelta));
        }
        Require((long)samples == count, "Tabela temporal contém quantidade de quadros diferente da mídia.");
        return duration;
    }

    /// <summary>
    /// Version 0 or 1 is accepted with zero flags; every composition offset must be zero, so
    /// presentation order equals decode order and the stts durations alone set the timing.
    /// </summary>
    private static void ValidateCompositionOffsets(Box composition, int count)
    {
        byte[] payload = composition.Payload;
        Require(payload.Length >= 8 && payload[0] <= 1 && Read24(payload, 1) == 0,
            "Tabela CTTS inválida.");
        uint runs = Read32(payload, 4);
        Require(runs > 0 && runs <= 500_000 && (ulong)payload.Length == 8 + (runs * 8UL), "Tabela CTTS truncada.");
        ulong samples = 0;
        for (int index = 0; index < runs; index++)
        {
            uint sampleCount = Read32(payload, 8 + (index * 8));
            Require(sampleCount > 0 && Read32(payload, 12 + (index * 8)) == 0,
                "Vídeo com reordenação de quadros não pode ser retimado com segurança.");
            samples += sampleCount;
        }
        Require((long)samples == count, "A contagem CTTS difere das amostras do vídeo.");
    }

    /// <summary>
    /// stss must list strictly increasing 1-based sample numbers no higher than the sample count; a
    /// table with zero entries passes.
    /// </summary>
    private static void ValidateSyncSamples(Box syncSamples, int count)
    {
        byte[] payload = syncSamples.Payload;
        Require(payload.Length >= 8 && Read32(payload, 0) == 0, "Tabela de quadros-chave inválida.");
        uint entries = Read32(payload, 4);
        Require(entries <= count && (ulong)payload.Length == 8 + (entries * 4UL), "Tabela de quadros-chave truncada.");
        uint previous = 0;
        for (int index = 0; index < entries; index++)
        {
            uint value = Read32(payload, 8 + (index * 4));
            Require(value > previous && value <= count, "Índice de quadro-chave fora da mídia.");
            previous = value;
        }
    }

    /// <summary>
    /// Requires exactly one of stco or co64, maps samples to chunks through stsc, and checks that
    /// the chunks lie in ascending, non-overlapping order inside the mdat payload with every sample
    /// assigned to a chunk.
    /// </summary>
    private static void ValidateChunks(Box table, uint[] sizes, Mp4MediaRange media)
    {
        var offsets = Optional(table, "stco");
        var longOffsets = Optional(table, "co64");
        Require(offsets is null != longOffsets is null, "O índice de posições MP4 deve ser único.");
        byte[] offsetPayload = (offsets ?? longOffsets)!.Payload;
        // co64 entries are 8 bytes wide and stco entries 4.
        int width = offsets is null ? 8 : 4;
        Require(offsetPayload.Length >= 8 && Read32(offsetPayload, 0) == 0, "Índice de posições inválido.");
        uint chunks = Read32(offsetPayload, 4);
        Require(chunks > 0 && chunks <= sizes.Length && offsetPayload.Length == 8 + ((long)chunks * width),
            "Índice de posições truncado ou fora dos limites.");
        byte[] sample = Only(table, "stsc").Payload;
        Require(sample.Length >= 8 && Read32(sample, 0) == 0, "Tabela de agrupamentos inválida.");
        uint runs = Read32(sample, 4);
        Require(runs > 0 && runs <= chunks && (ulong)sample.Length == 8 + (runs * 12UL), "Tabela de agrupamentos truncada.");
        // stsc entries must start at chunk 1, rise strictly, name description 1 and give a
        // positive per-chunk count.
        var mappings = new List<ChunkMapping>();
        uint previousFirst = 0;
        for (int index = 0; index < runs; index++)
        {
            uint firstChunk = Read32(sample, 8 + (index * 12));
            uint perChunk = Read32(sample, 12 + (index * 12));
            uint description = Read32(sample, 16 + (index * 12));
            Require(firstChunk > previousFirst && firstChunk <= chunks && perChunk > 0 &&
                    perChunk <= sizes.Length && description == 1 && (index > 0 || firstChunk == 1),
                "Agrupamento de amostras incompatível.");
            mappings.Add(new ChunkMapping(firstChunk, perChunk));
            previousFirst = firstChunk;
        }
        // Example: stsc entries (1, 2) and (3, 1) with 4 chunks put 2 samples in chunks 1 and 2
        // and 1 sample in chunks 3 and 4, 6 samples in all.
        int sampleIndex = 0, mapping = 0;
        ulong previousEnd = (ulong)media.Offset;
        for (uint chunk = 1; chunk <= chunks; chunk++)
        {
            while (mapping + 1 < mappings.Count && chunk >= mappings[mapping + 1].FirstChunk) mapping++;
            ulong chunkOffset = width == 4
                ? Read32(offsetPayload, 8 + (checked((int)(chunk - 1)) * 4))
                : Read64(offsetPayload, 8 + (checked((int)(chunk - 1)) * 8));
            // Each chunk must start at or after the end of the previous one and inside the mdat
            // payload.
            Require(chunkOffset >= previousEnd && chunkOffset >= (ulong)media.Offset,
                "As posições das amostras se sobrepõem ou saem do bloco de mídia.");
            ulong size = 0;
            for (uint count = 0; count < mappings[mapping].SamplesPerChunk; count++)
            {
                Require(sampleIndex < sizes.Length, "Agrupamento contém mais amostras do que o vídeo.");
                size += sizes[sampleIndex++];
            }
            // The end check compares the chunk size with the space left instead of adding, so the
            // sum cannot overflow.
            Require(chunkOffset <= (ulong)(media.Offset + media.Length) &&
                    size <= (ulong)(media.Offset + media.Length - (long)chunkOffset),
                "Uma amostra aponta para fora dos dados de vídeo.");
            previousEnd = chunkOffset + size;
        }
        Require(sampleIndex == sizes.Length, "Há amostras não vinculadas aos agrupamentos MP4.");
    }

    /// <summary>
    /// Accepts only a single-entry elst; version 0 is 20 bytes (duration, media time, rate as
    /// 32-bit fields) and version 1 is 28 bytes with 64-bit duration and media time.
    /// </summary>
    private static void ValidateEditList(Box edit, ulong expectedDuration)
    {
        byte[] payload = edit.Payload;
        Require(payload.Length >= 8 && payload[0] <= 1 && Read24(payload, 1) == 0 && Read32(payload, 4) == 1,
            "Listas de edição complexas não são suportadas.");
        byte version = payload[0];
        Require(payload.Length == (version == 0 ? 20 : 28), "Lista de edição truncada.");
        ulong mediaTime = version == 0 ? Read32(payload, 12) : Read64(payload, 16);
        uint rate = Read32(payload, version == 0 ? 16 : 24);
        ulong duration = version == 0 ? Read32(payload, 8) : Read64(payload, 8);
        // Rate 0x00010000 is 1.0 in 16.16 fixed point and media time 0 starts at the first sample;
        // a version 0 empty edit reads as 0xFFFFFFFF and fails.
        Require(mediaTime == 0 && rate == 0x00010000U,
            "A lista de edição desloca ou altera a velocidade do vídeo.");
        Require(duration == expectedDuration,
            "A lista de edição recorta ou prolonga a mídia original.");
    }

    /// <summary>
    /// Version 1 is used only when the duration needs 64 bits; media time stays zero from the fresh
    /// array, and the rate is written as 1.0.
    /// </summary>
    private static byte[] BuildEditList(ulong duration)
    {
        bool wide = duration > uint.MaxValue;
        byte[] payload = new byte[wide ? 28 : 20];
        payload[0] = wide ? (byte)1 : (byte)0;
        Write32(payload, 4, 1);
        if (wide) Write64(payload, 8, duration); else Write32(payload, 8, (uint)duration);
        Write32(payload, wide ? 24 : 16, 0x00010000U);
        return payload;
    }

    /// <summary>
    /// Run-length encodes consecutive equal durations: [3000, 3000, 3001, 3000] becomes (2, 3000),
    /// (1, 3001), (1, 3000).
    /// </summary>
    private static byte[] BuildTimeToSample(IReadOnlyList<uint> durations)
    {
        var runs = new List<TimingRun>();
        foreach (uint duration in durations)
        {
            if (runs.Count > 0 && runs[^1].Delta == duration)
                runs[^1] = runs[^1] with { Count = runs[^1].Count + 1 };
            else runs.Add(new TimingRun(1, duration));
        }
        // Version and flags stay zero from the fresh array.
        byte[] payload = new byte[checked(8 + (runs.Count * 8))];
        Write32(payload, 4, (uint)runs.Count);
        for (int index = 0; index < runs.Count; index++)
        {
            Write32(payload, 8 + (index * 8), runs[index].Count);
            Write32(payload, 12 + (index * 8), runs[index].Delta);
        }
        return payload;
    }

    /// <summary>
    /// mvhd and mdhd carry timescale after version/flags, creation and modification times: offset
    /// 12 in version 0 and 20 in version 1, where the times are 64-bit.
    /// </summary>
    private static uint ReadHeaderTimescale(Box header)
    {
        ValidateDurationHeader(header);
        Require(header.Type is "mvhd" or "mdhd", "Cabeçalho não contém escala temporal.");
        return Read32(header.Payload, header.Payload[0] == 0 ? 12 : 20);
    }

    /// <summary>
    /// tkhd has track ID and a reserved field before its duration, so its offsets are 20 or 28;
    /// mvhd and mdhd use 16 or 24.
    /// </summary>
    private static ulong ReadHeaderDuration(Box header)
    {
        ValidateDurationHeader(header);
        int offset = header.Type == "tkhd"
            ? (header.Payload[0] == 0 ? 20 : 28)
            : (header.Payload[0] == 0 ? 16 : 24);
        return header.Payload[0] == 0 ? Read32(header.Payload, offset) : Read64(header.Payload, offset);
    }

    /// <summary>
    /// Version 0 payload lengths are 100 for mvhd, 84 for tkhd and 24 for mdhd; version 1 widens
    /// creation, modification and duration to 64 bits, adding 12. Any other type fails because its
    /// offset is 0.
    /// </summary>
    private static void ValidateDurationHeader(Box header)
    {
        byte[] payload = header.Payload;
        int offset = header.Type switch { "mvhd" => 100, "tkhd" => 84, "mdhd" => 24, _ => 0 };
        Require(offset != 0 && payload.Length >= 1 && payload[0] <= 1 &&
                payload.Length == offset + (payload[0] == 1 ? 12 : 0),
            "Cabeçalho de duração não suportado.");
    }

    /// <summary>
    /// Returns a new payload with the duration, and for mvhd or mdhd the timescale, replaced; a
    /// version 0 header is upgraded to version 1 when the duration no longer fits 32 bits.
    /// </summary>
    private static byte[] UpdateDurationHeader(Box header, uint timescale, ulong duration)
    {
        ValidateDurationHeader(header);
        byte[] old = header.Payload;
        byte oldVersion = old[0];
        // A version 1 header is never downgraded.
        byte version = oldVersion == 1 || duration > uint.MaxValue ? (byte)1 : (byte)0;
        byte[] payload = new byte[old.Length + ((version - oldVersion) * 12)];
        if (oldVersion == version)
        {
            Buffer.BlockCopy(old, 0, payload, 0, old.Length);
        }
        else
        {
            // Upgrading keeps version and flags, then widens creation and modification times to
            // 64-bit fields at 4 and 12.
            Buffer.BlockCopy(old, 0, payload, 0, 4);
            payload[0] = 1;
            Write64(payload, 4, Read32(old, 4));
            Write64(payload, 12, Read32(old, 8));
            if (header.Type == "tkhd")
            {
                // For tkhd, track ID and reserved move from 12 to 20, the old duration is skipped
                // and the rest moves after the new 8-byte duration; 84 bytes grow to 96.
                Buffer.BlockCopy(old, 12, payload, 20, 8);
                Buffer.BlockCopy(old, 24, payload, 36, old.Length - 24);
            }
            else
            {
                // For mvhd or mdhd the old timescale and duration are not copied, since both are
                // written below; the rest moves from 20 to 32, so mdhd grows from 24 to 36 bytes.
                Buffer.BlockCopy(old, 20, payload, 32, old.Length - 20);
            }
        }
        int offset = header.Type == "tkhd"
            ? (version == 0 ? 20 : 28)
            : (version == 0 ? 16 : 24);
        if (header.Type is "mvhd" or "mdhd") Write32(payload, version == 0 ? 12 : 20, timescale);
        if (version == 0) Write32(payload, offset, (uint)duration);
        else Write64(payload, offset, duration);
        return payload;
    }
    /// <summary>
    /// Uses decimal because a ulong times a uint can exceed 64 bits but fits decimal's 96-bit
    /// range; zero results are rejected.
    /// </summary>
    private static ulong ScaleCeiling(ulong value, uint numerator, uint denominator)
    {
        decimal exact = decimal.Ceiling((decimal)value * numerator / denominator);
        Require(exact > 0 && exact <= ulong.MaxValue, "Duração de apresentação fora dos limites.");
        return (ulong)exact;
    }

    /// <summary>
    /// Scans boxes from the start of the file, returning type, offset, total size and header
    /// length; a size of 1 means a 64-bit size follows, and a size of 0 fails the size check.
    /// </summary>
    private static List<FileBox> ReadTopLevel(FileStream file)
    {
        var result = new List<FileBox>();
        file.Position = 0;
        while (file.Position < file.Length)
        {
            Require(result.Count < MaximumBoxes && file.Length - file.Position >= 8,
                "Estrutura superior MP4 truncada.");
            long offset = file.Position;
            byte[] header = new byte[8];
            ReadExactly(file, header);
            ulong size = Read32(header, 0);
            int headerLength = 8;
            if (size == 1)
            {
                byte[] extended = new byte[8];
                ReadExactly(file, extended);
                size = Read64(extended, 0);
                headerLength = 16;
            }
            Require(size >= (uint)headerLength && size <= long.MaxValue && size <= (ulong)(file.Length - offset),
                "Tamanho de bloco MP4 inválido.");
            result.Add(new FileBox(Text(header, 4, 4), offset, (long)size, headerLength));
            file.Position = offset + (long)size;
        }
        return result;
    }

    /// <summary>
    /// Parses a byte range into boxes, recursing into container types up to depth 8; each payload
    /// is a copy, so later edits never touch the source buffer.
    /// </summary>
    private static List<Box> ParseBoxes(byte[] data, int offset, int length, int depth)
    {
        Require(depth <= 8 && offset >= 0 && length >= 0 && offset <= data.Length - length,
            "Índice MP4 excede os limites de análise.");
        var result = new List<Box>();
        int end = offset + length;
        while (offset < end)
        {
            Require(result.Count < MaximumBoxes && end - offset >= 8, "Bloco interno MP4 truncado.");
            ulong size = Read32(data, offset);
            int headerLength = 8;
            if (size == 1)
            {
                Require(end - offset >= 16, "Bloco MP4 estendido truncado.");
                size = Read64(data, offset + 8);
                headerLength = 16;
            }
            Require(size >= (uint)headerLength && size <= (ulong)(end - offset) &&
                    size <= MaximumMovieBytes, "Tamanho de bloco interno MP4 inválido.");
            string type = Text(data, offset + 4, 4);
            // Containers keep a payload copy too, but SerializeBox ignores it whenever Children is
            // set.
            var payload = new byte[(int)size - headerLength];
            Buffer.BlockCopy(data, offset + headerLength, payload, 0, payload.Length);
            var box = new Box(type, payload);
            if (ContainerTypes.Contains(type))
                box.Children = ParseBoxes(data, offset + headerLength, (int)size - headerLength, depth + 1);
            result.Add(box);
            offset += (int)size;
        }
        return result;
    }

    /// <summary>
    /// Always writes a compact 8-byte header, so a box read with a 16-byte extended header comes
    /// back 8 bytes shorter; the 32-bit size fits because every payload is bounded by
    /// MaximumMovieBytes.
    /// </summary>
    private static byte[] SerializeBox(Box box)
    {
        byte[] payload;
        if (box.Children is null)
        {
            payload = box.Payload;
        }
        else
        {
            using var children = new MemoryStream();
            foreach (var child in box.Children)
            {
                byte[] serialized = SerializeBox(child);
                Require(children.Length + serialized.Length <= MaximumMovieBytes, "Índice MP4 excede o limite.");
                children.Write(serialized, 0, serialized.Length);
            }
            payload = children.ToArray();
        }
        var result = new byte[checked(8 + payload.Length)];
        Write32(result, 0, (uint)result.Length);
        Encoding.ASCII.GetBytes(box.Type).CopyTo(result, 4);
        Buffer.BlockCopy(payload, 0, result, 8, payload.Length);
        return result;
    }

    /// <summary>
    /// Fails on leaf boxes, whose Children is null, on any child type outside the list, and on
    /// duplicates of any type except free.
    /// </summary>
    private static void RequireAllowed(Box box, params string[] types)
    {
        Require(box.Children is not null && box.Children.All(child => types.Contains(child.Type)),
            "O índice MP4 contém estruturas não suportadas para correção temporal.");
        Require(box.Children!.Where(child => child.Type != "free").GroupBy(child => child.Type)
            .All(group => group.Count() == 1), "O índice MP4 contém estruturas duplicadas.");
    }

    /// <summary>
    /// Returns the single child of the given type and throws when it is absent or duplicated.
    /// </summary>
    private static Box Only(Box parent, string type) =>
        Optional(parent, type) ?? throw new InvalidDataException("Bloco MP4 obrigatório ausente: " + type);

    /// <summary>
    /// Returns null on a leaf box or when no child matches.
    /// </summary>
    private static Box? Optional(Box parent, string type)
    {
        var matches = (parent.Children ?? new List<Box>()).Where(child => child.Type == type).ToArray();
        Require(matches.Length <= 1, "Bloco MP4 duplicado: " + type);
        return matches.Length == 1 ? matches[0] : null;
    }


    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than asked; a zero read means the file
    /// ended early.
    /// </summary>
    private static void ReadExactly(Stream source, byte[] buffer)
    {
        int offset = 0;
        while (offset < buffer.Length)
        {
            int read = source.Read(buffer, offset, buffer.Length - offset);
            if (read == 0) throw new InvalidDataException("Arquivo MP4 truncado.");
            offset += read;
        }
    }

    /// <summary>
    /// All multi-byte fields are big-endian, as MP4 stores them; each reader bounds-checks through
    /// Require.
    /// </summary>
    private static ushort Read16(byte[] data, int offset)
    {
        Require(offset >= 0 && offset <= data.Length - 2, "Campo MP4 truncado.");
        return (ushort)((data[offset] << 8) | data[offset + 1]);
    }

    private static uint Read24(byte[] data, int offset)
    {
        Require(offset >= 0 && offset <= data.Length - 3, "Campo MP4 truncado.");
        return (uint)data[offset] << 16 | (uint)data[offset + 1] << 8 | data[offset + 2];
    }

    private static uint Read32(byte[] data, int offset)
    {
        Require(offset >= 0 && offset <= data.Length - 4, "Campo MP4 truncado.");
        return (uint)data[offset] << 24 | (uint)data[offset + 1] << 16 |
               (uint)data[offset + 2] << 8 | data[offset + 3];
    }

    /// <summary>
    /// The checked addition keeps an offset near int.MaxValue from wrapping into a valid position.
    /// </summary>
    private static ulong Read64(byte[] data, int offset) =>
        ((ulong)Read32(data, offset) << 32) | Read32(data, checked(offset + 4));

    private static void Write32(byte[] data, int offset, uint value)
    {
        Require(offset >= 0 && offset <= data.Length - 4, "Campo MP4 truncado.");
        data[offset] = (byte)(value >> 24);
        data[offset + 1] = (byte)(value >> 16);
        data[offset + 2] = (byte)(value >> 8);
        data[offset + 3] = (byte)value;
    }

    private static void Write64(byte[] data, int offset, ulong value)
    {
        Write32(data, offset, (uint)(value >> 32));
        Write32(data, offset + 4, (uint)value);
    }

    /// <summary>
    /// Box types are read as 4 ASCII bytes and compared with ordinal string equality.
    /// </summary>
    private static string Text(byte[] data, int offset, int length)
    {
        Require(offset >= 0 && offset <= data.Length - length, "Campo MP4 truncado.");
        return Encoding.ASCII.GetString(data, offset, length);
    }

    /// <summary>
    /// Every validation failure in this class surfaces as InvalidDataException with the given
    /// message.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidDataException(message);
    }

    /// <summary>
    /// Mutable parsed box: RewriteMoov swaps in new leaf payloads before serialization, and
    /// Children is null for non-container types.
    /// </summary>
    private sealed class Box
    {
        public Box(string type, byte[] payload)
        {
            Type = type;
            Payload = payload;
        }
        public string Type { get; }
        public byte[] Payload { get; set; }
        public List<Box>? Children { get; set; }
    }

    /// <summary>
    /// Length includes the header, whose size HeaderBytes gives as 8 or 16.
    /// </summary>
    private sealed record FileBox(string Type, long Offset, long Length, int HeaderBytes);
    /// <summary>
    /// One stsc entry without its description index, which ValidateChunks requires to be 1.
    /// </summary>
    private sealed record ChunkMapping(uint FirstChunk, uint SamplesPerChunk);
    /// <summary>
    /// One stts entry: Count consecutive samples that each last Delta ticks.
    /// </summary>
    private sealed record TimingRun(uint Count, uint Delta);
}
