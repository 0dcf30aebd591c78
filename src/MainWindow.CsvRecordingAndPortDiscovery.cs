/*
 * Manages the main window's per-drive CSV recording, its construction and connection-field setup,
 * and a one-time startup search for the serial port where a drive answers. Recording state lives
 * on each DriveDetailSession in _detailSessions, and start, stop and refresh act on
 * CurrentDriveSession. Start and path choice re-check _closing, _blockedByApplicationError and the
 * current session after every await, because the user can switch tabs or close while a dialog is
 * open. Startup discovery probes every port in parallel with a raw Modbus RTU read of 14 holding
 * registers, then fills the baud, parity and stop-bit boxes from the first acceptable answer.
 */
using MelriDor.Controls;
using MelriDor.Diagnostics;
using MelriDor.Fleet;
using MelriDor.Infrastructure;
using MelriDor.Localization;
using MelriDor.Recording;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using WpfPlotView = OxyPlot.Wpf.PlotView;
using MediaColor = System.Windows.Media.Color;
using MediaColors = System.Windows.Media.Colors;
using System.Windows.Controls;
using System.Xml.Serialization;
using MediaFontFamily = System.Windows.Media.FontFamily;
using OxyLineStyle = OxyPlot.LineStyle;

namespace MelriDor;

/// <summary>
/// Primary commissioning and supervisory SCADA window.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Suggests the session's earlier path, or a name like Drive-3-yyyyMMdd-HHmmss.csv for address
    /// 3, then awaits the inline save dialog. Returns false on cancel, on any state change during
    /// the await, or when another drive's open recording already uses the same path (compared
    /// case-insensitively); only on success are CsvPath and the overwrite approval stored.
    /// </summary>
    private async Task<bool> ChooseCsvPathAsync(DriveDetailSession session)
    {
        string initialName = string.IsNullOrWhiteSpace(session.CsvPath)
            ? $"Drive-{session.Address}-{DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}.csv" : session.CsvPath!;
        var selection = await ChooseInlineFileAsync(true, $"CSV recording — {session.Name} — ID {session.Address}",
            initialName, "CSV files (*.csv)|*.csv");
        string? path = selection?.Path;
        if (path is null) return false;
        // Repeats the caller's checks because the dialog await lets the user switch drives, start
        // recording or close the window before this line runs.
        if (HasOpenCsv(session) || !ReferenceEquals(session, CurrentDriveSession) || _blockedByApplicationError || _closing) return false;
        if (_detailSessions.Values.Any(other => !ReferenceEquals(other, session) && HasOpenCsv(other) && string.Equals(other.Csv?.Path, path, StringComparison.OrdinalIgnoreCase)))
        {
            ShowNotice("This file is recording another drive. Select a separate file.", "CSV recording");
            return false;
        }
        session.CsvPath = path;
        // The selection cannot be null here, because a non-null path came from it.
        session.CsvOverwriteApproved = selection!.OverwriteApproved;
        return true;
    }

    /// <summary>
    /// An async void event handler, so every failure past validation is caught and reported here
    /// rather than escaping. The panel refresh at the end runs after a success or a reported
    /// failure, but not after an early return.
    /// </summary>
    private async void CsvStartRequested(object? sender, EventArgs e)
    {
        var session = CurrentDriveSession;
        if (_blockedByApplicationError || _closing || session is null || HasOpenCsv(session)) return;
        session.CsvInterval = CsvPanel.IntervalText;
        // Maps Arabic-Indic (U+0660–0669) and Extended Arabic-Indic (U+06F0–06F9) digits to ASCII
        // so that the invariant-culture parse accepts them, for example "٥٠٠" becomes "500". All
        // other characters are kept, so mixed or invalid text still fails the parse.
        string normalizedInterval = new string((session.CsvInterval ?? string.Empty).Select(c =>
            c is >= '٠' and <= '٩' ? (char)('0' + (c - '٠'))
            : c is >= '۰' and <= '۹' ? (char)('0' + (c - '۰')) : c).ToArray());
        // Accepts 100 to 60,000 ms inclusive; 99 or 60001 shows the notice and leaves any running
        // state untouched.
        if (!int.TryParse(normalizedInterval, NumberStyles.Integer, CultureInfo.InvariantCulture, out int interval)
            || interval < 100 || interval > 60000)
        {
            ShowNotice("The recording interval must be a whole number from 100 to 60,000 milliseconds.", "Sampling interval");
            return;
        }
        try
        {
            // A file chooser opens only when there is no path yet or the file exists without
            // approval to overwrite; the nested if returns when the user cancels or the choice is
            // rejected.
            if (string.IsNullOrWhiteSpace(session.CsvPath) || (File.Exists(session.CsvPath) && !session.CsvOverwriteApproved))
                if (!await ChooseCsvPathAsync(session)) return;
            // Re-checks after the possible dialog await, for the same reason as in the path
            // chooser.
            if (_blockedByApplicationError || _closing || !ReferenceEquals(session, CurrentDriveSession) || HasOpenCsv(session)) return;
            // Builds one column definition per monitored variable, keyed by its persistent key,
            // with the variable's name and hex address.
            session.Csv = new DriveCsvLogSession(
                session.Address, session.Name, session.CsvPath!, interval,
                session.Variables.Select(variable => new CsvVariableDefinition(GetPersistentVariableKey(variable),
                    variable.Name, string.Empty, variable.AddressHex)),
                session.CsvOverwriteApproved, 2048);
            // Clearing CsvErrorShown lets ReportCsvErrors announce a failure of this new recording
            // even if an earlier one was already shown.
            session.CsvErrorShown = false;
            // Writes the parsed value back, so the panel shows ASCII digits, for example "۱۰۰۰"
            // becomes "1000".
            session.CsvInterval = interval.ToString(CultureInfo.InvariantCulture);
            // Approval to overwrite is used once; the next start on an existing file must choose
            // or confirm it again.
            session.CsvOverwriteApproved = false;
        }
        catch (Exception ex) when (!FailurePolicy.IsFatal(ex))
        { ApplicationErrors.Report(ex, "CSV recording could not be started", true); }
        RefreshCsvPanel();
        UpdateFleetCommandAvailability();
    }

    /// <summary>
    /// Runs only when the current session has a log object and no stop is already in progress, so a
    /// repeated click cannot start a second StopAsync.
    /// </summary>
    private async void CsvStopRequested(object? sender, EventArgs e)
    {
        if (CurrentDriveSession is not { Csv: { } csv } session || session.CsvStopping) return;
        // The flag and refresh come before the await, so the panel shows the stopping state while
        // remaining samples are written.
        session.CsvStopping = true;
        RefreshCsvPanel();
        UpdateFleetCommandAvailability();
        try { await csv.StopAsync(); }
        catch (Exception ex) when (!FailurePolicy.IsFatal(ex))
        { ApplicationErrors.Report(ex, $"Ending CSV recording • ID {session.Address}", true); }
        finally
        {
            // The finally block clears the flag and reports any error the log recorded even when
            // StopAsync threw.
            session.CsvStopping = false;
            RefreshCsvPanel();
            UpdateFleetCommandAvailability();
            ReportCsvErrors();
        }
    }

    /// <summary>
    /// Copies the current session's recording state into the CSV panel and chooses one status
    /// message. The error message takes precedence, then stopping, then active recording, then
    /// finished, then idle.
    /// </summary>
    private void RefreshCsvPanel()
    {
        var session = CurrentDriveSession;
        // Returns without action while the panel is not available.
        if (CsvPanel is null) return;
        if (session is null)
        {
            CsvPanel.UpdateLivePreview(null);
            return;
        }
        CsvPanel.FilePath = session.CsvPath;
        CsvPanel.IntervalText = session.CsvInterval;
        CsvPanel.IsRecording = session.Csv?.IsRecording == true;
        // Stopping is shown either for an explicit stop or while an open log no longer reports
        // IsRecording.
        CsvPanel.IsStopping = session.CsvStopping
            || (HasOpenCsv(session) && session.Csv?.IsRecording != true);
        CsvPanel.RowsWritten = session.Csv?.RowsWritten ?? 0;
        CsvPanel.UpdateLivePreview(session.Csv);
        // While recording, the normal message appears only when _connected is set and the
        // session has no gap; otherwise the panel reports waiting for a fresh sample.
        CsvPanel.StatusText = !string.IsNullOrEmpty(session.Csv?.LastError)
            ? $"Recording stopped: {session.Csv!.LastError}"
            : CsvPanel.IsStopping
            ? "Writing remaining samples and closing the file…"
            : CsvPanel.IsRecording
            ? _connected && !session.HadGap
                ? "Recording • All monitored data except dq • Independent of the active tab and chart Pause"
                : "Recording is active; waiting for a fresh sample from this drive…"
            : session.Csv != null
            ? "Recording finished and the file is closed. Restarting requires selecting or confirming a file."
            : "Record until stopped • Actual interval depends on communication speed • Latest 20,000 samples in the chart";
        UpdateDriveTabHeader(session);
        UpdateFleetCommandAvailability();
        // Every refresh also surfaces any new recording errors, so a failure in a background log
        // shows up on the next UI update.
        ReportCsvErrors();
    }

    /// <summary>
    /// Gathers every session whose log has a LastError not yet shown and reports all of them as one
    /// IOException with one line per drive, such as "ID 3: message". While closing, it stays silent
    /// unless includeClosing is true.
    /// </summary>
    private void ReportCsvErrors(bool includeClosing = false)
    {
        // _showingCsvError stops re-entry while a report is in progress.
        if (_showingCsvError || (_closing && !includeClosing)) return;
        var pending = _detailSessions.Values
            .Where(session => !session.CsvErrorShown && !string.IsNullOrWhiteSpace(session.Csv?.LastError))
            .ToList();
        if (pending.Count == 0) return;
        // Sessions are marked before the report, so each error is announced at most once even if
        // reporting fails.
        foreach (var session in pending) session.CsvErrorShown = true;
        _showingCsvError = true;
        try
        {
            ApplicationErrors.Report(new IOException(string.Join("\n",
                pending.Select(session => $"ID {session.Address}: {session.Csv!.LastError}"))),
                "CSV recording stopped; the file may be incomplete", true);
        }
        finally
        {
            _showingCsvError = false;
        }
    }

    /// <summary>
    /// Stops every session that has a log object concurrently; Task.WhenAll waits for all of them,
    /// and if any StopAsync throws, the exception surfaces after the rest finish.
    /// </summary>
    private async Task StopAllCsvRecordingsAsync()
    {
        var sessions = _detailSessions.Values.Where(session => session.Csv != null).ToList();
        foreach (var session in sessions) session.CsvStopping = true;
        try
        {
            await Task.WhenAll(sessions.Select(async session => await session.Csv!.StopAsync()));
        }
        finally
        {
            // Errors are reported with includeClosing set, so failures during shutdown are still
            // shown.
            foreach (var session in sessions) session.CsvStopping = false;
            ReportCsvErrors(true);
        }
    }
    
    public ObservableCollection<MonitoredVariableValueItem> MonitoredVariableValues => _monitoredVariableValues;

    /// <summary>
    /// Resolves to a MelriDor folder under the user's local application data.
    /// </summary>
    private static string VariableSelectionFilePath => Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelriDor"), VariableSelectionFileName);

    /// <summary>
    /// Normal start: online mode, no preset fleet, and port discovery begins at once.
    /// </summary>
    public MainWindow() : this(false, null)
    {
    }

    /// <summary>
    /// Online mode that can hold back port discovery until a language has been chosen.
    /// </summary>
    internal MainWindow(bool waitForLanguageSelection)
        : this(false, null, waitForLanguageSelection)
    { }


    internal MainWindow(bool offlineTestMode, FleetConfiguration? initialConfiguration)
        : this(offlineTestMode, initialConfiguration, false)
    { }

    /// <summary>
    /// Offline construction with a connection-preparation callback; the whole chained constructor
    /// runs before the callback is stored, and a null callback throws.
    /// </summary>
    internal MainWindow(FleetConfiguration initialConfiguration, Action<CancellationToken> connectionPreparation)
        : this(true, initialConfiguration)
    {
        _offlineConnectionPreparation = connectionPreparation
            ?? throw new ArgumentNullException(nameof(connectionPreparation));
    }

    private readonly Dictionary<byte, ConfigurableDriveState> _configurableStates = new();
    private readonly Dictionary<(byte Slave, ConfigurableControlAlgorithm Algorithm), string>
        _configurableReferences = new();
    /// <summary>
    /// Single-permit semaphore, so only one configurable-control sequence runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _configurableSequenceGate = new(1, 1);
    private int _configurableRenderedGeneration = -1;

    private readonly Dictionary<byte, PmsmReadState> _pmsmSettings = new();
    private readonly Dictionary<byte, PmsmProbeState> _pmsmProbes = new();
    private readonly Dictionary<byte, PmsmSettingsDraft> _pmsmDrafts = new();
    private int _pmsmDisplayedGeneration = -1;
    private double _lastSpeedFrequencyHz = double.NaN;
    /// <summary>
    /// Concurrent dictionary keyed by slave address, one detail session per drive; the CSV methods
    /// enumerate its values.
    /// </summary>
    private readonly ConcurrentDictionary<byte, DriveDetailSession> _detailSessions = new();
    private readonly Dictionary<byte, List<McuVariable>> _restoredDriveVariables = new();
    private McuVariable[] _defaultDriveVariables = System.Array.Empty<McuVariable>();
    private readonly CommunicationTraceBuffer _communicationTrace = new(2000);
    private readonly ConcurrentDictionary<byte, CommunicationTraceEntry> _lastDriveCommunicationFailures = new();
    private readonly Dictionary<byte, DriveTelemetry> _fleetSamples = new();
    private readonly Dictionary<byte, ObservableCollection<FaultHistoryItem>> _driveHistories = new();
    
    // --- Member Variables ---
    private readonly Dictionary<byte, bool> _runCommands = new();
    private readonly Dictionary<byte, DateTimeOffset> _lastRunCommandTimes = new();
    private readonly Dictionary<byte, bool> _directions = new();
    private int _pollTimeoutMilliseconds = 200;
    private Dictionary<string, (float Value, DateTimeOffset TimestampUtc)> _latestVariableValues = new();

    private bool _forwardDirection = true;
    private int DriveCommandSource = -1;
    /// <summary>
    /// Single-permit semaphore serialising access to the Modbus link.
    /// </summary>
    private readonly SemaphoreSlim _modbusLock = new(1, 1);
    private List<McuVariable> ActiveVariablesToMonitor = new();
    private bool _needsSetpointRefresh = true;
    private readonly PendingDriveWrites _pendingDriveWrites = new();
    private readonly Dictionary<(byte Slave, ushort Address), string> _setpointDrafts = new();
    private readonly List<WorkspaceNavigationItem> _workspaceNavigationItems = new();
    private readonly List<InlinePanel> _inlinePanels = new();
    /// <summary>
    /// Volatile because other threads read it; discovery copies it once before its background
    /// probes start.
    /// </summary>
    private volatile byte _selectedSlaveAddress = 1;
    private readonly PlotModel _scopeModel = new();
    private readonly WpfPlotView _scopeView = new();
    private List<LineSeries> _signalSeries = new();
    /// <summary>
    /// Keys are compared ordinally, so variable keys that differ only in case stay separate.
    /// </summary>
    private Dictionary<string, LineSeries> _variableSeries = new(StringComparer.Ordinal);
    private readonly ObservableCollection<MonitoredVariableValueItem> _monitoredVariableValues = new();
    private readonly Dictionary<byte, int> _dismissedDriveFaults = new();
    private ObservableCollection<FaultHistoryItem> _faultHistory = new();
    private string _lastCommunicationHistoryState = "OFFLINE";

    /// <summary>
    /// Order matters: localization is set up before InitializeComponent, and controls are touched
    /// only after it. Offline test mode skips restoring the saved variable selection and port
    /// discovery; waitForLanguageSelection only defers the discovery.
    /// </summary>
    private MainWindow(bool offlineTestMode, FleetConfiguration? initialConfiguration, bool waitForLanguageSelection)
    {
        UiLocalization.Initialize();
        InitializeComponent();
        InlinePanelHost.KeyDown += InlinePanelHost_PreviewKeyDown;
        BtnSelectVariables.IsEnabled = true;
        BtnSelectVariables.ToolTip = "Select variables for live monitoring and charting.";
        ClearFaultHistoryButton.IsEnabled = true;
        ClearFaultHistoryButton.ToolTip = "Clear this drive's software log. Saved fault records on the controller remain unchanged.";
        HistoryTreeList.ItemsSource = _faultHistory;
        InitializeComboBoxes();
        btnStart.Click += btnStart_Click;
        InitializeScopeChart();
        Intial_Set = true;
        UpdateStartButtonVisual();
        UpdatePauseButtonVisual();
        SetCommunicationLed(false, "OFFLINE");
        UpdateMotorControlAvailability();
        if (!offlineTestMode)
        {
            RestorePersistedVariableSelection();
        }
        InitializeDriveDetails();
        InitializeFleet(initialConfiguration);
        InitializeWorkspaceNavigation();
        InitializeConnectionMonitor();
        InitializeLocalization();
        if (!offlineTestMode && !waitForLanguageSelection)
        {
            // Fire-and-forget; DetectDrivePortAsync catches and reports its own non-fatal
            // failures.
            _ = AutoSelectDrivePortAsync();
        }
    }

    // ============================================================
    // Startup and auto-connect
    // ============================================================
    private void InitializeComboBoxes()
    {
        RefreshComPortItems(null);

        cmbBaudRate.Items.Clear();
        cmbBaudRate.Items.Add("Auto Baud Rate");
        foreach (int baudRate in new[] { 300, 600, 1200, 2400, 4800, 9600, 14400, 19200, 38400, 57600, 115200 })
        {
            cmbBaudRate.Items.Add(baudRate);
        }
        // Index 0 is the "Auto Baud Rate" entry; the numeric rates follow it.
        cmbBaudRate.SelectedIndex = 0; // Default to "Auto Baud Rate"

        cmbDataBits.Items.Add(5);
        cmbDataBits.Items.Add(6);
        cmbDataBits.Items.Add(7);
        cmbDataBits.Items.Add(8);
        cmbDataBits.SelectedIndex = 3; // Default to 8

        // Enum.GetValues lists values in numeric order, so index 0 is Parity.None.
        cmbParity.ItemsSource = Enum.GetValues(typeof(Parity));
        cmbParity.SelectedIndex = 0;

        // In numeric order StopBits is None, One, Two, OnePointFive, so index 1 selects One.
        cmbStopBits.ItemsSource = Enum.GetValues(typeof(StopBits));
        cmbStopBits.SelectedIndex = 1;
    }

    /// <summary>
    /// Accepts only 1 to 247, the Modbus unicast address range. On bad input it focuses and selects
    /// the box; otherwise the result comes from TrySelectConnectionAddress.
    /// </summary>
    private bool TryApplySlaveAddress()
    {
        if (!byte.TryParse(txtSlaveAddress.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out byte address)
            || address is < 1 or > 247)
        {
            ShowNotice("Slave Address must be between 1 and 247.", "Connection Setup");
            txtSlaveAddress.Focus();
            txtSlaveAddress.SelectAll();
            return false;
        }

        return TrySelectConnectionAddress(address);
    }

    private void cboPort_DropDownOpened(object sender, EventArgs e)
    {
        RefreshComPortItems(cmbComPort.SelectedItem as string);
    }

    /// <summary>
    /// Rebuilds the port list in case-insensitive order, keeps the preferred port if it still
    /// exists, and otherwise picks the first port. With no ports the list is left empty with
    /// nothing selected.
    /// </summary>
    private void RefreshComPortItems(string? preferredPort)
    {
        string[] portNames = SerialPort.GetPortNames()
            .OrderBy(portName => portName, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        cmbComPort.Items.Clear();
        foreach (string portName in portNames)
        {
            cmbComPort.Items.Add(portName);
        }

        if (!string.IsNullOrWhiteSpace(preferredPort)
            && cmbComPort.Items.Contains(preferredPort))
        {
            cmbComPort.SelectedItem = preferredPort;
            return;
        }

        if (cmbComPort.Items.Count > 0)
        {
            cmbComPort.SelectedIndex = 0;
        }
    }


    internal Task<bool> DiscoverStartupDrivePortAsync() => AutoSelectDrivePortAsync();

    /// <summary>
    /// ??= caches the first task, so discovery runs at most once and every caller awaits the same
    /// result.
    /// </summary>
    private Task<bool> AutoSelectDrivePortAsync()
    {
        return _startupPortDiscoveryTask ??= DetectDrivePortAsync();
    }

    /// <summary>
    /// Probes each port on the thread pool through StartupPortDiscovery with a 2.5 s limit. It
    /// returns false when no ports exist, nothing answers, or the window's state changed meanwhile.
    /// </summary>
    private async Task<bool> DetectDrivePortAsync()
    {
        try
        {
            string[] portNames = SerialPort.GetPortNames()
                .OrderBy(portName => portName, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (portNames.Length == 0)
            {
                return false;
            }

            byte slaveAddress = _selectedSlaveAddress;
            var discovered = await StartupPortDiscovery.FindFirstAsync(
                portNames.Select(portName => new Func<CancellationToken, Task<SerialPortProbeResult?>>(
                    token => Task.Run(() => ProbeDrivePort(portName, slaveAddress, token)))),
                TimeSpan.FromMilliseconds(2500));
            // The user may have connected, started disconnecting or closed during the probe; the
            // result is then dropped so it cannot overwrite their settings.
            if (discovered is null
                || _blockedByApplicationError || _connecting || _connected || DisconnectInProgress || _closing)
                return false;
            RefreshComPortItems(discovered.PortName);
            // If the found port vanished from the refreshed list, no serial settings are applied.
            if (!string.Equals(cmbComPort.SelectedItem as string, discovered.PortName, StringComparison.OrdinalIgnoreCase))
                return false;
            cmbBaudRate.SelectedItem = discovered.BaudRate;
            cmbDataBits.SelectedItem = 8;
            cmbParity.SelectedItem = discovered.Parity;
            cmbStopBits.SelectedItem = discovered.StopBits;
            return true;
        }
        catch (Exception ex) when (!FailurePolicy.IsFatal(ex))
        {
            ApplicationErrors.Report(ex, "Automatically detecting communication ports", true);
            return false;
        }
    }

    /// <summary>
    /// Builds a Modbus RTU function 0x03 (read holding registers) frame for 14 registers starting
    /// at 0x0001. The CRC covers the first 6 bytes and is stored low byte first, as RTU framing
    /// requires.
    /// </summary>
    private static byte[] CreateStartupProbeRequest(byte slaveAddress)
    {
        var request = new byte[]
        {
            slaveAddress,
            0x03,
            0x00, 0x01,
            0x00, 0x0E,
            0x00, 0x00
        };
        ushort crc = DriveModbusRtuClient.CalculateCrc(request, 0, request.Length - 2);
        request[^2] = (byte)(crc & 0xFF);
        request[^1] = (byte)(crc >> 8);
        return request;
    }

    /// <summary>
    /// Ceiling division of 41,000 × 12 by the baud rate, plus 25 ms, clamped to 35–90 ms. At 9600
    /// baud: 501,599 / 9600 = 52, plus 25 gives 77. At 115200 the sum is 30 and becomes 35; at 300
    /// it is 1665 and becomes 90.
    /// </summary>
    private static int GetStartupProbeTimeout(int baudRate)
    {
        const int ByteAndFrameBits = 12;
        int expectedMilliseconds = (41_000 * ByteAndFrameBits + baudRate - 1) / baudRate;
        return Math.Max(
            35,
            Math.Min(90, expectedMilliseconds + 25));
    }

    /// <summary>
    /// Waits for one byte with the time still left, then takes whatever is already buffered and
    /// rescans the whole buffer after each chunk. It ends on a valid frame, on timeout, or once the
    /// 96-byte buffer is full.
    /// </summary>
    private static bool TryReadStartupProbeResponse(SerialPort port, byte slaveAddress, int timeoutMilliseconds)
    {
        var received = new byte[96];
        int receivedLength = 0;
        var responseTimer = Stopwatch.StartNew();

        while (responseTimer.ElapsedMilliseconds < timeoutMilliseconds && receivedLength < received.Length)
        {
            int remaining = Math.Max(
                1,
                timeoutMilliseconds - (int)responseTimer.ElapsedMilliseconds);
            port.ReadTimeout = remaining;
            try
            {
                int firstByte = port.ReadByte();
                // ReadByte returns -1 at end of stream; the loop then retries while time remains.
                if (firstByte < 0) continue;

                received[receivedLength++] = (byte)firstByte;
                int immediatePayload = Math.Min(port.BytesToRead, received.Length - receivedLength);
                if (immediatePayload > 0)
                {
                    receivedLength += port.Read(received, receivedLength, immediatePayload);
                }
                if (ContainsValidStartupProbeResponse(received, receivedLength, slaveAddress))
                {
                    return true;
                }
            }
            catch (TimeoutException)
            {
                break;
            }
        }

        return false;
    }

    /// <summary>
    /// Slides over the buffer looking for a 33-byte reply: address, 0x03, byte count 28 (14
    /// registers × 2), 28 data bytes and a 2-byte CRC. Leading stale bytes are skipped because
    /// every offset is tried.
    /// </summary>
    private static bool ContainsValidStartupProbeResponse(byte[] received, int receivedLength, byte slaveAddress)
    {
        const int registerCount = 14;
        const int responseFrameLength = 33;
        for (int offset = 0; offset + responseFrameLength <= receivedLength; offset++)
        {
            if (received[offset] != slaveAddress || received[offset + 1] != 0x03 || received[offset + 2] != 28)
                continue;
            // The CRC is read low byte first.
            ushort actualCrc = (ushort)(received[offset + responseFrameLength - 2]
                                        | received[offset + responseFrameLength - 1] << 8);
            // The controller can retain older bytes from a half-duplex master;
            // a valid CRC isolates the current response.
            ushort expectedCrc = DriveModbusRtuClient.CalculateCrc(received, offset, responseFrameLength - 2);
            if (actualCrc != expectedCrc) continue;
            // A frame with a valid CRC is accepted only if register 0 is at most 1500, register 1
            // is at most 3, and register 13 is 0 or within 0xA000–0xA0FF.
            ushort speedCommand = ReadStartupProbeRegister(received, offset, 0);
            ushort runStatus = ReadStartupProbeRegister(received, offset, 1);
            ushort latestEventIdentity = ReadStartupProbeRegister(received, offset, registerCount - 1);
            bool latestEventIdentityIsValid = latestEventIdentity is 0 or (>= 0xA000 and <= 0xA0FF);

            // This startup filter stays coarse and only rejects implausible summaries.
            bool speedIsPlausible = speedCommand <= 1500;
            bool runStatusIsPlausible = runStatus <= 3;
            if (speedIsPlausible && runStatusIsPlausible
                && latestEventIdentityIsValid)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Register data starts 3 bytes into the frame and is big-endian; index 13 reads bytes 29 and
    /// 30 from the frame start.
    /// </summary>
    private static ushort ReadStartupProbeRegister(byte[] response, int responseOffset, int registerIndex)
    {
        int dataOffset = responseOffset + 3 + registerIndex * 2;
        return (ushort)((response[dataOffset] << 8) | response[dataOffset + 1]);
    }
}
