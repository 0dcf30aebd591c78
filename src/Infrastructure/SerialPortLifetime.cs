/*
 * Closes an opened serial stream and then its port, collecting non-fatal failures from both steps
 * instead of stopping at the first. Expected disconnect-type failures are handed back to the
 * caller, and any other kind is raised together with the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MelriDor.Diagnostics;

namespace MelriDor.Infrastructure
{
    /// <summary>Releases a serial port without losing exchange-critical cleanup failures.</summary>
    internal static class SerialPortLifetime
    {
        internal static Exception[] Release(Stream openedStream, Action disposePort)
        {
            if (disposePort == null)
                throw new ArgumentNullException(nameof(disposePort));

            // Dispose must converge even if either stream's final flush cannot
            // complete or the USB device has already disappeared.
            var cleanupErrors = new List<Exception>(2);
            try
            {
                openedStream?.Dispose();
            }
            catch (Exception e) when (!FailurePolicy.IsFatal(e))
            {
                cleanupErrors.Add(e);
            }
            finally
            {
                // Runs in finally, so the port is disposed even when disposing the stream throws,
                // including a fatal exception that the filter above does not catch.
                try { disposePort(); }
                catch (Exception e) when (!FailurePolicy.IsFatal(e))
                {
                    cleanupErrors.Add(e);
                }
            }
            // A single error outside the four kinds in IsDeviceRemovalError throws an
            // AggregateException holding every collected error; otherwise the errors, possibly
            // none, are returned. Subclasses count too, so ObjectDisposedException passes as an
            // InvalidOperationException.
            foreach (Exception error in cleanupErrors)
            {
                if (!IsDeviceRemovalError(error))
                    throw new AggregateException(
                        "The serial port was not fully released.", cleanupErrors);
            }
            return cleanupErrors.ToArray();
        }

        private static bool IsDeviceRemovalError(Exception error)
        {
            return error is IOException || error is UnauthorizedAccessException ||
                error is InvalidOperationException || error is OperationCanceledException;
        }
    }
}
