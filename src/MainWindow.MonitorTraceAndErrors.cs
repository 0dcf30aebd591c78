/*
 * Wraps the serial port used for drive monitoring, paces and traces each holding-register read,
 * and keeps a record of every exchange. Each exchange goes into the shared communication trace and
 * a per-drive map of latest failures. The diagnostics window, the connection terminal, the failure
 * summaries and the CSV exports all read from that record. A session password grant is shared by
 * concurrent callers through one pending task and is voided by an epoch counter. After an
 * application error, hardware work stops synchronously first, then a single memoized dispatcher
 * cleanup disables controls, disconnects and closes CSV files.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Linq;
using System.IO;
using System.Windows.Threading;
using Microsoft.Win32;

using OxyPlot;
using MelriDor.Diagnostics;
using MelriDor.Configuration;
using MelriDor.Controls;
using MelriDor.Fleet;
using MelriDor.Infrastructure;
using MelriDor.Security;

using System.IO.Ports;
using NModbus;               // مكتبة الاتصال المتقدمة
using NModbus.IO;
using NModbus.Serial;
using NModbus.Extensions.Enron;

namespace MelriDor
{
    public partial class MainWindow : Window
    {
        /// <summary>Monotonic operation time from the drive; elapsed logger time never replaces it.</summary>
        private void UpdateOperationTimeDisplay()
        {
            // With no session the display shows zero. Hours are written as whole total hours
            // padded to at least two digits, so 27 h 5 min 9 s shows as "27:05:09" and 100 h as
            // "100:00:00". Only the minute and second components come from the TimeSpan format.
            TimeSpan operation = CurrentDriveSession?.ObservedOperationTime ?? TimeSpan.Zero;
            DigitalGaugeControl.Text =
                ((long)operation.TotalHours).ToString("00", CultureInfo.InvariantCulture) +
                operation.ToString(@"\:mm\:ss", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// The suffix is chosen in priority order: stopping, then recording, then a stored CSV
        /// error, else none. The header is rebuilt only when its text changes, so frequent
        /// refreshes do not replace the TextBlock.
        /// </summary>
        private void UpdateDriveTabHeader(DriveDetailSession session)
        {
            string status = session.CsvStopping
                ? " • …"
                : session.Csv?.IsRecording == true
                    ? " • ● CSV"
                    : !string.IsNullOrEmpty(session.Csv?.LastError)
                        ? " • ! CSV"
                        : string.Empty;
            string plain = "ID " + session.Address + " • " + session.Name + status;
            if (session.Tab.Header is TextBlock existingHeader && existingHeader.Text == plain)
            {
                return;
            }

            // Long drive names are cut with an ellipsis at 210 device-independent pixels instead
            // of widening the tab strip.
            session.Tab.Header = new TextBlock { Text = plain, MaxWidth = 210, TextTrimming = TextTrimming.CharacterEllipsis };
            session.Tab.ToolTip = session.Name + " | Details and chart • ID " + session.Address +
                (string.IsNullOrEmpty(session.Csv?.LastError) ? string.Empty : "\nCSV: " + session.Csv.LastError);
        }
        /// <summary>
        /// The previous error observation is detached first, so only one observer is attached to
        /// the port at a time. The gap preference is clamped to 2–100 ms, so 150 becomes 100 and 0
        /// becomes 2. The returned instance is the same one kept in _monitorStream, which
        /// ReadTracedMonitorRegisters uses for capture.
        /// </summary>
        private IStreamResource CreateMonitorStream(SerialPort port, int? minimumRequestGapMilliseconds = null)
        {
            DetachMonitorStream();
            _serialErrorObservation = new SerialErrorObservation(port);
            _monitorStream = new TracingStreamResource(new SerialPortAdapter(port), null);
            // Keep one request/response pair from overlapping other work.
            SerialRtuBus.For(port).MinimumRequestGapMilliseconds =
                Math.Clamp(minimumRequestGapMilliseconds ?? AppPreferences.Current.MinimumRequestGapMilliseconds, 2, 100);
            return _monitorStream;
        }
        /// <summary>
        /// Once _monitorStream is null, later reads skip capture and record empty TX/RX arrays in
        /// their trace entries.
        /// </summary>
        private void DetachMonitorStream()
        {
            _serialErrorObservation?.Detach();
            _serialErrorObservation = null;
            _monitorStream = null;
        }
        /// <summary>
        /// The timeout is the larger of the operator value (clamped to 200–5000 ms) and 44 byte
        /// times plus 100 ms. Example at 9600 baud 8N1: 1+8+0+1 = 10 bits, ceil(44·10·1000/9600) =
        /// 46, plus 100 gives 146, so an operator value of 1000 wins. At 1200 baud 8E2: 12 bits,
        /// 440 + 100 = 540, which overrides an operator value of 200.
        /// </summary>
        private int GetMonitorResponseTimeout(SerialPort port, int? responseTimeoutMilliseconds = null)
        {
            int operatorTimeout = Math.Clamp(
                responseTimeoutMilliseconds ?? AppPreferences.Current.ResponseTimeoutMilliseconds,
                200, 5000);
            // Any stop-bit setting other than Two or OnePointFive, including None, counts as one
            // bit.
            double stopBits = port.StopBits == StopBits.Two
                ? 2.0
                : port.StopBits == StopBits.OnePointFive
                    ? 1.5
                    : 1.0;
            double bitsPerByte = 1 + port.DataBits + (port.Parity == Parity.None ? 0 : 1) + stopBits;
            int wireTime = (int)Math.Ceiling(44.0 * bitsPerByte * 1000.0 / port.BaudRate) + 100;
            // The operator value is an exact lower bound. The wire-time term is intentionally additive:
            // a low-baud drive response needs hardware time beyond ordinary operating-system jitter.
            return Math.Max(operatorTimeout, wireTime);
        }
        /// <summary>
        /// The port is read into a local before the call, so the filter tests the port that was
        /// current when the read started even if _port changes meanwhile. The three listed
        /// exception kinds are rethrown as IOException, which IsExpectedCommunicationError accepts.
        /// InvalidOperationException is converted only when that port is closed, and fatal
        /// exceptions are never wrapped.
        /// </summary>
        private ushort[] ReadMonitorTransportRegisters(byte slaveId, ushort startAddress, ushort count)
        {
            SerialPort port = _port;
            try
            {
                return _master.ReadHoldingRegisters(slaveId, startAddress, count);
            }
            catch (Exception ex) when (!FailurePolicy.IsFatal(ex) &&
                (ex is FormatException ||
                 ex is NotImplementedException ||
                 (ex is InvalidOperationException && port != null && !port.IsOpen)))
            {
                // This hardware wrapper leaks these engine contract failures from direct buffer arithmetic.
                // Classify only engine-owned exceptions whose detached port is no longer open, without hiding
                // downstream caller bugs that happen to be an InvalidOperationException.
                throw new IOException("Modbus transport: " + ex.GetType().Name + ": " + ex.Message, ex);
            }
        }
        /// <summary>
        /// The fields are copied into locals first, so a disconnect that clears them during the
        /// exchange cannot change what this read captures or records. The order is: note the serial
        /// error baseline, open capture, wait at the bus gate, then read. A trace entry is written
        /// for every call, including failures before the request, such as a cancelled gate wait.
        /// </summary>
        private ushort[] ReadTracedMonitorRegisters(byte slaveId, ushort startAddress, ushort count)
        {
            SerialPort port = _port;
            SerialRtuBus rtuGate = SerialRtuBus.For(port);
            TracingStreamResource monitorStream = _monitorStream;
            SerialErrorObservation errorObservation = _serialErrorObservation;
            // The baseline lets SerialErrorDelta count only errors raised during this exchange.
            // Without an observation, the baseline and the later count are both zero, so the delta
            // is 0.
            long serialErrorsBefore = errorObservation?.BeginExchange() ?? 0;
            DateTimeOffset timestamp = DateTimeOffset.UtcNow;
            Stopwatch duration = Stopwatch.StartNew();
            bool captureActive = false;
            bool requestAttempted = false;
            bool requestSucceeded = false;
            Exception failure = null;
            // Using the connection token lets a disconnect or application-error cancel interrupt
            // the capture and gate waits.
            CancellationToken connectionCancellation = _connectionCancellation?.Token ?? CancellationToken.None;
            try
            {
                if (monitorStream != null)
                {
                    monitorStream.BeginCapture(_pollTimeoutMilliseconds, connectionCancellation);
                    captureActive = true;
                }
                // requestAttempted is set only after the gate admits the request, so Complete in
                // the finally block runs only for requests that passed BeforeRequest.
                rtuGate.BeforeRequest(connectionCancellation);
                requestAttempted = true;
                ushort[] registers = ReadMonitorTransportRegisters(slaveId, startAddress, count);
                requestSucceeded = true;
                return registers;
            }
            catch (Exception ex) when (!FailurePolicy.IsFatal(ex))
            {
                // The failure is kept for classification in the finally block, and the bare
                // rethrow preserves the original stack trace.
                failure = ex;
                throw;
            }
            finally
            {
                if (requestAttempted)
                {
                    // The gate is told whether the exchange succeeded, together with the poll
                    // timeout, before diagnostics are built.
                    rtuGate.Complete(requestSucceeded, _pollTimeoutMilliseconds);
                }
                duration.Stop();
                try
                {
                    // Close the read-capture window before shared diagnostics. The terminal reads this ring
                    // during application drain, so holding receive capture could starve initiator cancellation;
                    // and holding receive capture during failure persistence delays transport restoration.
                    CommunicationCapture capture = captureActive ? monitorStream.EndCapture() : null;
                    // Missing capture data becomes empty arrays, so the classifier and the CSV
                    // writer never receive null frames.
                    byte[] request = capture?.Tx ?? Array.Empty<byte>();
                    byte[] response = capture?.Rx ?? Array.Empty<byte>();
                    // Timeout restoration failures are appended to ErrorMessage even when the read
                    // succeeded, so they still appear in the trace.
                    string timeoutRestoration = capture?.TimeoutRestorationFailures.Length > 0
                        ? " | Read timeout restoration: " +
                            string.Join(" | ", capture.TimeoutRestorationFailures)
                        : string.Empty;
                    // TakeFlags returns the accumulated serial error flags. A value of 0 leaves
                    // SerialErrorEvents empty; otherwise the value is cast to SerialError for its
                    // text.
                    int serialLineErrors = errorObservation?.TakeFlags() ?? 0;
                    CommunicationTraceEntry evidence = new CommunicationTraceEntry
                    {
                        TimestampUtc = timestamp,
                        Slave = slaveId,
                        StartAddress = startAddress,
                        RegisterCount = count,
                        PortName = port.PortName,
                        BaudRate = port.BaudRate,
                        DataBits = port.DataBits,
                        Parity = port.Parity.ToString(),
                        StopBits = port.StopBits.ToString(),
                        TimeoutMilliseconds = _pollTimeoutMilliseconds,
                        RequestGapMilliseconds = rtuGate.EffectiveRequestGapMilliseconds,
                        DurationMilliseconds = duration.Elapsed.TotalMilliseconds,
                        FirstByteMilliseconds = capture?.FirstByteMilliseconds,
                        Tx = request,
                        Rx = response,
                        Truncated = capture?.Truncated == true,
                        ErrorClass = CommunicationTraceClassifier.Classify(failure, request, response),
                        ErrorMessage = (failure == null ? string.Empty :
                            failure.GetType().FullName + ": " + failure.Message) + timeoutRestoration,
                        SerialErrorDelta = Math.Max(
                            0L, (errorObservation?.Count ?? serialErrorsBefore) - serialErrorsBefore),
                        SerialErrorEvents = serialLineErrors == 0
                            ? string.Empty
                            : ((SerialError)serialLineErrors).ToString()
                    };
                    // Every attempt is appended to the shared trace, which the diagnostics window,
                    // the terminal and the CSV export read through Snapshot.
                    _communicationTrace.Add(evidence);
                    if (failure != null)
                    {
                        // Only a drive's latest failure is kept. A later success removes the
                        // entry, so the map holds only drives whose most recent exchange failed.
                        _lastDriveCommunicationFailures[slaveId] = evidence;
                    }
                    else
                    {
                        _lastDriveCommunicationFailures.TryRemove(slaveId, out _);
                    }
                }
                catch (Exception ex) when (!FailurePolicy.IsFatal(ex))
                {
                    // This catch sits inside the finally block, so a trace-recording failure is
                    // reported without replacing the read's own result or exception.
                    Infrastructure.ApplicationErrors.Report(ex, "Recording the communication trace", true);
                }
            }
        }

        /// <summary>
        /// A null entry means no trace was recorded for the missing value. Any ErrorClass not
        /// listed here falls back to "Request failed".
        /// </summary>
        private static string CommunicationFailureSummary(CommunicationTraceEntry failure)
        {
            if (failure == null)
            {
                return "No response received";
            }
            switch (failure.ErrorClass)
            {
                case "TimeoutNoResponse":
                    return "Timeout; no response";
                case "TimeoutPartialResponse":
                    return "Timeout; data received";
                case "ChecksumMismatch":
                    return "CRC error";
                case "UnexpectedSlave":
                    return "Unexpected response address";
                case "UnexpectedFunction":
                    return "Unexpected response function";
                case "SlaveBusy":
                    return "Drive busy";
                case "SlaveException":
                    return "Drive exception response";
                case "SerialIO":
                    return "Serial port error";
                case "InvalidFrame":
                    return "Invalid frame";
                case "PortUnavailable":
                    return "Port unavailable";
                case "Cancelled":
                    return "Request cancelled";
                default:
                    return "Request failed";
            }
        }

        /// <summary>
        /// All fields are formatted with the invariant culture. {0:O} gives a round-trip timestamp,
        /// and {7:X4} prints the start address as four hex digits, so 256 becomes 0x0100. Null
        /// TX/RX arrays are reported as 0 bytes.
        /// </summary>
        private static string CommunicationFailureDetails(CommunicationTraceEntry failure)
        {
            if (failure == null)
            {
                return "At least one expected Modbus value was not received.";
            }
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0:O} UTC | ID {1} | {2} {3} baud, {4}/{5}/{6} | FC03 0x{7:X4}, {8} registers | {9}: {10} | TX {11} / RX {12} bytes | Timeout {13} ms | Gap {14} ms | OS serial events: {15} ({16}); these are driver reports, not proof of a wire fault. Open LOG for raw frames.",
                failure.TimestampUtc,
                failure.Slave,
                failure.PortName,
                failure.BaudRate,
                failure.DataBits,
                failure.Parity,
                failure.StopBits,
                failure.StartAddress,
                failure.RegisterCount,
                failure.ErrorClass,
                failure.ErrorMessage,
                failure.Tx == null ? 0 : failure.Tx.Length,
                failure.Rx == null ? 0 : failure.Rx.Length,
                failure.TimeoutMilliseconds,
                failure.RequestGapMilliseconds,
                failure.SerialErrorDelta,
                string.IsNullOrEmpty(failure.SerialErrorEvents) ? "none reported" : failure.SerialErrorEvents);
        }

        /// <summary>
        /// The window receives the Snapshot method rather than an array, so it can re-read the
        /// trace. It also gets the clamped current preferences and a lock flag that is set while
        /// connected, disconnecting or holding a port.
        /// </summary>
        private async void BtnCommunicationDiagnostics_Click(object sender, RoutedEventArgs e)
        {
            if (_closing)
            {
                return;
            }
            AppPreferences preferences = AppPreferences.Current;
            CommunicationDiagnosticsWindow window = new CommunicationDiagnosticsWindow(
                _communicationTrace.Snapshot,
                Math.Clamp(preferences.ResponseTimeoutMilliseconds, 200, 5000),
                Math.Clamp(preferences.MinimumRequestGapMilliseconds, 2, 100),
                _connected || DisconnectInProgress || _port != null,
                (timeout, gap) =>
                {
                    // The connection state is checked again when settings are applied, because it
                    // may have changed since the window opened.
                    if (_connected || DisconnectInProgress || _port != null)
                    {
                        throw new InvalidOperationException("Disconnect before changing communication settings.");
                    }
                    // Out-of-range values are rejected here rather than clamped, so nothing is
                    // saved outside the ranges used elsewhere.
                    if (timeout < 200 || timeout > 5000 || gap < 2 || gap > 100)
                    {
                        throw new ArgumentOutOfRangeException("timeout");
                    }
                    int previousTimeout = preferences.ResponseTimeoutMilliseconds;
                    int previousGap = preferences.MinimumRequestGapMilliseconds;
                    try
                    {
                        preferences.ResponseTimeoutMilliseconds = timeout;
                        preferences.MinimumRequestGapMilliseconds = gap;
                        preferences.Save();
                    }
                    catch
                    {
                        preferences.ResponseTimeoutMilliseconds = previousTimeout;
                        preferences.MinimumRequestGapMilliseconds = previousGap;
                        throw;
                    }
                })
            { Owner = this };
            // This flag belongs to this window's handler. It drops repeated export clicks while
            // the file picker or the write is still awaiting.
            bool exporting = false;
            window.ExportRequested += async (exportSender, args) =>
            {
                if (exporting)
                {
                    return;
                }
                exporting = true;
                try
                {
                    InlineFileSelection selection = await ChooseInlineFileAsync(
                        true,
                        "Export communication log",
                        "QuateVex-Communication-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".csv",
                        "CSV files (*.csv)|*.csv");
                    string path = selection?.Path;
                    // The export stops if the picker was cancelled, or if the window or
                    // application closed while the picker was open.
                    if (path == null || window.IsClosed || _closing)
                    {
                        return;
                    }
                    // The snapshot is taken after the file is chosen, so it includes traffic
                    // recorded while the picker was open.
                    CommunicationTraceEntry[] snapshot = _communicationTrace.Snapshot();
                    // CreateNew is used unless overwrite was approved, so an existing file raises
                    // an IOException that is reported. UTF8Encoding(true) writes a byte-order
                    // mark.
                    using (FileStream stream = new FileStream(
                        path,
                        selection.OverwriteApproved ? FileMode.Create : FileMode.CreateNew,
                        FileAccess.Write,
                        FileShare.None,
                        8192,
                        true))
                    using (StreamWriter writer = new StreamWriter(stream, new System.Text.UTF8Encoding(true)))
                    {
                        await writer.WriteAsync(CommunicationTraceBuffer.ToCsv(snapshot));
                    }
                    // The notice is shown only if the diagnostics window is still on screen.
                    if (window.IsVisible)
                    {
                        ShowNotice("Communication trace saved.", "CSV");
                    }
                }
                catch (Exception ex) when (!FailurePolicy.IsFatal(ex))
                {
                    Infrastructure.ApplicationErrors.Report(ex, "Save communication trace CSV", true);
                }
                finally
                {
                    exporting = false;
                }
            };
            await ShowInlinePanelAsync(window, "Communication log");
        }

        /// <summary>
        /// Every port-setting combo box and the tab's visibility feed the same refresh, and a final
        /// refresh fills the panel straight away.
        /// </summary>
        private void InitializeConnectionMonitor()
        {
            ConnectionTrafficMonitor.Configure(_communicationTrace.Snapshot);
            ConnectionTrafficMonitor.ExportRequested += ConnectionTerminal_ExportRequested;
            ConnectionTrafficMonitor.ModbusToolsRequested += (toolsSender, __) =>
                BtnModbusStudio_Click(toolsSender, new RoutedEventArgs());
            ConnectionTab.IsVisibleChanged += (_, __) => RefreshConnectionMonitorState();
            cmbComPort.SelectionChanged += (_, __) => RefreshConnectionMonitorState();
            cmbBaudRate.SelectionChanged += (_, __) => RefreshConnectionMonitorState();
            cmbDataBits.SelectionChanged += (_, __) => RefreshConnectionMonitorState();
            cmbParity.SelectionChanged += (_, __) => RefreshConnectionMonitorState();
            cmbStopBits.SelectionChanged += (_, __) => RefreshConnectionMonitorState();
            RefreshConnectionMonitorState();
        }

        /// <summary>
        /// The method returns early off the dispatcher because it reads WPF controls. The link
        /// state is chosen in priority order: application error, then disconnecting, then
        /// connected, else disconnected.
        /// </summary>
        private void RefreshConnectionMonitorState()
        {
            if (ConnectionTrafficMonitor == null || !Dispatcher.CheckAccess())
            {
                return;
            }
            ConnectionLinkState state = _blockedByApplicationError
                ? ConnectionLinkState.Faulted
                : DisconnectInProgress
                    ? ConnectionLinkState.Disconnecting
                    : _connected
                        ? ConnectionLinkState.Connected
                        : ConnectionLinkState.Offline;
            string port = Convert.ToString(cmbComPort.SelectedItem, CultureInfo.InvariantCulture);
            // A selection that is not an int, or no selection at all, shows a baud rate of 0.
            int baud = cmbBaudRate.SelectedItem as int? ?? 0;
            string frame = string.Join(" / ", new[]
            {
                cmbDataBits.SelectedItem,
                cmbParity.SelectedItem,
                cmbStopBits.SelectedItem
            });
            // While connected, the open port's actual settings replace the combo-box selections. A
            // port that is already disposed is shown as Disconnecting.
            if (_port != null && _connected)
            {
                try
                {
                    port = _port.PortName;
                    baud = _port.BaudRate;
                    frame = _port.DataBits + " / " + _port.Parity + " / " + _port.StopBits;
                }
                catch (ObjectDisposedException)
                {
                    state = ConnectionLinkState.Disconnecting;
                }
            }
            int expectedDrives = _fleetConfiguration?.Drives.Count(d => d.Enabled) ?? 0;
            int onlineDrives = FleetOverview?.Drives.Count(d => d.IsOnline) ?? 0;
            // With 2 of 3 enabled drives online, the summary reads "2 of 3 drives responding · "
            // followed by the status text. _connecting affects only the summary text, not the link
            // state.
            string summary = _blockedByApplicationError
                ? "Drive controls are disabled after an application error. Restart the application."
                : DisconnectInProgress
                    ? "Waiting for the shared connection to finish disconnecting."
                    : _connecting
                        ? "Detecting communication settings. You can cancel the connection attempt."
                        : _connected
                            ? onlineDrives > 0
                                ? onlineDrives + " of " + expectedDrives + " drives responding · " + CommunicationStatusText.Text
                                : "Port open · waiting for a validated drive response"
                            : (SelectedDriveDefinition?.ModelChosen == true
                                ? "Drive model selected · configure the port and connect."
                                : "Step 1: select the drive type before connecting.");
            ConnectionTrafficMonitor.SetConnectionState(
                state, port, baud, frame, expectedDrives, onlineDrives, summary);
        }

        /// <summary>
        /// The CSV is taken from the visible, filtered view before the picker opens, so the file
        /// matches what was shown when export was clicked. The busy flag and the terminal's busy
        /// state are reset in finally on every path.
        /// </summary>
        private async void ConnectionTerminal_ExportRequested(object sender, EventArgs e)
        {
            if (_terminalExportInProgress || _closing)
            {
                return;
            }
            _terminalExportInProgress = true;
            try
            {
                ConnectionTrafficMonitor.SetExportBusy(true);
                string csv = ConnectionTrafficMonitor.ExportVisibleCsv();
                InlineFileSelection selection = await ChooseInlineFileAsync(
                    true,
                    "Export TX/RX terminal",
                    "QuateVex-Terminal-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".csv",
                    "CSV files (*.csv)|*.csv");
                if (selection == null || _closing)
                {
                    return;
                }
                // As in the diagnostics export, an existing file is replaced only when overwrite
                // was approved.
                using (FileStream stream = new FileStream(
                    selection.Path,
                    selection.OverwriteApproved ? FileMode.Create : FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    8192,
                    true))
                using (StreamWriter writer = new StreamWriter(stream, new System.Text.UTF8Encoding(true)))
                {
                    await writer.WriteAsync(csv);
                }
                if (!_closing) ShowNotice("The filtered TX/RX terminal view was saved.", "Export complete");
            }
            catch (Exception ex) when (!FailurePolicy.IsFatal(ex))
            {
                Infrastructure.ApplicationErrors.Report(ex, "Export the TX/RX terminal", true);
            }
            finally
            {
                _terminalExportInProgress = false;
                ConnectionTrafficMonitor.SetExportBusy(false);
            }
        }

        /// <summary>
        /// A stored grant stops counting once the window is closing or an application error has
        /// occurred.
        /// </summary>
        internal bool IsSessionAuthorized =>
            _sessionAuthorizationGranted && !_closing && !IsApplicationFaulted;

        /// <summary>
        /// Must run on the dispatcher. A grant lasts until CancelSessionAuthorization. While a
        /// prompt is pending, further callers get the same task and the prompt is brought to the
        /// front. The prompt is shown via BeginInvoke, so callers receive the task before the modal
        /// loop starts.
        /// </summary>
        internal Task<bool> RequestSessionAuthorizationAsync(ProtectedAction action)
        {
            Dispatcher.VerifyAccess();
            _ = ActionAuthorization.GetTitle(action);
            if (_closing || IsApplicationFaulted || Dispatcher.HasShutdownStarted || !IsVisible)
            {
                return Task.FromResult(false);
            }
            if (_sessionAuthorizationGranted)
            {
                return Task.FromResult(true);
            }
            if (_authorizationCompletion != null)
            {
                if (_passwordPrompt?.IsVisible == true)
                {
                    _passwordPrompt.Activate();
                }
                return _authorizationCompletion.Task;
            }

            TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            PasswordPromptWindow prompt = new PasswordPromptWindow(action) { Owner = this };
            // The epoch is captured here. If CancelSessionAuthorization bumps it while the dialog
            // is open, an OK is not treated as approval.
            int epoch = _authorizationEpoch;
            _passwordPrompt = prompt;
            _authorizationCompletion = completion;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                bool approved = false;
                try
                {
                    // If a cancel completed the task before this callback ran, no dialog is shown
                    // and the result stays false.
                    if (!completion.Task.IsCompleted && !_closing &&
                        !IsApplicationFaulted && IsVisible)
                    {
                        approved = prompt.ShowDialog() == true &&
                            !_closing && !IsApplicationFaulted && epoch == _authorizationEpoch;
                    }
                    if (approved)
                    {
                        _sessionAuthorizationGranted = true;
                    }
                }
                catch (Exception ex) when (!FailurePolicy.IsFatal(ex))
                {
                    ApplicationErrors.Report(ex, "Authorize protected management action", true);
                }
                finally
                {
                    // Cleanup always closes the prompt. The shared fields are cleared only if they
                    // still point at this prompt and completion. TrySetResult is used because a
                    // cancel may already have set false.
                    if (!prompt.IsClosed)
                    {
                        prompt.Close();
                    }
                    if (ReferenceEquals(_passwordPrompt, prompt))
                    {
                        _passwordPrompt = null;
                    }
                    if (ReferenceEquals(_authorizationCompletion, completion))
                    {
                        _authorizationCompletion = null;
                    }
                    completion.TrySetResult(approved);
                }
            }));
            return completion.Task;
        }

        /// <summary>
        /// Clears the grant, invalidates any open dialog through the epoch, completes the pending
        /// task with false, and closes the prompt so its ShowDialog returns. The fields themselves
        /// are cleared by the prompt's own cleanup.
        /// </summary>
        private void CancelSessionAuthorization()
        {
            Dispatcher.VerifyAccess();
            _sessionAuthorizationGranted = false;
            _authorizationEpoch++;
            _authorizationCompletion?.TrySetResult(false);
            if (_passwordPrompt != null && !_passwordPrompt.IsClosed)
            {
                _passwordPrompt.Close();
            }
        }

        internal bool IsApplicationFaulted => _blockedByApplicationError;

        // Stop producing new hardware transactions synchronously, but let the normal disconnect/file
        // cleanup complete. A port exception in the UI dispatcher must not call Environment.Exit while
        // the drive may retain a final delayed reply. A quiet-time close followed by timeout/retry teardown
        // can otherwise continue for several seconds on a slow link.
        internal Task SuspendForApplicationErrorAsync()
        {
            // The fault flag and generation bump come first, so code that checks them stops
            // issuing requests. Each cancel and the timer disposal have their own try blocks, so
            // one failure does not skip the rest.
            _blockedByApplicationError = true;
            _connected = false;
            Interlocked.Increment(ref _connectionGeneration);
            try
            {
                _connectionAttemptCancellation?.Cancel();
            }
            catch (Exception ex) when (!FailurePolicy.IsFatal(ex))
            {
                ApplicationErrors.Report(
                    ex, "Cancelling the connection attempt after an application error", false);
            }

            // Generation cancellation interrupts long hardware exchanges before the disconnect path waits
            // for the exclusive driver lease; normal manual disconnect still retains its driver-side lease.
            try
            {
                _connectionCancellation?.Cancel();
            }
            catch (Exception ex) when (!FailurePolicy.IsFatal(ex))
            {
                ApplicationErrors.Report(ex, "Cancelling communication after an application error", false);
            }
            try
            {
                // Interlocked.Exchange makes sure the timer is taken and disposed only once, even
                // if suspension starts from several threads.
                System.Threading.Timer timer = Interlocked.Exchange(ref _timer, null);
                timer?.Dispose();
            }
            catch (Exception ex) when (!FailurePolicy.IsFatal(ex))
            {
                ApplicationErrors.Report(ex, "Stopping monitoring after an application error", false);
            }

            // The UI-side cleanup runs on the dispatcher. Off the dispatcher it is marshalled
            // there, or skipped once dispatcher shutdown has begun.
            if (Dispatcher.CheckAccess())
            {
                return SuspendOnDispatcherAsync();
            }
            return Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished
                ? Task.CompletedTask
                : Dispatcher.InvokeAsync(SuspendOnDispatcherAsync).Task.Unwrap();
        }

        /// <summary>
        /// The cleanup task is memoized, so repeated errors share one run. It is only reached on
        /// the dispatcher, which keeps the null check and assignment on one thread.
        /// </summary>
        private Task SuspendOnDispatcherAsync()
        {
            return _applicationErrorCleanup ?? (_applicationErrorCleanup = CompleteApplicationErrorSuspensionAsync());
        }

        /// <summary>
        /// The order is: disable commands and the grant, disconnect, close CSV recordings, then
        /// show the restart state. Each stage has its own try block, so a failure in one does not
        /// skip the disconnect or the closing of CSV files.
        /// </summary>
        private async Task CompleteApplicationErrorSuspensionAsync()
        {
            try
            {
                CancelSessionAuthorization();
                _selectedDriveOnline = false;
                _selectedDriveRecovering = false;
                DriveCommandSource = -1;
                _fleetFreshnessTimer?.Stop();
                StopTimer();
                btnStart.IsEnabled = false;
                UpdateFleetCommandAvailability();
                RefreshConnectedPanelActions();
            }
            catch (Exception ex) when (!FailurePolicy.IsFatal(ex))
            {
                ApplicationErrors.Report(ex, "Disabling controls after an application error", true);
            }
            try
            {
                await Stop_CommunicationAsync();
            }
            catch (Exception ex) when (!FailurePolicy.IsFatal(ex))
            {
                ApplicationErrors.Report(ex, "Disconnecting after an application error", true);
            }
            try
            {
                await StopAllCsvRecordingsAsync();
            }
            catch (Exception ex) when (!FailurePolicy.IsFatal(ex))
            {
                ApplicationErrors.Report(ex, "Closing CSV files after an application error", true);
            }
            SetCommunicationLed(false, "APPLICATION ERROR • RESTART");
            FleetOverview.BusStatus = "Application error; drive controls are disabled. Restart the application.";
            btnStart.Content = "RESTART REQUIRED";
            btnStart.IsEnabled = false;
            // Fleet command availability is evaluated again after the disconnect and CSV stages,
            // so it reflects the final state.
            UpdateFleetCommandAvailability();
        }

        /// <summary>
        /// Suspension starts before the error is reported, so hardware work is stopped before any
        /// reporting UI. The cleanup is awaited afterwards, and its failures are reported
        /// separately.
        /// </summary>
        private async Task HandleUnexpectedApplicationErrorAsync(Exception error, string context)
        {
            Task cleanup = Task.CompletedTask;
            try
            {
                cleanup = SuspendForApplicationErrorAsync();
            }
            catch (Exception ex) when (!FailurePolicy.IsFatal(ex))
            {
                ApplicationErrors.Report(ex, "Initiating connection suspension after an application error", true);
            }
            ApplicationErrors.Report(error, context, true);
            try
            {
                await cleanup;
            }
            catch (Exception ex) when (!FailurePolicy.IsFatal(ex))
            {
                ApplicationErrors.Report(ex, "Completing connection suspension", true);
            }
        }

        /// <summary>
        /// IOException also covers the transport failures that ReadMonitorTransportRegisters wraps.
        /// OperationCanceledException includes TaskCanceledException. Fatal exceptions are never
        /// treated as expected.
        /// </summary>
        private static bool IsExpectedCommunicationError(Exception error)
        {
            return !FailurePolicy.IsFatal(error) && (
                error is TimeoutException ||
                error is System.IO.IOException ||
                error is UnauthorizedAccessException ||
                error is SlaveException ||
                error is ModbusProtocolException ||
                error is OperationCanceledException);
        }
    }
}
