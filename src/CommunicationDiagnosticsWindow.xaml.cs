/*
 * A WPF panel that shows the Modbus exchange log newest-first, with a pass/fail summary and the
 * full frame and timing details of the selected exchange. It edits the response timeout and
 * request interval while disconnected. Data arrives only through the snapshot delegate given to
 * the constructor, and new settings leave only through the apply delegate, so the panel holds no
 * log of its own. The host must call SetConnected when the link state changes and Refresh, or the
 * user must press Refresh, for new exchanges to appear.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using MelriDor.Diagnostics;
using MelriDor.Infrastructure;
using MelriDor.Localization;

namespace MelriDor
{
    /// <summary>
    /// Engineer-facing Modbus communication report.
    /// </summary>
    public partial class CommunicationDiagnosticsWindow : InlinePanel
    {
        /// <summary>
        /// Called on every Refresh. A null result is treated as an empty log, and null entries are
        /// skipped.
        /// </summary>
        private readonly Func<CommunicationTraceEntry[]> _snapshot;
        /// <summary>
        /// Receives (timeoutMs, gapMs), and only after both have passed the range checks in
        /// Apply_Click.
        /// </summary>
        private readonly Action<int, int> _applySettings;
        /// <summary>
        /// Holds the state from the last SetConnected call. Apply_Click checks it again so a click
        /// cannot apply settings while connected, even if the button were re-enabled.
        /// </summary>
        private bool _connected;

        /// <summary>
        /// Throws before building the UI if either delegate is null. The initial values are written
        /// as invariant-culture text so that TryReadInteger can read them back unchanged.
        /// </summary>
        internal CommunicationDiagnosticsWindow(Func<CommunicationTraceEntry[]> snapshot,
                                                int timeoutMs, int gapMs, bool connected,
                                                Action<int, int> applySettings)
        {
            _snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
            _applySettings = applySettings ?? throw new ArgumentNullException(nameof(applySettings));

            // Must run before the lines below, since SetConnected and Refresh touch named controls
            // that exist only after this call.
            InitializeComponent();
            TimeoutInput.Text = timeoutMs.ToString(CultureInfo.InvariantCulture);
            GapInput.Text = gapMs.ToString(CultureInfo.InvariantCulture);
            SetConnected(connected);
            Refresh();
            // The localization event is static, so the handler is attached on Loaded and removed
            // on Unloaded. Otherwise a panel taken out of the visual tree would stay referenced
            // and keep reacting to language changes.
            Loaded += (_, __) => UiLocalization.LanguageChanged += LanguageChanged;
            Unloaded += (_, __) => UiLocalization.LanguageChanged -= LanguageChanged;
        }

        /// <summary>
        /// Re-running SetConnected and Refresh rebuilds the hint, summary and rows so they pick up
        /// the newly selected language.
        /// </summary>
        private void LanguageChanged(object? sender, EventArgs args)
        {
            SetConnected(_connected);
            Refresh();
        }

        /// <summary>
        /// Export_Click only raises this event. With no subscriber, the Export button does nothing.
        /// </summary>
        public event EventHandler? ExportRequested;

        /// <summary>
        /// Enables or disables the three setting controls together and switches the hint text. This
        /// does not touch the log.
        /// </summary>
        public void SetConnected(bool connected)
        {
            _connected = connected;
            TimeoutInput.IsEnabled = !connected;
            GapInput.IsEnabled = !connected;
            ApplyButton.IsEnabled = !connected;
            SettingsHint.Text = connected
                ? "Settings are read-only while connected. Disconnect the network to edit them."
                : "Timeout: 200–5000 ms. Request interval: 2–100 ms. Defaults: 200 and 2 ms.";
        }

        /// <summary>
        /// Rebuilds the rows from a fresh snapshot while keeping the user's selection where
        /// possible. Any non-fatal error is reported without a dialog and shown in the status line
        /// instead.
        /// </summary>
        public void Refresh()
        {
            try
            {
                // Captured before ItemsSource is replaced, because replacing it discards the
                // current selection.
                CommunicationTraceEntry? selected = (TraceGrid.SelectedItem as TraceRow)?.Entry;
                // Reverses the snapshot's order before wrapping each entry in a new TraceRow, so
                // the row objects differ on every refresh.
                var rows = (_snapshot() ?? Array.Empty<CommunicationTraceEntry>())
                    .Where(entry => entry is not null)
                    .Reverse()
                    .Select(entry => new TraceRow(entry))
                    .ToArray();

                // Replacing the source and then the selection raises SelectionChanged, which
                // rewrites DetailText for the chosen row.
                TraceGrid.ItemsSource = rows;
                // The new row objects cannot be compared by reference, so the previous selection
                // is found again by timestamp, slave, start address and register count. If nothing
                // matches, or nothing was selected, the top row is selected. If there are no rows,
                // the selection is null.
                TraceGrid.SelectedItem = rows.FirstOrDefault(row =>
                        selected is not null &&
                        row.Entry.TimestampUtc == selected.TimestampUtc &&
                        row.Entry.Slave == selected.Slave &&
                        row.Entry.StartAddress == selected.StartAddress &&
                        row.Entry.RegisterCount == selected.RegisterCount) ??
                    rows.FirstOrDefault();

                // A row counts as failed whenever its result class is anything other than OK,
                // including null or unknown classes.
                int failures = rows.Count(row => !row.IsSuccess);
                SummaryText.Text = UiLocalization.Format("Exchanges: {0}  |  Successful: {1}  |  Failed: {2}  |  Refreshed: {3:HH:mm:ss}",
                    rows.Length, rows.Length - failures, failures, DateTime.Now);
                // This runs after selection has been set, because an empty grid selects nothing
                // and the selection handler clears DetailText. Writing the placeholder afterwards
                // keeps it visible.
                if (rows.Length == 0)
                    DetailText.Text = "No monitoring exchanges recorded yet. Connect a drive, then refresh this report.";
            }
            catch (Exception ex) when (!FailurePolicy.IsFatal(ex))
            {
                ApplicationErrors.Report(ex, "Communication report: refresh", showDialog: false);
                StatusText.Text = "Could not read the log: " + ex.Message;
            }
        }

        /// <summary>
        /// Validation stops at the first bad field. The timeout is checked before the interval, and
        /// that field is focused and selected for correction.
        /// </summary>
        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            if (_connected)
                return;

            // For example, "150" and "5001" are rejected, while "۲۰۰" becomes 200 and passes.
            if (!TryReadInteger(TimeoutInput.Text, out int timeoutMs) || timeoutMs < 200 || timeoutMs > 5000)
            {
                StatusText.Text = "Response timeout must be a whole number from 200 to 5000 ms.";
                TimeoutInput.Focus();
                TimeoutInput.SelectAll();
                return;
            }
            // Reached only with a valid timeout, so a bad interval never lets a half-valid pair be
            // applied.
            if (!TryReadInteger(GapInput.Text, out int gapMs) || gapMs < 2 || gapMs > 100)
            {
                StatusText.Text = "Request interval must be a whole number from 2 to 100 ms.";
                GapInput.Focus();
                GapInput.SelectAll();
                return;
            }

            try
            {
                // The callback may throw. In that case the inputs keep the user's text and the
                // failure is shown in the status line.
                _applySettings(timeoutMs, gapMs);
                // Rewrites the inputs in canonical ASCII form, so "۵۰۰" or " 500 " is shown as
                // "500" after a successful apply.
                TimeoutInput.Text = timeoutMs.ToString(CultureInfo.InvariantCulture);
                GapInput.Text = gapMs.ToString(CultureInfo.InvariantCulture);
                StatusText.Text = "Settings applied. They will take effect on the next connection.";
            }
            catch (Exception ex) when (!FailurePolicy.IsFatal(ex))
            {
                ApplicationErrors.Report(ex, "Communication report: applying settings", showDialog: false);
                StatusText.Text = "Could not apply settings: " + ex.Message;
            }
        }

        /// <summary>
        /// Each Extended Arabic-Indic or Arabic-Indic digit is mapped by its offset from that
        /// block's zero. For example, '٣' (U+0663) gives '0' + 3 = '3', so "٣٠٠" becomes "300".
        /// Empty or whitespace-only text, or text left null, fails.
        /// </summary>
        private static bool TryReadInteger(string? text, out int value)
        {
            // Accept Persian/Arabic indic digits as well as ASCII so an Iranian
            // keypad produces the same result as a Western one.
            string normalized = new string((text ?? string.Empty).Trim().Select(character =>
                character >= '\u06F0' && character <= '\u06F9' ? (char)('0' + character - '\u06F0')
                : character >= '\u0660' && character <= '\u0669' ? (char)('0' + character - '\u0660')
                : character).ToArray());
            // NumberStyles.None rejects signs, decimal points, group separators and inner spaces,
            // so only plain digits after trimming succeed. Values above int.MaxValue also fail.
            return int.TryParse(normalized, NumberStyles.None, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// A read-only view of one trace entry for the grid. Every property is computed from the
        /// entry each time it is read.
        /// </summary>
        private sealed class TraceRow
        {
            internal TraceRow(CommunicationTraceEntry entry) { Entry = entry; }
            internal CommunicationTraceEntry Entry { get; }
            public string TimeText => Entry.TimestampUtc.ToLocalTime().ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
            public byte Slave => Entry.Slave;
            public int BaudRate => Entry.BaudRate;
            public string DurationText => Entry.DurationMilliseconds.ToString("0.###", CultureInfo.InvariantCulture);
            /// <summary>
            /// Shows 0 when no response bytes were captured.
            /// </summary>
            public int ReceivedBytes => Entry.Rx?.Length ?? 0;
            /// <summary>
            /// Success is tested case-insensitively, while ResultText below matches class names
            /// exactly. Any class it does not list is shown as its raw text, and a null class is
            /// shown as "Unknown".
            /// </summary>
            public bool IsSuccess => string.Equals(Entry.ErrorClass, "OK", StringComparison.OrdinalIgnoreCase);
            /// <summary>
            /// Known classes are mapped to readable phrases and passed through UiLocalization.T, so
            /// they follow the current language.
            /// </summary>
            public string ResultText => UiLocalization.T(Entry.ErrorClass switch
            {
                "OK" => "Success",
                "TimeoutNoResponse" => "Timeout; no response",
                "TimeoutPartialResponse" => "Timeout; partial response",
                "SlaveBusy" => "Drive busy",
                "SlaveException" => "Drive exception response",
                "ChecksumMismatch" => "CRC mismatch",
                "UnexpectedSlave" => "Unexpected response address",
                "UnexpectedFunction" => "Unexpected response function",
                "SerialIO" => "Serial port error",
                "InvalidFrame" => "Invalid frame",
                "Cancelled" => "Cancelled",
                "PortUnavailable" => "Port unavailable",
                "RequestFailure" => "Request failed",
                _ => Entry.ErrorClass ?? "Unknown",
            });
        }

        /// <summary>
        /// Rebuilds the detail pane from the selected row's entry. All numbers use the invariant
        /// culture, so the text reads the same in every language setting.
        /// </summary>
        private void TraceGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // No selection, for example after a refresh of an empty log, clears the detail pane.
            if (TraceGrid.SelectedItem is not TraceRow row)
            {
                if (DetailText is not null)
                    DetailText.Text = string.Empty;
                return;
            }

            CommunicationTraceEntry entry = row.Entry;
            var builder = new StringBuilder();
            builder.AppendFormat(CultureInfo.InvariantCulture,
                "UTC: {0:O} | Slave: {1} | FC03 start: 0x{2:X4} | Registers: {3}\r\n",
                entry.TimestampUtc, entry.Slave, entry.StartAddress, entry.RegisterCount);
            builder.AppendFormat(CultureInfo.InvariantCulture,
                "Port: {0} | Baud: {1} | Data bits: {2} | Parity: {3} | Stop bits: {4} | Timeout: {5} ms | Gap: {6} ms\r\n",
                entry.PortName, entry.BaudRate, entry.DataBits, entry.Parity, entry.StopBits,
                entry.TimeoutMilliseconds, entry.RequestGapMilliseconds);
            // FirstByteMilliseconds is optional. When it is absent, a dash is shown in place of a
            // number.
            builder.AppendFormat(CultureInfo.InvariantCulture,
                "Result: {0} | Elapsed (incl. pacing): {1:0.###} ms | First read (from TX): {2} ms\r\n",
                entry.ErrorClass, entry.DurationMilliseconds,
                entry.FirstByteMilliseconds?.ToString("0.###", CultureInfo.InvariantCulture) ?? "—");
            // When no event text was recorded, "none reported" is shown next to the delta count.
            builder.AppendFormat(CultureInfo.InvariantCulture,
                "OS serial events: {0} ({1}); driver reports may arrive late and do not prove a wire fault.\r\n",
                entry.SerialErrorDelta,
                string.IsNullOrWhiteSpace(entry.SerialErrorEvents) ? "none reported" : entry.SerialErrorEvents);
            if (!string.IsNullOrWhiteSpace(entry.ErrorMessage))
                builder.Append("Error: ").Append(entry.ErrorMessage).Append("\r\n");
            // The note appears only for truncated captures, so the hex dumps below may be shorter
            // than the exchange on the wire.
            if (entry.Truncated)
                builder.Append("Capture truncated; byte counts describe the captured data.\r\n");
            builder.Append("TX: ").Append(ToHex(entry.Tx)).Append("\r\n");
            builder.Append("RX: ").Append(ToHex(entry.Rx));
            DetailText.Text = builder.ToString();
        }

        /// <summary>
        /// Formats bytes as space-separated uppercase hex pairs, for example {0x01, 0x03} gives "01
        /// 03". A null or empty array gives a dash.
        /// </summary>
        private static string ToHex(byte[] ?bytes)
            => bytes is null || bytes.Length == 0 ? "—" : BitConverter.ToString(bytes).Replace('-', ' ');

        private void Refresh_Click(object sender, RoutedEventArgs e) => Refresh();
        private void Export_Click(object sender, RoutedEventArgs e) => ExportRequested?.Invoke(this, EventArgs.Empty);
        /// <summary>
        /// Closing is left to the InlinePanel base class.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
