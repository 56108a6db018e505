/*
 * Records an MP4 byte range and the result of rewriting a file's sample timing.
 */
using System.Buffers.Binary;

namespace OblaVo.CaptureHost;

public sealed record Mp4MediaRange(long Offset, long Length);

public sealed record Mp4TimingRewriteResult(
    int SampleCount,
    uint Timescale,
    ulong DurationTicks,
    long OriginalFileLength,
    long RewrittenFileLength,
    bool Rewritten = true)
{
    /// <summary>
    /// For example, 90000 ticks at a timescale of 30000 gives 3.0 seconds.
    /// </summary>
    public double DurationSeconds => DurationTicks / (double)Timescale;
}
