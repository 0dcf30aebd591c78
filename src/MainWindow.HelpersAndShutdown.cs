/*
 * Declares the main window's helper types and its language-change, shutdown and disconnect flows.
 * The helpers include per-drive state holders, serial probe settings, a serial error counter and
 * navigation items. A language change shows an inline panel, then applies the chosen language on
 * the UI thread and saves it if asked. Shutdown sets `_closing`, stops communication, waits for
 * connect, disconnect and command work to drain, and always stops CSV recordings before rethrowing
 * any cleanup failure. Disconnect cancels pending work and releases the port under `_modbusLock`,
 * with a 15-second limit.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MelriDor.Charts;
using MelriDor.Configuration;
using MelriDor.Diagnostics;
using MelriDor.Fleet;
using MelriDor.Infrastructure;
using MelriDor.Localization;
using MelriDor.Recording;
using Microsoft.Win32;
using NModbus;
using OxyPlot;
using OxyPlot.Annotations;

namespace MelriDor
{
    public partial class MainWindow
    {
        /// <summary>
        /// Fixed English titles for the signal scope, one per signal, with the unit in brackets.
        /// </summary>
        private static readonly string[] SignalScopeEnglishTitles =
        [
            "Vq (V)", "Vd (V)", "Iq (A)", "Id (A)",
            "Output (V)", "Current (A)", "DC bus (V)", "Frequency (Hz)"
        ];

        /// <summary>
        /// With the four formats below, these six rates make 24 rate-and-format pairings.
        /// </summary>
        private static readonly int[] StartupProbeBaudRates = [9600, 14400, 19200, 38400, 57600, 115200];

        /// <summary>
        /// Parity and stop-bit pairs for probing: none/one, none/two, even/one and odd/one.
        /// </summary>
        private static readonly SerialProbeFormat[] StartupProbeFormats =
        [
            new(Parity.None, StopBits.One),
            new(Parity.None, StopBits.Two),
            new(Parity.Even, StopBits.One),
            new(Parity.Odd, StopBits.One)
        ];

        /// <summary>
        /// Only plain mutable fields with no locking of its own, so any sharing between threads
        /// needs an outside lock.
        /// </summary>
        private sealed class ConfigurableDriveState
        {
            public int Generation;
            public DateTimeOffset SampledAt;
            public DateTimeOffset RetryAfter;
            public ConfigurablePmsmSettings? Settings;
            public ConfigurableControlAlgorithm? VerifiedAlgorithm;
            public ushort? VerifiedMotor;
            public IReadOnlyList<ConfigurablePmsmMotor>? Motors;
            public bool Unsupported;
            public string? Message;
            public ConfigurableControlAlgorithm? DraftAlgorithm;
            public ushort? DraftMotor;
            public bool Dirty;
        }

        private sealed class PmsmReadState
        {
            public int Generation;
            public PmsmSettings Settings;
        }

        private sealed class PmsmProbeState
        {
            public int Generation;
            public int Attempts;
            public DateTimeOffset RetryAfter;
            public bool Unsupported;
            public string? Message;
        }

        /// <summary>
        /// Defaults give a chart X window of 0 to 100 and Y of -400 to 400; the CSV interval is
        /// kept as text ("1000"). `Name` and `History` start as null and must be assigned before
        /// use.
        /// </summary>
        private sealed class DriveDetailSession
        {
            public byte Address;
            public string Name = null!;
            public TabItem? Tab;
            public DriveChartHistory History = null!;
            public McuVariable[] Variables = Array.Empty<McuVariable>();
            public int VariableRevision;
            public int VariableCursor;
            public double Knob = 50;
            public bool Following = true;
            public double XMinimum;
            public double XMaximum = 100;
            /// <summary>
            /// Ordinal comparison makes keys case-sensitive, so "Iq" and "iq" are separate entries.
            /// </summary>
            public readonly Dictionary<string, (float Value, DateTimeOffset At)> LatestValues = new(StringComparer.Ordinal);
            public double YMinimum = -400;
            public double YMaximum = 400;
            public int? LastFault;
            public MelriDor.Fleet.DriveTelemetry? LastSample;
            public TimeSpan ObservedOperationTime;
            public bool? AcknowledgedRunCommand;
            public bool HadGap;
            public string LastCommunication = "OFFLINE";
            public string CsvPath = string.Empty;
            public string CsvInterval = "1000";
            public bool CsvOverwriteApproved;
            public bool CsvStopping;
            public bool CsvErrorShown;
            public DriveCsvLogSession? Csv;
        }

        /// <summary>
        /// Subscribes to the port's error event on construction and keeps a running error total
        /// plus per-exchange error flags; `Detach` must be called before the port is dropped, or
        /// the handler stays attached.
        /// </summary>
        private sealed class SerialErrorObservation
        {
            private readonly SerialPort _port;
            private long _count;
            private int _flags;

            internal SerialErrorObservation(SerialPort port)
            {
                _port = port;
                _port.ErrorReceived += OnErrorReceived;
            }

            internal long Count => Interlocked.Read(ref _count);

            /// <summary>
            /// Clears the flags and returns the running total as a baseline; if this returns 3 and
            /// `Count` later reads 4, one error arrived during the exchange.
            /// </summary>
            internal long BeginExchange()
            {
                Interlocked.Exchange(ref _flags, 0);
                return Count;
            }

            /// <summary>
            /// Reads and clears in one atomic step, so a bit set between a separate read and reset
            /// cannot be lost.
            /// </summary>
            internal int TakeFlags() => Interlocked.Exchange(ref _flags, 0);

            internal void Detach() => _port.ErrorReceived -= OnErrorReceived;

            private void OnErrorReceived(object sender, SerialErrorReceivedEventArgs args)
            {
                Interlocked.Increment(ref _count);
                // `SerialPort` raises this on a secondary thread, hence the Interlocked calls;
                // OR-ing merges distinct `SerialError` bits, e.g. Frame (8) then RXParity (4)
                // leaves 12.
                Interlocked.Or(ref _flags, (int)args.EventType);
            }
        }

        private sealed class DriveCommandTarget
        {
            public byte Address;
            public int Generation;
            public DriveModbusRtuClient Client = null!;
            public CancellationToken Cancellation;
        }

        /// <summary>
        /// `Title` and `Description` are translated on each read, so a language change shows on the
        /// next read. The icon and brush are built once and frozen, which makes them read-only and
        /// usable from any thread.
        /// </summary>
        public sealed class WorkspaceNavigationItem
        {
            private readonly string _title;
            private readonly string _description;

            public string Key { get; }
            public string Title => UiLocalization.T(_title);
            public string Description => UiLocalization.T(_description);
            public Geometry Icon { get; }
            public Brush Accent { get; }

            public WorkspaceNavigationItem(string key, string title, string description, string path, string color)
            {
                Key = key;
                _title = title;
                _description = description;
                // `Geometry.Parse` throws on malformed path data, so a bad path makes construction
                // fail.
                Icon = Geometry.Parse(path);
                Icon.Freeze();
                // The string may be a named colour or a "#" hex value; an unrecognised one throws
                // here.
                Accent = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
                Accent.Freeze();
            }
        }

        private sealed class InlineFileSelection
        {
            public string Path { get; }
            public bool OverwriteApproved { get; }

            public InlineFileSelection(string path, bool approved)
            {
                Path = path;
                OverwriteApproved = approved;
            }
        }

        private sealed class ConnectionSettings
        {
            internal string PortName = null!;
            internal bool AutoBaud;
            internal int BaudRate;
            internal int DataBits;
            internal Parity Parity;
            internal StopBits StopBits;
            internal byte SlaveAddress;
            internal int ResponseTimeoutMilliseconds;
            internal int MinimumRequestGapMilliseconds;
        }

        private sealed class SerialProbeFormat
        {
            public SerialProbeFormat(Parity parity, StopBits stopBits)
            {
                Parity = parity;
                StopBits = stopBits;
            }

            public Parity Parity { get; }
            public StopBits StopBits { get; }
        }

        private sealed class SerialPortProbeResult
        {
            public string PortName { get; set; } = null!;
            public int BaudRate { get; set; }
            public Parity Parity { get; set; }
            public StopBits StopBits { get; set; }
        }

        /// <summary>
        /// Returns true only when the panel was accepted and the language was applied while the
        /// window was neither closing nor faulted; `_languageChoice` is cleared on every exit.
        /// </summary>
        private async Task<bool> ChangeLanguageAsync(bool persistSelection)
        {
            try
            {
                LanguageSelectionPanel panel = new(UiLocalization.CurrentLanguage);
                // ConfigureAwait(false) may resume off the UI thread, which is why the rest hops
                // back through the dispatcher.
                bool? accepted = await ShowInlinePanelAsync(panel, panel.Title).ConfigureAwait(false);
                if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                    return false;
                try
                {
                    return await Dispatcher.InvokeAsync(delegate
                    {
                        // These checks run on the UI thread after the panel closes, so a close
                        // that started while the panel was open is seen here.
                        if (accepted != true || _closing || IsApplicationFaulted)
                            return false;
                        UiLocalization.SetLanguage(panel.SelectedLanguage);
                        if (persistSelection)
                        {
                            AppPreferences.Current.LanguageCode = TextCatalog.LanguageCode(panel.SelectedLanguage);
                            // A save failure is reported but does not undo the change; the method
                            // still returns true.
                            try { AppPreferences.Current.Save(); }
                            catch (Exception ex) when (!FailurePolicy.IsFatal(ex))
                            {
                                ApplicationErrors.Report(ex, "Saving the interface language");
                                ShowNotice("The language changed, but the preference could not be saved.", "Language preference");
                            }
                        }
                        return true;
                    });
                }
                catch (OperationCanceledException) when (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                {
                    return false;
                }
            }
            finally
            {
                // The field is set directly when already on the UI thread, or when the dispatcher
                // is stopping and can no longer run queued work.
                if (Dispatcher.CheckAccess() || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                {
                    _languageChoice = null;
                }
                else
                {
                    try
                    {
                        await Dispatcher.InvokeAsync(() => { _languageChoice = null; });
                    }
                    catch (OperationCanceledException) when (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                    {
                        _languageChoice = null;
                    }
                }
            }
        }

        private async Task ShutdownCommunicationAsync()
        {
            // Set first so the language flow and `DisconnectAsync` see the window as closing from
            // here on.
            _closing = true;
            CancelSessionAuthorization();
            DismissInlinePanels();
            IsEnabled = false;
            _fleetFreshnessTimer?.Stop();
            StopTimer();
            UpdateFleetCommandAvailability();
            SavePersistedVariableSelection();
            Exception? cleanupFailure = null;
            try
            {
                await Stop_CommunicationAsync();
                Stopwatch drain = Stopwatch.StartNew();
                // Polls every 25 ms for up to 15 seconds, about 600 checks, before giving up with
                // a timeout.
                while (_connecting || DisconnectInProgress || _driveCommandBusy)
                {
                    if (drain.Elapsed > TimeSpan.FromSeconds(15))
                        throw new TimeoutException("The current operation took too long to finish; application close did not complete.");
                    await Task.Delay(25);
                }
                // A still-running cleanup task or a remaining port object means the port was not
                // released.
                if (_serialCleanupWork?.IsCompleted == false || _port is not null)
                    throw new InvalidOperationException("The serial port has not been released; application close did not complete.");
            }
            catch (Exception ex)
            {
                cleanupFailure = ex;
            }
            // Runs even after a failure, so recordings are stopped before the failure is rethrown.
            await StopAllCsvRecordingsAsync();
            if (cleanupFailure is not null)
                ExceptionDispatchInfo.Capture(cleanupFailure).Throw();

            // The field is cleared before closing, so the window is closed only through this local
            // reference.
            Warning? closing = _warningWindow;
            _warningWindow = null;
            closing?.CloseForShutdown();
            Variable.WarningWindow_Show = false;
        }
        /// <summary>
        /// Cancels connection work and releases the serial port. When the window is closing, a
        /// failure is rethrown; otherwise it is reported and the app is marked as needing a
        /// restart.
        /// </summary>
        private async Task DisconnectAsync()
        {
            // A second call while one is running returns at once without waiting for the first.
            if (DisconnectInProgress)
                return;
            DisconnectInProgress = true;
            // Captured so the finally block disposes this source, and clears the field only if no
            // newer source replaced it.
            CancellationTokenSource? attemptCancellation = _connectionCancellation;
            _connected = false;
            RefreshConnectedPanelActions();
            Exception? failure = null;
            try
            {
                // The generation moves on before any token is cancelled.
                Interlocked.Increment(ref _connectionGeneration);
                try { _connectionAttemptCancellation?.Cancel(); }
                catch (Exception ex) when (!FailurePolicy.IsFatal(ex)) { ApplicationErrors.Report(ex, "Cancelling the connection attempt"); }
                try { attemptCancellation?.Cancel(); }
                catch (Exception ex) when (!FailurePolicy.IsFatal(ex)) { ApplicationErrors.Report(ex, "Cancelling communication requests"); }
                // The swap to null ensures the timer is disposed only once.
                Timer? timer = Interlocked.Exchange(ref _timer, null);
                timer?.Dispose();
                try
                {
                    // A display failure here marks the app as faulted but does not stop the port
                    // release below.
                    CancelFleetPolling();
                    btnStart.IsEnabled = false;
                    btnStart.Content = "DISCONNECTING...";
                }
                catch (Exception ex) when (!FailurePolicy.IsFatal(ex))
                {
                    _blockedByApplicationError = true;
                    ApplicationErrors.Report(ex, "Updating the display during disconnection");
                }

                // Closing under `_modbusLock` keeps it from overlapping an exchange; storing the
                // task lets shutdown check whether it finished.
                Task cleanup = ConnectionWork.RunAsync(
                    _modbusLock,
                    _ => CloseCurrentSerialPort());
                _serialCleanupWork = cleanup;

                try
                {
                    // WaitAsync stops waiting but does not stop the cleanup, so a late finish is
                    // handed off for observation before the timeout is rethrown.
                    await cleanup.WaitAsync(TimeSpan.FromSeconds(15));
                }
                catch (TimeoutException)
                {
                    ObserveLateSerialCleanupAsync(cleanup);
                    throw;
                }
            }
            catch (Exception ex) when (!FailurePolicy.IsFatal(ex))
            {
                failure = ex;
                _blockedByApplicationError = true;
                ApplicationErrors.Report(ex, "Disconnection did not complete; restart the application");
            }
            finally
            {
                // Runs on success and failure alike, so the button, LED and monitored values
                // always end in an offline state.
                attemptCancellation?.Dispose();
                if (ReferenceEquals(_connectionCancellation, attemptCancellation))
                    _connectionCancellation = null;
                DriveCommandSource = -1;
                StartMotor = false;
                DisconnectInProgress = false;
                UpdateConnectionControlAvailability();
                UpdateStartButtonVisual();
                // A faulted app shows a restart prompt instead of the plain offline text.
                SetCommunicationLed(false, _blockedByApplicationError ? "APPLICATION ERROR • RESTART" : "OFFLINE");
                SetMonitoredVariableValuesUnavailable();
                UpdateFleetCommandAvailability();
            }
            // Only during close is a failure rethrown, wrapped so the caller sees why closing
            // stopped.
            if (_closing && failure is not null)
                throw new InvalidOperationException("The application could not close while the port was still being released.", failure);
        }
    }
}
