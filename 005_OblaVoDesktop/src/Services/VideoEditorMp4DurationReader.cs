/*
 * Finds a duration for an MP4-style file by walking its ISO base media box tree, without decoding
 * any media. TryReadDuration opens the file for shared reading and lists the top-level boxes with
 * ReadChildren. It then descends moov → trak → mdia and returns the first track whose hdlr type is
 * "vide" and whose mdhd yields a duration, falling back to the movie-wide mvhd when no track does.
 * Every helper sets the one stream's Position itself before reading. Malformed structure raises
 * InvalidDataException or EndOfStreamException, which the outer catch turns into null.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace OblaVo.Desktop.Services;

internal static class VideoEditorMp4DurationReader
{
    public static TimeSpan? TryReadDuration(string path)
    {
        try
        {
            // Sharing read, write and delete lets the duration be read while another process still
            // has the file open for writing or moving.
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            // Non-seekable streams are rejected because every helper repositions the stream;
            // anything under 32 bytes is treated as unusable.
            if (!file.CanSeek || file.Length < 32)
            {
                return null;
            }

            var topLevel = ReadChildren(file, 0, file.Length);
            var moov = topLevel.FirstOrDefault(atom => atom.Type == "moov");
            if (moov is null)
            {
                return null;
            }

            var movieAtoms = ReadChildren(file, moov.PayloadStart, moov.End);
            foreach (var track in movieAtoms.Where(atom => atom.Type == "trak"))
            {
                var media = ReadChildren(file, track.PayloadStart, track.End).FirstOrDefault(atom => atom.Type == "mdia");
                if (media is null)
                {
                    continue;
                }

                var mediaAtoms = ReadChildren(file, media.PayloadStart, media.End);
                var handler = mediaAtoms.FirstOrDefault(atom => atom.Type == "hdlr");
                // The handler payload needs 12 bytes: 4 for version and flags, 4 pre-defined, then
                // the 4-character handler type read below.
                if (handler is null || handler.End - handler.PayloadStart < 12)
                {
                    continue;
                }

                // Skips version/flags and the pre-defined field to land on the handler type.
                file.Position = handler.PayloadStart + 8;
                if (ReadTag(file) != "vide")
                {
                    continue;
                }

                var mediaHeader = mediaAtoms.FirstOrDefault(atom => atom.Type == "mdhd");
                // A video track with a missing or unusable mdhd does not end the search; the next
                // trak is tried, then mvhd.
                var videoDuration = mediaHeader is null ? null : TryReadMediaHeaderDuration(file, mediaHeader);
                if (videoDuration is not null)
                {
                    return videoDuration;
                }
            }

            // Fallback for files where no video track gives a duration, such as audio-only files.
            var movieHeader = movieAtoms.FirstOrDefault(atom => atom.Type == "mvhd");
            return movieHeader is null ? null : TryReadMovieHeaderDuration(file, movieHeader);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            // EndOfStreamException from a truncated read derives from IOException, so it also ends
            // here.
            return null;
        }
    }

    /// <summary>
    /// Version 0 stores 32-bit creation and modification times, so the timescale sits at byte 12
    /// and 24 bytes are needed. Version 1 stores them as 64-bit, so the timescale sits at byte 20
    /// and 36 bytes are needed for the 64-bit duration. Any other version gives null.
    /// </summary>
    private static TimeSpan? TryReadMediaHeaderDuration(Stream file, Atom atom)
    {
        if (atom.End - atom.PayloadStart < 24)
        {
            return null;
        }

        file.Position = atom.PayloadStart;
        var version = file.ReadByte();
        if (version is not (0 or 1))
        {
            return null;
        }

        var minimumSize = version == 0 ? 24 : 36;
        if (atom.End - atom.PayloadStart < minimumSize)
        {
            return null;
        }

        file.Position = atom.PayloadStart + (version == 0 ? 12 : 20);
        return ReadScaledDuration(file, version == 0);
    }

    /// <summary>
    /// mvhd starts with the same version, flags, times, timescale and duration layout as mdhd, so
    /// the same offsets and minimum sizes apply.
    /// </summary>
    private static TimeSpan? TryReadMovieHeaderDuration(Stream file, Atom atom)
    {
        if (atom.End - atom.PayloadStart < 24)
        {
            return null;
        }

        file.Position = atom.PayloadStart;
        var version = file.ReadByte();
        if (version is not (0 or 1))
        {
            return null;
        }

        var minimumSize = version == 0 ? 24 : 36;
        if (atom.End - atom.PayloadStart < minimumSize)
        {
            return null;
        }

        file.Position = atom.PayloadStart + (version == 0 ? 12 : 20);
        return ReadScaledDuration(file, version == 0);
    }

    /// <summary>
    /// Expects the stream to be at the timescale field. Seconds are duration divided by timescale:
    /// timescale 1000 and duration 90500 give 90.5 s. Zero in either field gives null, as does a
    /// result too large for TimeSpan.
    /// </summary>
    private static TimeSpan? ReadScaledDuration(Stream file, bool versionZero)
    {
        var timeScale = ReadUInt32(file);
        var duration = versionZero ? ReadUInt32(file) : ReadUInt64(file);
        if (timeScale == 0 || duration == 0)
        {
            return null;
        }

        var seconds = duration / (double)timeScale;
        return seconds >= TimeSpan.MaxValue.TotalSeconds ? null : TimeSpan.FromSeconds(seconds);
    }

    /// <summary>
    /// Lists boxes laid end to end between start and end, recording each payload start (after an 8-
    /// or 16-byte header) and exclusive end. A size of 1 means a 64-bit size follows the type, and
    /// a size of 0 means the box runs to the end of the container. A trailing remainder under 8
    /// bytes is ignored. A box smaller than its own header or overrunning its parent throws, as
    /// does more than 100,000 boxes.
    /// </summary>
    private static List<Atom> ReadChildren(Stream file, long start, long end)
    {
        if (start < 0 || end < start || end > file.Length)
        {
            throw new InvalidDataException("Limites inválidos do contêiner MP4.");
        }

        var atoms = new List<Atom>();
        var offset = start;
        while (offset < end)
        {
            if (end - offset < 8)
            {
                break;
            }

            file.Position = offset;
            var size32 = ReadUInt32(file);
            var type = ReadTag(file);
            var headerSize = 8L;
            var size = (ulong)size32;
            if (size32 == 1)
            {
                if (end - offset < 16)
                {
                    throw new InvalidDataException("Átomo MP4 estendido truncado.");
                }

                size = ReadUInt64(file);
                headerSize = 16;
            }
            else if (size32 == 0)
            {
                size = (ulong)(end - offset);
            }

            if (size < (ulong)headerSize || size > (ulong)(end - offset))
            {
                throw new InvalidDataException("Átomo MP4 excede o contêiner pai.");
            }

            var atomEnd = checked(offset + (long)size);
            atoms.Add(new Atom(type, offset + headerSize, atomEnd));
            // Size is at least the header size, so offset always advances and the loop ends.
            offset = atomEnd;
            if (atoms.Count > 100_000)
            {
                throw new InvalidDataException("MP4 contém átomos demais.");
            }
        }

        return atoms;
    }

    /// <summary>
    /// Big-endian read, most significant byte first, as box fields are stored; end of stream throws
    /// rather than returning a partial value.
    /// </summary>
    private static uint ReadUInt32(Stream file)
    {
        uint value = 0;
        for (var index = 0; index < 4; index++)
        {
            var next = file.ReadByte();
            if (next < 0)
            {
                throw new EndOfStreamException();
            }

            value = (value << 8) | (byte)next;
        }

        return value;
    }

    /// <summary>
    /// C# evaluates operands left to right, so the first four bytes become the high half.
    /// </summary>
    private static ulong ReadUInt64(Stream file) => ((ulong)ReadUInt32(file) << 32) | ReadUInt32(file);

    /// <summary>
    /// Reads a four-character box or handler type as ASCII.
    /// </summary>
    private static string ReadTag(Stream file)
    {
        Span<byte> buffer = stackalloc byte[4];
        for (var index = 0; index < buffer.Length; index++)
        {
            var next = file.ReadByte();
            if (next < 0)
            {
                throw new EndOfStreamException();
            }

            buffer[index] = (byte)next;
        }

        return Encoding.ASCII.GetString(buffer);
    }

    /// <summary>
    /// Offsets are absolute positions in the stream; End is exclusive.
    /// </summary>
    private sealed record Atom(string Type, long PayloadStart, long End);
}
