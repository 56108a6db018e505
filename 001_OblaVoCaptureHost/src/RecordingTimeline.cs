namespace OblaVo.CaptureHost;

/// <summary>
/// One duration per recorded frame, in Timescale ticks per second; DurationTicks is their sum.
/// </summary>
public sealed record RecordingTimeline(uint Timescale, IReadOnlyList<uint> SampleDurations, ulong DurationTicks);

public static class RecordingTimelineBuilder
{
    public const uint Timescale = 90_000;

    /// <summary>
    /// Turns the Stopwatch timestamp of each frame into frame durations; the last frame lasts until
    /// endTimestamp. Positions are rounded from the first frame, so rounding never accumulates:
    /// frames at 0, 1/30 and 2/30 s ending at 3/30 s give 3000 ticks each. Timestamps must
    /// increase and end after the last frame.
    /// </summary>
    public static RecordingTimeline Build(IReadOnlyList<long> frameTimestamps, long endTimestamp, long timestampFrequency)
    {
        ArgumentNullException.ThrowIfNull(frameTimestamps);
        if (frameTimestamps.Count == 0)
            throw new ArgumentException("Nenhum quadro gravado.", nameof(frameTimestamps));
        if (timestampFrequency <= 0)
            throw new ArgumentOutOfRangeException(nameof(timestampFrequency));

        long first = frameTimestamps[0];
        var durations = new uint[frameTimestamps.Count];
        ulong previous = 0;
        ulong total = 0;
        for (int i = 0; i < durations.Length; i++)
        {
            long next = i + 1 < durations.Length ? frameTimestamps[i + 1] : endTimestamp;
            long current = frameTimestamps[i];
            if (next <= current)
                throw new ArgumentException("Os instantes dos quadros devem ser crescentes.", nameof(frameTimestamps));
            ulong position = (ulong)Math.Round((double)(next - first) * Timescale / timestampFrequency, MidpointRounding.AwayFromZero);
            // A gap shorter than half a tick still keeps one tick, so no sample has zero duration.
            ulong duration = Math.Max(1, position > previous ? position - previous : 0);
            if (duration > uint.MaxValue)
                throw new ArgumentException("Intervalo entre quadros longo demais.", nameof(frameTimestamps));
            durations[i] = (uint)duration;
            total += duration;
            previous = Math.Max(previous + duration, position);
        }
        return new RecordingTimeline(Timescale, durations, total);
    }
}
