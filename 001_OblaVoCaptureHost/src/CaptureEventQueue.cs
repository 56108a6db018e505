/*
 * Buffers capture events between producers and a single async reader. Ordinary events queue in
 * arrival order, while preview frames share one slot where a newer frame replaces an unread one,
 * so a slow reader only ever sees the latest preview. A semaphore counts wake-ups. Queued events
 * are always served before the preview. Complete stops new events; the reader drains what remains
 * and then gets null.
 */
using System.Collections.Concurrent;
using OblaVo.Capture.Contracts;

namespace OblaVo.CaptureHost;

internal sealed class CaptureEventQueue : IDisposable
{
    private readonly ConcurrentQueue<CaptureEvent> _priorityEvents = new();
    private readonly SemaphoreSlim _available = new(0);
    /// <summary>
    /// Holds at most one unread preview frame; it is swapped atomically by Publish and
    /// DequeueAsync.
    /// </summary>
    private PreviewFrameEvent? _latestPreview;
    private int _completed;

    public void Publish(CaptureEvent captureEvent)
    {
        ArgumentNullException.ThrowIfNull(captureEvent);
        if (Volatile.Read(ref _completed) != 0)
        {
            return;
        }
        // A permit is added only when the slot was empty, because a replaced frame's permit is
        // still unused and will deliver the newer frame.
        if (captureEvent is PreviewFrameEvent preview)
        {
            if (Interlocked.Exchange(ref _latestPreview, preview) is null)
            {
                Signal();
            }

            return;
        }
        _priorityEvents.Enqueue(captureEvent);
        Signal();
    }

    public async ValueTask<CaptureEvent?> DequeueAsync(CancellationToken cancellationToken)
    {
        do
        {
            await _available.WaitAsync(cancellationToken).ConfigureAwait(false);
            // A wake-up can find nothing to return, such as the one Complete adds. The loop then
            // waits again until completion is set.
            if (_priorityEvents.TryDequeue(out var priority))
            {
                return priority;
            }
            if (Interlocked.Exchange(ref _latestPreview, null) is { } preview)
            {
                return preview;
            }
        }
        while (Volatile.Read(ref _completed) == 0);
        return null;
    }

    public void Complete()
    {
        if (Interlocked.Exchange(ref _completed, 1) == 0)
        {
            Signal();
        }
    }

    public void Dispose()
    {
        Complete();
        _available.Dispose();
    }

    /// <summary>
    /// Releases one permit. Exceptions from a full or disposed semaphore are ignored, so late
    /// Publish or Complete calls after Dispose do not throw.
    /// </summary>
    private void Signal()
    {
        try
        {
            _available.Release();
        }
        catch (SemaphoreFullException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }
}
