namespace RC.Shared.Protocol;

/// <summary>
/// Value-semantic delivery measurement for one encoded JPEG (or abandoned
/// frame observation). Times are supplied by the caller so the policy can be
/// tested deterministically without Stopwatch or wall-clock dependencies.
/// </summary>
/// <param name="Bytes">Encoded frame byte length; samples without a payload carry 0.</param>
/// <param name="PeakBufferedBytes">Largest buffered-amount observed in the send race.</param>
/// <param name="SendWaitMs">Local blocking time executing the SendAsync call.</param>
/// <param name="AckAfterSendMs">Elapsed time between SendAsync return and remote FrameAck.</param>
/// <param name="HasAdaptiveJpeg">Whether the frame was encoded with the adaptive JPEG quality.</param>
public readonly record struct ScreenDeliverySample(
    long Bytes,
    ulong PeakBufferedBytes,
    double SendWaitMs,
    double AckAfterSendMs,
    bool HasAdaptiveJpeg);

/// <summary>
/// Congestion-aware Screen JPEG quality controller.
///
/// This is sender-local scheduling state only. It changes neither protocol
/// messages nor authorization, and always returns a value in [45, 85].
/// </summary>
public sealed class AdaptiveJpegQuality
{
    public const int Minimum = 45;
    public const int Maximum = 85;

    private readonly object _gate = new();
    private int _quality = 70;
    private double _baselineAckMs = double.PositiveInfinity;
    private double _deliveryBytesPerMs;
    private ulong _previousQueueBytes;
    private int _healthySamples;
    private long _lastChangeMs;

    public int Quality { get { lock (_gate) return _quality; } }

    /// <summary>
    /// Applies a backlog-based reduction without mutating the controller.
    /// </summary>
    public int Select(ulong bufferedBytes)
    {
        lock (_gate)
        {
            var reduction = bufferedBytes >= 750_000 ? 10 : bufferedBytes >= 250_000 ? 5 : 0;
            return Math.Clamp(_quality - reduction, Minimum, Maximum);
        }
    }

    public void Observe(ScreenDeliverySample sample, long nowMs)
    {
        // Samples without an image payload or with invalid timings cannot
        // establish a sensible live-frame delivery-rate denominator.
        if (sample.Bytes <= 0 || !double.IsFinite(sample.AckAfterSendMs) || sample.AckAfterSendMs < 0 ||
            !double.IsFinite(sample.SendWaitMs) || sample.SendWaitMs < 0)
            return;

        lock (_gate)
        {
            _baselineAckMs = Math.Min(_baselineAckMs, sample.AckAfterSendMs);
            var growth = sample.AckAfterSendMs - _baselineAckMs;
            // Only a meaningful rise in buffered bytes counts as a growing backlog.
            var queueRose = sample.PeakBufferedBytes > _previousQueueBytes &&
                sample.PeakBufferedBytes - _previousQueueBytes >= 32 * 1024;
            _previousQueueBytes = sample.PeakBufferedBytes;

            // Frames without adaptive JPEG update the queue baseline but are
            // excluded from delivery-rate and JPEG-quality learning.
            if (!sample.HasAdaptiveJpeg) return;

            if (growth >= 5d && sample.Bytes >= 16 * 1024)
            {
                var observedRate = sample.Bytes / growth;
                _deliveryBytesPerMs = _deliveryBytesPerMs is 0
                    ? observedRate
                    : (_deliveryBytesPerMs * 0.8) + (observedRate * 0.2);
            }

            // Expected ack lateness is the image's byte transfer time at
            // the learned delivery rate.
            var expectedTransferMs = _deliveryBytesPerMs > 0
                ? sample.Bytes / _deliveryBytesPerMs
                : 0d;

            var congested = sample.PeakBufferedBytes >= 750_000 ||
                sample.SendWaitMs >= 40d;
            if (congested || sample.PeakBufferedBytes >= 250_000 || sample.SendWaitMs >= 12d ||
                (queueRose && sample.PeakBufferedBytes >= 64 * 1024 && growth >= 50d && expectedTransferMs >= 66d))
            {
                _quality = Math.Max(Minimum, _quality - (congested ? 10 : 5));
                _healthySamples = 0;
                _lastChangeMs = nowMs;
            }
            else if (sample.PeakBufferedBytes < 250_000 && sample.SendWaitMs < 4d && growth < 30d)
            {
                // Recover conservatively after a sustained healthy run and with
                // one cooldown to avoid ping-ponging around image-size changes.
                if (++_healthySamples >= 8 && nowMs - _lastChangeMs >= 1_000)
                {
                    _quality = Math.Min(Maximum, _quality + 2);
                    _healthySamples = 0;
                    _lastChangeMs = nowMs;
                }
            }
            else _healthySamples = 0;
        }
    }

    public void Reset()
    {
        lock (_gate)
        {
            _quality = 70;
            _baselineAckMs = double.PositiveInfinity;
            _deliveryBytesPerMs = 0;
            _previousQueueBytes = 0;
            _healthySamples = 0;
            _lastChangeMs = 0;
        }
    }
}
