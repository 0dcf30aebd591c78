/*
 * Enforces a minimum silent interval between Modbus RTU exchanges on one serial link, measured
 * from the end of the previous exchange. Complete stamps that end time and, after a failed
 * exchange, sets a recovery delay derived from the response timeout. BeforeRequest then blocks
 * until the larger of the quiet gap and the recovery delay has passed. CalculateQuietMilliseconds
 * derives the gap from line settings, and the clock and wait are injectable.
 */
using System.Diagnostics;

namespace MelriDor.Infrastructure
{
    internal sealed class RtuRequestPacer
    {
        /// <summary>
        /// Bounds applied to the response timeout when it becomes the recovery delay.
        /// </summary>
        internal const int MinimumRecoveryMilliseconds = 20;
        internal const int MaximumRecoveryMilliseconds = 2000;

        /// <summary>
        /// Clock in raw ticks; _timestampFrequency gives ticks per second.
        /// </summary>
        private readonly Func<long> _timestamp;
        private readonly long _timestampFrequency;
        private readonly Action<int, CancellationToken> _wait;
        /// <summary>
        /// False until the first Complete, so the first request never waits.
        /// </summary>
        private bool _hasCompletedExchange;
        private long _completedAt;
        /// <summary>
        /// Zero after a success; otherwise the clamped timeout from the last failed exchange.
        /// </summary>
        private int _recoveryMilliseconds;

        internal RtuRequestPacer()
            : this(
                Stopwatch.GetTimestamp,
                Stopwatch.Frequency,
                WaitMilliseconds)
        {
        }

        internal RtuRequestPacer(
            Func<long> timestamp,
            long timestampFrequency,
            Action<int, CancellationToken> wait)
        {
            _timestamp = timestamp ?? throw new ArgumentNullException(nameof(timestamp));
            if (timestampFrequency <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(timestampFrequency));
            }
            _timestampFrequency = timestampFrequency;
            _wait = wait ?? throw new ArgumentNullException(nameof(wait));
        }

        /// <summary>
        /// True from a failed exchange until the next successful one.
        /// </summary>
        internal bool RequiresInputRecovery => _recoveryMilliseconds != 0;

        internal void BeforeRequest(int minimumQuietMilliseconds, CancellationToken token = default)
        {
            if (minimumQuietMilliseconds <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(minimumQuietMilliseconds));
            }
            token.ThrowIfCancellationRequested();
            if (!_hasCompletedExchange)
            {
                return;
            }

            // Example: with a quiet gap of 4 ms and a recovery delay of 1000 after a failure, the
            // next request waits until 1000 ms after the failed exchange ended.
            int delay = Math.Max(minimumQuietMilliseconds, _recoveryMilliseconds);
            while (true)
            {
                token.ThrowIfCancellationRequested();
                // Converts ticks to milliseconds: at 10,000,000 ticks per second, 25,000 ticks is
                // 2.5 ms, so with a 4 ms delay 1.5 remains and the wait is ceil(1.5) = 2. The loop
                // re-checks because a wait can end before the full delay has passed.
                double elapsed = (_timestamp() - _completedAt) * 1000.0 / _timestampFrequency;
                double remaining = delay - elapsed;
                if (remaining <= 0)
                {
                    return;
                }
                _wait((int)Math.Ceiling(remaining), token);
            }
        }

        internal void Complete(bool succeeded, int responseTimeoutMilliseconds)
        {
            _completedAt = _timestamp();
            _hasCompletedExchange = true;
            // Examples: a timeout of 5 gives 20, 5000 gives 2000, and any negative timeout
            // (SerialPort's infinite timeout is -1) gives 2000.
            _recoveryMilliseconds = succeeded ? 0 : checked(
                responseTimeoutMilliseconds < 0
                    ? MaximumRecoveryMilliseconds
                    : Math.Clamp(
                        responseTimeoutMilliseconds,
                        MinimumRecoveryMilliseconds,
                        MaximumRecoveryMilliseconds));
        }

        /// <summary>
        /// For 19200 baud or less, the gap is 3.5 character times, each character being start,
        /// data, parity and stop bits. Example: 9600 baud 8N1 gives 10 bits × 3.5 × 1000 / 9600 =
        /// 3.65, so 4 ms. Above 19200 the gap is fixed at 1.75, which rounds up to 2, and 2 is the
        /// floor in every case.
        /// </summary>
        internal static int CalculateQuietMilliseconds(
            int baudRate,
            int dataBits,
            bool hasParity,
            double stopBits)
        {
            if (baudRate <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(baudRate));
            }
            if (dataBits <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(dataBits));
            }
            if (!double.IsFinite(stopBits) || stopBits <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(stopBits));
            }

            double quietMilliseconds = baudRate > 19200
                ? 1.75
                : 3.5 * (1 + dataBits + (hasParity ? 1 : 0) + stopBits) * 1000.0 / baudRate;
            return Math.Max(2, checked((int)Math.Ceiling(quietMilliseconds)));
        }

        /// <summary>
        /// With a cancelable token, the wait handle returns early on cancellation and throws.
        /// Otherwise the thread simply sleeps; cancellation is checked again afterwards.
        /// </summary>
        internal static void WaitMilliseconds(int milliseconds, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (milliseconds <= 0)
            {
                return;
            }

            if (token.CanBeCanceled)
            {
                if (token.WaitHandle.WaitOne(milliseconds))
                {
                    token.ThrowIfCancellationRequested();
                }
            }
            else
            {
                Thread.Sleep(milliseconds);
            }
            token.ThrowIfCancellationRequested();
        }
    }
}
