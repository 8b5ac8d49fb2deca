using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace RC.Shared.Protocol;

/// <summary>Bounds unacknowledged screen updates by frame sequence.</summary>
public sealed class ScreenFrameWindow(int capacity = 2) {
    /// <summary>
    /// With the default capacity of 2, at most two frames can be in flight at once.
    /// </summary>
    private readonly int _capacity = capacity is >= 1 ? capacity :
        throw new ArgumentOutOfRangeException(nameof(capacity));
    private readonly object _gate = new();
    private readonly Dictionary<int, long> _pending = [];
    private TaskCompletionSource _changed = NewSignal();

    /// <summary>
    /// Continuations run asynchronously so waiters do not resume inside the lock held by Complete
    /// or Reset.
    /// </summary>
    private static TaskCompletionSource NewSignal() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    public async Task<bool> WaitAsync(TimeSpan timeout, CancellationToken token) {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(timeout);
        while (true) {
            TaskCompletionSource changed;
            lock (_gate) {
                // Only the caller's token raises; the linked timeout instead returns false at the
                // catch below.
                token.ThrowIfCancellationRequested();
                if (_pending.Count < _capacity) return true;
                // The current signal is captured under the lock, so a Complete that happens after
                // the check still wakes this waiter.
                changed = _changed;
            }
            try { await changed.Task.WaitAsync(deadline.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { return false; }
        }
    }

    public void Begin(int sequence) {
        lock (_gate) {
            // Sequence 0 is refused, and so is a duplicate, which would otherwise overwrite its
            // start time.
            if (sequence == 0 || _pending.Count >= _capacity || !_pending.TryAdd(sequence, Stopwatch.GetTimestamp()))
                throw new InvalidOperationException("Screen update window is full or sequence is invalid.");
        }
    }

    public bool Complete(int sequence) => Complete(sequence, out _);

    public bool Complete(int sequence, out TimeSpan elapsed) {
        lock (_gate) {
            elapsed = TimeSpan.Zero;
            // Unknown or already-completed sequences return false with elapsed left at zero.
            if (!_pending.Remove(sequence, out long started)) return false;
            elapsed = Stopwatch.GetElapsedTime(started);
            Signal();
            return true;
        }
    }

    public void Reset() { lock (_gate) { _pending.Clear(); Signal(); } }

    private void Signal() {
        // The signal is replaced before it is completed, so every waiter released re-checks
        // against a fresh one.
        TaskCompletionSource old = _changed;
        _changed = NewSignal();
        old.TrySetResult();
    }
}
