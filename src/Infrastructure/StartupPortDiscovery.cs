/*
 * Races a set of asynchronous probes against a timeout and yields the first non-null result. All
 * probes start at once and share one cancellation token. However the scan ends, the token is
 * cancelled and every probe is awaited before the method returns or rethrows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace MelriDor.Infrastructure
{
    /// <summary>
    /// Returns the first successful startup probe and cancels the others.
    ///
    /// Probes run concurrently, so the first useful Modbus answer is never
    /// hidden behind a slow failing port. When the timeout elapses before any
    /// probe succeeds, the operation returns null. In both cases the remaining
    /// probes are cancelled and awaited before returning.
    /// </summary>
    internal static class StartupPortDiscovery
    {
        internal static async Task<T> FindFirstAsync<T>(
            IEnumerable<Func<CancellationToken, Task<T>>> probes,
            TimeSpan timeout) where T : class
        {
            using CancellationTokenSource cancellation =
                new CancellationTokenSource();
            List<Task<T>> tasks = new List<Task<T>>();
            Exception scanError = null;
            T first = null;
            try
            {
                // Each probe delegate is invoked right away. An exception thrown here, or while
                // enumerating probes, takes the same catch path as a faulted probe.
                foreach (Func<CancellationToken, Task<T>> probe in probes)
                    tasks.Add(probe(cancellation.Token));

                var pending = new List<Task<T>>(tasks);
                // The timeout counts from after every probe has been started, not from the call
                // itself.
                Task delay = Task.Delay(timeout);
                while (pending.Count > 0)
                {
                    Task completed = await Task.WhenAny(
                        pending.Cast<Task>().Append(delay)).ConfigureAwait(false);
                    if (ReferenceEquals(completed, delay))
                        break;

                    var finished = (Task<T>)completed;
                    pending.Remove(finished);
                    T result = await finished.ConfigureAwait(false);
                    // A null result means that probe found nothing, so the loop keeps waiting on
                    // the others. With no probes at all the loop never runs and null is returned.
                    if (result != null)
                    {
                        first = result;
                        break;
                    }
                }
            }
            catch (Exception error)
            {
                // A faulted probe ends the scan at once, and its error is rethrown after cleanup
                // with its original stack trace.
                scanError = error;
            }
            finally
            {
                // Cancelling first lets still-running probes stop; their exceptions are then
                // ignored while waiting for them.
                cancellation.Cancel();
                try { await Task.WhenAll(tasks).ConfigureAwait(false); }
                catch (Exception) when (
                    cancellation.IsCancellationRequested)
                {
                    // Startup does not depend on abandoned probe shutdowns.
                }
            }
            if (scanError != null)
                ExceptionDispatchInfo.Capture(scanError).Throw();
            return first;
        }
    }
}
