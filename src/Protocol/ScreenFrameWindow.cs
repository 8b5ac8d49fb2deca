/*
 * Limits how many screen updates may be outstanding at once. A sender waits for room, registers
 * each sequence with its start timestamp, and completes it later to learn the elapsed time. Every
 * change replaces a shared completion signal, waking waiters to recheck the count.
 */
using System.Diagnostics;

namespace RC.Shared.Protocol;

public sealed class ScreenFrameWindow(int capacity = 2)
{
    /// <summary>
    /// Capacity below 1 throws, since WaitAsync could then never return true.
    /// </summary>
    private readonly int _capacity = capacity < 1 ? throw new ArgumentOutOfRangeException(nameof(capacity)) : capacity;
    private readonly object _gate = new();
    private readonly Dictionary<int, long> _pending = [];
    private TaskCompletionSource _changed = NewSignal();

    private static TaskCompletionSource NewSignal() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    public async Task<bool> WaitAsync(TimeSpan timeout, CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(timeout);
        for (; ; )
        {
            Task signal;
            lock (_gate)
            {
                token.ThrowIfCancellationRequested();
                if (_pending.Count < _capacity) return true;
                signal = _changed.Task;
            }
            // Timeout cancels only the linked token, giving false; caller cancellation rethrows.
            try { await signal.WaitAsync(deadline.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { return false; }
        }
    }

    public void Begin(int sequence)
    {
        lock (_gate)
        {
            // Sequence 0, duplicates and a full window all throw.
            if (sequence == 0 || _pending.Count >= _capacity || !_pending.TryAdd(sequence, Stopwatch.GetTimestamp()))
                throw new InvalidOperationException("Screen update window is full or sequence is invalid.");
        }
    }

    public bool Complete(int sequence) => Complete(sequence, out _);

    public bool Complete(int sequence, out TimeSpan elapsed)
    {
        lock (_gate)
        {
            elapsed = TimeSpan.Zero;
            if (!_pending.Remove(sequence, out var started)) return false;
            elapsed = Stopwatch.GetElapsedTime(started);
            Signal();
            return true;
        }
    }

    public void Reset()
    {
        lock (_gate) { _pending.Clear(); Signal(); }
    }

    /// <summary>
    /// Swapping before completing makes woken waiters pick up the fresh unset task, and
    /// asynchronous continuations keep them from running inside the lock.
    /// </summary>
    private void Signal() { var previous = _changed; _changed = NewSignal(); previous.TrySetResult(); }
}
