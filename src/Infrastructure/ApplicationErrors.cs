/*
 * Routes application errors from the log to an on-screen report, or to standard error when no
 * report can be shown. Report and log notifications both feed Show, which queues records until
 * MarkReady, moves work onto the application's dispatcher, and lets Present reuse one open
 * ApplicationErrorWindow hosted inside the MainWindow. HandleUnexpected moves unhandled errors
 * onto the UI thread, suspends the main window and reports once. Overlapping or failed recoveries
 * end in ReportTerminating and Shutdown, and fatal errors end the process. Initialize must run
 * before anything can reach the screen; the pending queue and the single open panel are shared by
 * every path.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using MelriDor.Diagnostics;

namespace MelriDor.Infrastructure
{
    internal static class ApplicationErrors
    {
        /// <summary>
        /// Guards Pending and _ready together, so no record can slip in between MarkReady draining
        /// the queue and setting the flag.
        /// </summary>
        private static readonly object PendingGate = new();
        /// <summary>
        /// Holds records reported after Initialize but before MarkReady, capped at 100 by dropping
        /// the oldest.
        /// </summary>
        private static readonly Queue<ErrorRecord> Pending = new();
        /// <summary>
        /// Set once by Initialize; while it is null, Show never queues and every display path falls
        /// back to standard error.
        /// </summary>
        private static Application? _application;
        /// <summary>
        /// The one report panel currently open, so later records are added to it instead of opening
        /// another; cleared when that panel closes or fails to open.
        /// </summary>
        private static ApplicationErrorWindow? _panel;
        /// <summary>
        /// Is 1 while a recovery started by HandleUnexpected runs, so a second unexpected error
        /// during recovery shuts the application down instead of starting another recovery.
        /// </summary>
        private static int _handlingUnexpected;
        /// <summary>
        /// Per-thread reentrancy flag, so a failure raised while writing fallback text on the same
        /// thread cannot recurse into another fallback write.
        /// </summary>
        [ThreadStatic]
        private static bool _writingFallback;
        /// <summary>
        /// Lets only the first terminating report reach standard error; later ones are still
        /// written to the log.
        /// </summary>
        private static int _terminatingReported;
        private static bool _ready;

        /// <summary>
        /// Later calls are ignored even with a different application. Subscribing Show here routes
        /// log notifications into the same display path as Report.
        /// </summary>
        internal static void Initialize(Application application)
        {
            if (_application is not null)
            {
                return;
            }
            _application = application ?? throw new ArgumentNullException(nameof(application));
            ApplicationErrorLog.NotificationRequested += Show;
        }

        /// <summary>
        /// Flips Show from queuing to displaying. Queued records are shown in arrival order only
        /// after the lock is released, so presentation work never runs under PendingGate.
        /// </summary>
        internal static void MarkReady()
        {
            ErrorRecord[] ready;
            lock (PendingGate)
            {
                _ready = true;
                ready = Pending.ToArray();
                Pending.Clear();
            }

            foreach (ErrorRecord record in ready)
            {
                Show(record);
            }
        }

        /// <summary>
        /// Always writes the log record. ApplicationErrorWindow passes showDialog false for
        /// failures of its own buttons, so those are logged without opening another report.
        /// </summary>
        internal static ErrorRecord Report(Exception error, string context, bool showDialog = true)
        {
            ErrorRecord record = ApplicationErrorLog.Write(error, context);
            if (showDialog)
            {
                Show(record);
            }
            return record;
        }

        private static void Show(ErrorRecord record)
        {
            bool queued = false;
            lock (PendingGate)
            {
                // Example: if 150 errors arrive before MarkReady, all 150 go to standard error,
                // but only the last 100 stay queued for display.
                if (!_ready && _application is not null)
                {
                    if (Pending.Count == 100)
                    {
                        Pending.Dequeue();
                    }
                    Pending.Enqueue(record);
                    queued = true;
                }
            }
            if (queued)
            {
                WriteToStandardError(record, terminating: false);
                return;
            }

            Dispatcher? dispatcher = _application?.Dispatcher;
            // With no dispatcher, or one that is shutting down, no UI can show the record.
            if (dispatcher is null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                WriteToStandardError(record, terminating: false);
                return;
            }
            // On the UI thread the record is presented synchronously.
            if (dispatcher.CheckAccess())
            {
                Present(record);
                return;
            }
            try
            {
                // Send priority runs the report ahead of other queued dispatcher work. The
                // operation's task is observed so that a failed or canceled presentation still
                // produces output.
                DispatcherOperation presentation = dispatcher.BeginInvoke(DispatcherPriority.Send, () => Present(record));
                _ = ObservePresentationAsync(presentation.Task, record);
            }
            catch (Exception error) when (!FailurePolicy.IsFatal(error))
            {
                ReportPresentationFailure(error, "Scheduling the application error report", record);
            }
        }

        /// <summary>
        /// A canceled presentation prints the record, a non-fatal failure is reported together with
        /// the original, and a fatal one ends the process. ConfigureAwait(false) keeps this
        /// handling off the UI thread.
        /// </summary>
        private static async Task ObservePresentationAsync(Task presentation, ErrorRecord record)
        {
            try
            {
                await presentation.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                WriteToStandardError(record, terminating: false);
            }
            catch (Exception error) when (!FailurePolicy.IsFatal(error))
            {
                ReportPresentationFailure(error, "Presenting the application error report", record);
            }
            catch (Exception error)
            {
                TerminateFatal(error, "Fatal error while presenting the application error report");
            }
        }

        private static void Present(ErrorRecord record)
        {
            try
            {
                // Shows the panel only when the main window is a visible MainWindow; otherwise the
                // record goes to standard error.
                if (_application?.MainWindow is not MainWindow main || !main.IsVisible)
                {
                    WriteToStandardError(record, terminating: false);
                    return;
                }
                if (_panel is not null)
                {
                    _panel.Add(record);
                    return;
                }
                var panel = new ApplicationErrorWindow();
                _panel = panel;
                // Clears _panel only if it still points at this panel, so closing an old panel
                // cannot discard a newer one.
                panel.Closed += (sender, args) =>
                {
                    if (ReferenceEquals(_panel, panel))
                    {
                        _panel = null;
                    }
                };
                panel.Add(record);
                Task<bool?> presentation = main.ShowInlinePanelAsync(panel, panel.Title);
                if (presentation is null)
                {
                    throw new InvalidOperationException("The application error panel host returned no completion task.");
                }
                // A task that has already completed while the panel has no main window as owner is
                // taken to mean the panel was never hosted. The record is then printed, and the
                // next record opens a fresh panel.
                if (presentation.IsCompleted && !ReferenceEquals(panel.Owner, main))
                {
                    _panel = null;
                    WriteToStandardError(record, terminating: false);
                    return;
                }
                _ = ObservePanelAsync(panel, presentation, record);
            }
            catch (Exception error) when (!FailurePolicy.IsFatal(error))
            {
                // Forgetting the panel means the next record tries to open a new one instead of
                // adding to a panel that may not be shown.
                _panel = null;
                ReportPresentationFailure(error, "Opening the application error panel", record);
            }
        }

        /// <summary>
        /// Awaits without ConfigureAwait so the continuation resumes on the UI thread, where _panel
        /// is read and written. The finally block frees _panel once the hosted panel's task ends by
        /// any path.
        /// </summary>
        private static async Task ObservePanelAsync(ApplicationErrorWindow panel, Task<bool?> presentation, ErrorRecord record)
        {
            try
            {
                await presentation;
            }
            catch (OperationCanceledException)
            {
                WriteToStandardError(record, terminating: false);
            }
            catch (Exception error) when (!FailurePolicy.IsFatal(error))
            {
                ReportPresentationFailure(error, "Displaying the application error panel", record);
            }
            catch (Exception error)
            {
                TerminateFatal(error, "Fatal error while displaying the application error panel");
            }
            finally
            {
                if (ReferenceEquals(_panel, panel))
                {
                    _panel = null;
                }
            }
        }

        /// <summary>
        /// Logs the display failure as its own record, then prints both, so the original error's
        /// details still reach standard error.
        /// </summary>
        private static void ReportPresentationFailure(Exception error, string context, ErrorRecord original)
        {
            WriteToStandardError(ApplicationErrorLog.Write(error, context), terminating: false);
            WriteToStandardError(original, terminating: false);
        }

        /// <summary>
        /// Off the UI thread, the error is logged first so its details are saved even if
        /// dispatching fails. The call then re-enters itself on the UI thread, and this record is
        /// what the fallback paths print.
        /// </summary>
        internal static void HandleUnexpected(Exception error, string context)
        {
            Dispatcher? dispatcher = _application?.Dispatcher;
            if (dispatcher is null || dispatcher.HasShutdownStarted)
            {
                ReportTerminating(error, context);
                return;
            }
            if (!dispatcher.CheckAccess())
            {
                ErrorRecord record = ApplicationErrorLog.Write(error, context);
                try
                {
                    DispatcherOperation presentation = dispatcher.BeginInvoke(() => HandleUnexpected(error, context));
                    _ = ObservePresentationAsync(presentation.Task, record);
                }
                catch (Exception scheduleError) when (!FailurePolicy.IsFatal(scheduleError))
                {
                    // Scheduling failed: prints that failure, then the original as terminating.
                    // ReportTerminating prints only if no terminating report has been printed yet.
                    WriteToStandardError(ApplicationErrorLog.Write(scheduleError, "Scheduling recovery after an unexpected application error"), terminating: true);
                    ReportTerminating(error, context);
                }
                return;
            }
            // Only one recovery can run at a time. A second error while the flag is set is
            // reported as terminating, and the application shuts down with exit code -1.
            if (Interlocked.CompareExchange(ref _handlingUnexpected, 1, 0) != 0)
            {
                ReportTerminating(error, context + "; another error occurred during recovery");
                _application!.Shutdown(-1);
                return;
            }
            _ = HandleUnexpectedAsync(error, context);
        }

        /// <summary>
        /// Suspension is started before Report so that communication is already being disabled when
        /// the report appears; its completion is awaited afterwards. The finally block clears the
        /// flag, so after a completed recovery a later error starts a new one.
        /// </summary>
        private static async Task HandleUnexpectedAsync(Exception error, string context)
        {
            try
            {
                if (_application!.MainWindow is not MainWindow main)
                {
                    ReportTerminating(error, context);
                    _application.Shutdown(-1);
                    return;
                }
                Task suspension = main.SuspendForApplicationErrorAsync();
                Report(error, context + " — Communication and commands are disabled. Restart the application. Motor stop has not been confirmed.");
                await suspension;
            }
            catch (Exception recoveryError) when (!FailurePolicy.IsFatal(recoveryError))
            {
                ReportTerminating(
                    recoveryError,
                    "Application error recovery could not complete. The application will close. Motor stop has not been confirmed.");
                _application!.Shutdown(-1);
            }
            catch (Exception fatalError)
            {
                TerminateFatal(fatalError, "Fatal error during application recovery");
            }
            finally
            {
                Interlocked.Exchange(ref _handlingUnexpected, 0);
            }
        }

        /// <summary>
        /// Environment.Exit sits in finally, so the process exits with -1 even if reporting throws.
        /// </summary>
        internal static void TerminateFatal(Exception error, string context)
        {
            try
            {
                ReportTerminating(error, context);
            }
            finally
            {
                global::System.Environment.Exit(-1);
            }
        }

        /// <summary>
        /// Every call writes a log record, but only the first call in the process prints to
        /// standard error.
        /// </summary>
        internal static void ReportTerminating(Exception error, string context)
        {
            ErrorRecord record = ApplicationErrorLog.Write(error, context);
            if (Interlocked.Exchange(ref _terminatingReported, 1) != 0)
            {
                return;
            }
            WriteToStandardError(record, terminating: true);
        }

        /// <summary>
        /// Last-resort output. When the log could not be saved, the full details are printed
        /// because they would otherwise be lost; exceptions while writing are swallowed because no
        /// further fallback exists.
        /// </summary>
        private static void WriteToStandardError(ErrorRecord record, bool terminating)
        {
            if (_writingFallback)
            {
                return;
            }
            _writingFallback = true;
            try
            {
                string diagnostic = (terminating
                    ? "The application cannot continue. Motor stop has not been confirmed.\n\n"
                    : "An application operation failed.\n\n")
                    + record.Context + "\n"
                    + record.Summary + "\n\n"
                    + "Error ID: " + record.Id
                    + (record.Persisted
                    ? "\nLog: " + record.LogPath
                    : "\nThe log could not be saved. Preserve the error details below.\n" + record.Details);
                Console.Error.WriteLine(diagnostic);
            }
            catch (Exception)
            {
            }
            finally
            {
                _writingFallback = false;
            }
        }
    }
}
