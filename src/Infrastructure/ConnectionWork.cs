/*
 * Runs connection work on the thread pool while holding a gate, which waits 15 seconds by default.
 * On a non-fatal failure or cancellation it runs the cleanup callback and rethrows, and the gate
 * is released only after it was acquired.
 */
using MelriDor.Diagnostics;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MelriDor.Infrastructure {
    internal static class ConnectionWork {
        internal static Task RunAsync(SemaphoreSlim gate, Action<CancellationToken> work, Action? cleanupOnFailure = null, CancellationToken cancellation = default,
            TimeSpan? lockTimeout = null) {
            if (gate is null) throw new ArgumentNullException(nameof(gate));
            if (work is null) throw new ArgumentNullException(nameof(work));
            return Task.Run(() => {
                if (!gate.Wait(lockTimeout ?? TimeSpan.FromSeconds(15), cancellation))
                    throw new TimeoutException("The serial port operation took too long to finish. A new connection is not permitted.");
                try {
                    // Cancellation after the work also counts as failure, so cleanup still runs.
                    cancellation.ThrowIfCancellationRequested();
                    work(cancellation);
                    cancellation.ThrowIfCancellationRequested();
                } catch (Exception ex) when (!FailurePolicy.IsFatal(ex)) {
                    // If cleanup also throws, both exceptions are wrapped together in one
                    // AggregateException.
                    try { cleanupOnFailure?.Invoke(); }
                    catch (Exception cleanup) when (!FailurePolicy.IsFatal(cleanup))
                    { throw new AggregateException("The connection attempt failed and its serial port was not fully released.", ex, cleanup); }
                    throw;
                } finally { gate.Release(); }
            }, cancellation);
        }
    }
}
