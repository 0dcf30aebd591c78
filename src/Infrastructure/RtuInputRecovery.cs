/*
 * Clears stray serial input after a failed exchange and waits until the line is silent before the
 * next request. WaitForQuietInput polls the caller's byte-count and discard callbacks. It reads
 * time from the injected timestamp source and sleeps through the injected wait action. Each
 * discard restarts the quiet window, and an overall limit of the window plus 50 ms ends the wait
 * with an IOException.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace MelriDor.Infrastructure
{
    /// <summary>
    /// Protects an RS-485 request turnaround from late responses to aborted requests.
    /// </summary>
    internal sealed class RtuInputRecovery
    {
        private readonly Func<long> _timestamp;
        private readonly long _timestampFrequency;
        private readonly Action<int, CancellationToken> _wait;

        /// <summary>
        /// Binds Stopwatch.GetTimestamp, Stopwatch.Frequency and RtuRequestPacer.WaitMilliseconds.
        /// The other constructor accepts any clock whose ticks per second equal timestampFrequency.
        /// </summary>
        internal RtuInputRecovery() : this(
            Stopwatch.GetTimestamp,
            Stopwatch.Frequency,
            RtuRequestPacer.WaitMilliseconds)
        {
        }

        internal RtuInputRecovery(
            Func<long> timestamp,
            long timestampFrequency,
            Action<int, CancellationToken> wait)
        {
            _timestamp = timestamp ?? throw new ArgumentNullException(nameof(timestamp));
            if (timestampFrequency <= 0)
                throw new ArgumentOutOfRangeException(nameof(timestampFrequency));
            _timestampFrequency = timestampFrequency;
            _wait = wait ?? throw new ArgumentNullException(nameof(wait));
        }

        /// <summary>
        /// Waits for a continuous silence window, discarding input that arrives meanwhile.
        /// The timeout is monotonic; a continuously noisy or wedged line cannot block forever.
        /// </summary>
        internal void WaitForQuietInput(
            Func<int> availableByteCount,
            Action discardInput,
            int quietMilliseconds,
            CancellationToken token = default)
        {
            if (availableByteCount == null)
                throw new ArgumentNullException(nameof(availableByteCount));
            if (discardInput == null)
                throw new ArgumentNullException(nameof(discardInput));
            if (quietMilliseconds <= 0)
                throw new ArgumentOutOfRangeException(nameof(quietMilliseconds));
            token.ThrowIfCancellationRequested();

            long start = _timestamp();
            long quietSince = start;
            bool observedTraffic = false;
            // Overall limit in milliseconds: with quietMilliseconds 20, the call fails once 70 ms
            // have passed since start, however the traffic behaves.
            double limit = quietMilliseconds + 50d;
            while (true)
            {
                token.ThrowIfCancellationRequested();
                double elapsed = (_timestamp() - start) * 1000.0 / _timestampFrequency;
                if (elapsed >= limit)
                    throw new System.IO.IOException(
                        "The serial input did not become quiet after a failed Modbus exchange.");

                // Pending bytes are thrown away and restart the silence window. With a 20 ms
                // window, bytes seen at 5 ms mean the earliest return is near 25 ms.
                if (availableByteCount() > 0)
                {
                    discardInput();
                    quietSince = _timestamp();
                    observedTraffic = true;
                }
                else if (!observedTraffic)
                {
                    // If the first poll finds no bytes, the line counts as quiet at once and no
                    // wait happens. Once traffic has been seen, only a full silent window ends the
                    // loop.
                    return;
                }

                double silence = (_timestamp() - quietSince) * 1000.0 /
                                 _timestampFrequency;
                double remaining = quietMilliseconds - silence;
                if (remaining <= 0)
                    return;
                double deadline = limit - (_timestamp() - start) *
                                  1000.0 / _timestampFrequency;
                if (deadline <= 0)
                    throw new System.IO.IOException(
                        "The serial input did not become quiet after a failed Modbus exchange.");
                // Sleeps for the shorter of the rest of the window and the time left before the
                // limit. Rounding up to whole milliseconds keeps a fractional remainder from
                // becoming a zero-length wait.
                _wait((int)Math.Ceiling(Math.Min(remaining, deadline)),
                      token);
            }
        }
    }
}
