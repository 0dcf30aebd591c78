/*
 * Connection lifecycle and scope chart parts of the main window: the connect/disconnect button,
 * opening the serial port (with automatic baud and frame detection through the startup probe),
 * releasing it, the communication LED and its history entries, and the signal scope with its
 * follow range, pause button and status line.
 */
using System.Globalization;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MelriDor.Charts;
using MelriDor.Configuration;
using MelriDor.Diagnostics;
using MelriDor.Infrastructure;
using MelriDor.Localization;
using NModbus;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace MelriDor;

public partial class MainWindow
{
    private static readonly OxyColor[] SignalScopeColors =
    [
        OxyColors.DeepSkyBlue, OxyColors.Orange, OxyColors.LimeGreen, OxyColors.Violet,
        OxyColors.Gold, OxyColors.Tomato, OxyColors.Cyan, OxyColors.White
    ];

    /// <summary>
    /// Nothing in the program creates a statistics reader yet; this token stands for its lifetime
    /// and is released when the window closes.
    /// </summary>
    private readonly CancellationTokenSource _statisticsReader = new();

    /// <summary>
    /// One button: connects when offline, cancels a running attempt, and disconnects when connected.
    /// </summary>
    private async void btnStart_Click(object sender, RoutedEventArgs e)
    {
        if (_connecting)
        {
            _connectionAttemptCancellation?.Cancel();
            return;
        }
        if (_connected)
        {
            await DisconnectAsync();
            RefreshConnectionMonitorState();
            return;
        }
        if (DisconnectInProgress || _closing || _blockedByApplicationError || !TryApplySlaveAddress())
            return;
        if (cmbComPort.SelectedItem is not string portName)
        {
            ShowNotice("Select a COM port.", "Connection Setup");
            return;
        }
        var settings = new ConnectionSettings
        {
            PortName = portName,
            AutoBaud = cmbBaudRate.SelectedItem is not int,
            BaudRate = cmbBaudRate.SelectedItem as int? ?? 0,
            DataBits = cmbDataBits.SelectedItem as int? ?? 8,
            Parity = cmbParity.SelectedItem as Parity? ?? Parity.None,
            StopBits = cmbStopBits.SelectedItem as StopBits? ?? StopBits.One,
            SlaveAddress = _selectedSlaveAddress,
            ResponseTimeoutMilliseconds = Math.Clamp(AppPreferences.Current.ResponseTimeoutMilliseconds, 200, 5000),
            MinimumRequestGapMilliseconds = Math.Clamp(AppPreferences.Current.MinimumRequestGapMilliseconds, 2, 100)
        };
        var attempt = new CancellationTokenSource();
        _connectionAttemptCancellation = attempt;
        _connecting = true;
        UpdateConnectionControlAvailability();
        SetCommunicationLed(false, "CONNECTING");
        try
        {
            Action<CancellationToken> open = _offlineConnectionPreparation ?? (token => OpenSerialPort(settings, token));
            await ConnectionWork.RunAsync(_modbusLock, open, CloseCurrentSerialPort, attempt.Token);
            if (_port is null)
                return;
            _hasEverConnected = true;
            _connected = true;
            StartFleetPolling();
            SetCommunicationLed(false, "WAITING");
        }
        catch (OperationCanceledException)
        {
            SetCommunicationLed(false, "OFFLINE");
        }
        catch (Exception ex) when (!FailurePolicy.IsFatal(ex))
        {
            SetCommunicationLed(false, "OFFLINE");
            ShowNotice(ex.Message, "Connection failed");
        }
        finally
        {
            _connecting = false;
            if (ReferenceEquals(_connectionAttemptCancellation, attempt))
                _connectionAttemptCancellation = null;
            attempt.Dispose();
            UpdateConnectionControlAvailability();
            RefreshConnectedPanelActions();
            UpdateStartButtonVisual();
            UpdateFleetCommandAvailability();
        }
    }

    /// <summary>
    /// Runs under the Modbus lock. With "Auto Baud Rate" the startup probe finds the rate and
    /// frame first; the opened port then carries the polling master and the drive client.
    /// </summary>
    private void OpenSerialPort(ConnectionSettings settings, CancellationToken token)
    {
        if (settings.AutoBaud)
        {
            var found = ProbeDrivePort(settings.PortName, settings.SlaveAddress, token)
                ?? throw new IOException(UiLocalization.T("No drive answered on ") + settings.PortName);
            settings.BaudRate = found.BaudRate;
            settings.DataBits = 8;
            settings.Parity = found.Parity;
            settings.StopBits = found.StopBits;
        }
        token.ThrowIfCancellationRequested();
        var port = new SerialPort(settings.PortName, settings.BaudRate, settings.Parity, settings.DataBits, settings.StopBits);
        _port = port;
        port.Open();
        _openedPortStream = port.BaseStream;
        _pollTimeoutMilliseconds = GetMonitorResponseTimeout(port, settings.ResponseTimeoutMilliseconds);
        port.ReadTimeout = port.WriteTimeout = _pollTimeoutMilliseconds;
        _master = new ModbusFactory().CreateRtuMaster(CreateMonitorStream(port, settings.MinimumRequestGapMilliseconds));
        _driveClient = new DriveModbusRtuClient(port, _modbusLock) { ResponseTimeoutMilliseconds = _pollTimeoutMilliseconds };
    }

    /// <summary>
    /// Tries every startup rate and frame on one port with the probe request; null when nothing
    /// valid answers, the port cannot be opened, or the scan was cancelled.
    /// </summary>
    private static SerialPortProbeResult? ProbeDrivePort(string portName, byte slaveAddress, CancellationToken token)
    {
        byte[] request = CreateStartupProbeRequest(slaveAddress);
        foreach (int baudRate in StartupProbeBaudRates)
        {
            foreach (var format in StartupProbeFormats)
            {
                if (token.IsCancellationRequested)
                    return null;
                using var port = new SerialPort(portName, baudRate, format.Parity, 8, format.StopBits) { WriteTimeout = 200 };
                try
                {
                    port.Open();
                    port.DiscardInBuffer();
                    port.Write(request, 0, request.Length);
                    if (TryReadStartupProbeResponse(port, slaveAddress, GetStartupProbeTimeout(baudRate)))
                        return new SerialPortProbeResult { PortName = portName, BaudRate = baudRate, Parity = format.Parity, StopBits = format.StopBits };
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or TimeoutException)
                {
                    return null;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Cancels a running attempt and releases the port; used on close and after an application error.
    /// </summary>
    private async Task Stop_CommunicationAsync()
    {
        _connectionAttemptCancellation?.Cancel();
        if (_connected || _port is not null)
            await DisconnectAsync();
    }

    /// <summary>
    /// Runs under the Modbus lock: drops the master and client, then closes the stream and the
    /// port. Device-removal errors are logged; any other failure leaves _port set and is raised.
    /// </summary>
    private void CloseCurrentSerialPort()
    {
        SerialPort? port = _port;
        Stream? stream = _openedPortStream;
        _master = null;
        _driveClient = null;
        DetachMonitorStream();
        _openedPortStream = null;
        if (port is not null)
        {
            foreach (Exception error in SerialPortLifetime.Release(stream!, port.Dispose))
                ApplicationErrors.Report(error, "Releasing the serial port", false);
        }
        _port = null;
    }

    /// <summary>
    /// A port that stopped being open while connected (for example an unplugged adapter) is
    /// released through the normal disconnect.
    /// </summary>
    private async Task ReleaseClosedSerialPortAsync(int generation)
    {
        SerialPort? port = _port;
        if (!_connected || DisconnectInProgress || _closing || port is null || port.IsOpen
            || generation != Volatile.Read(in _connectionGeneration))
            return;
        await DisconnectAsync();
        ShowNotice("The serial port was closed by the system. Check the cable and connect again.", "Connection lost");
    }

    /// <summary>
    /// Reports a cleanup that finished after the disconnect stopped waiting for it.
    /// </summary>
    private async Task ObserveLateSerialCleanupAsync(Task cleanup)
    {
        try
        {
            await cleanup;
        }
        catch (Exception ex) when (!FailurePolicy.IsFatal(ex))
        {
            ApplicationErrors.Report(ex, "Releasing the serial port after the disconnect timed out", false);
        }
    }

    private void UpdateConnectionControlAvailability()
    {
        bool editable = !_connecting && !_connected && !DisconnectInProgress && !_blockedByApplicationError && !_closing;
        foreach (var control in new Control[] { cmbComPort, cmbBaudRate, cmbDataBits, cmbParity, cmbStopBits, txtSlaveAddress })
            control.IsEnabled = editable;
        btnStart.IsEnabled = !DisconnectInProgress && !_blockedByApplicationError && !_closing;
        btnStart.Content = UiLocalization.T(_blockedByApplicationError ? "RESTART REQUIRED"
            : DisconnectInProgress ? "DISCONNECTING..."
            : _connecting ? "CANCEL CONNECTION"
            : _connected ? "DISCONNECT" : "CONNECT");
        RefreshConnectionMonitorState();
    }

    /// <summary>
    /// Shows the link status; after the first connection each change of status is logged in the
    /// selected drive's history.
    /// </summary>
    private void SetCommunicationLed(bool online, string status)
    {
        CommunicationStatusText.Text = UiLocalization.T(status);
        CommunicationStatusText.Foreground = online ? (Brush)FindResource("SuccessBrush")
            : status.Contains("ERROR", StringComparison.Ordinal) ? (Brush)FindResource("DangerBrush")
            : status == "OFFLINE" ? Brushes.Gray : (Brush)FindResource("WarningBrush");
        if (_hasEverConnected && status != _lastCommunicationHistoryState)
            AddHistoryEntry("COMM", status, "Communication", status);
        _lastCommunicationHistoryState = status;
    }

    private void AddHistoryEntry(string kind, string code, string title, string message)
    {
        _faultHistory.Insert(0, new FaultHistoryItem
        {
            Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            Summary = title + "  [" + kind + " " + code + "]",
            Details = message,
            DisplayAddress = _selectedSlaveAddress,
            DisplayTitleSource = title,
            DisplayEventSource = kind,
            DisplayCode = code
        });
        while (_faultHistory.Count > MaxFaultHistoryEntries)
            _faultHistory.RemoveAt(_faultHistory.Count - 1);
    }

    private static LineSeries CreateSignalSeries(string title, OxyColor color)
        => new() { Title = title, Color = color, StrokeThickness = 1.5 };

    /// <summary>
    /// Builds the scope: sample and value axes, the eight drive signals, the pan controller,
    /// the follow controller and the hover readout, hosted in ScopeHost.
    /// </summary>
    private void InitializeScopeChart()
    {
        _sampleAxis = new ScopeLinearAxis { Position = AxisPosition.Bottom, Title = "Sample", Minimum = 0, Maximum = 100 };
        _valueAxis = new LinearAxis { Position = AxisPosition.Left, Title = "Value", Minimum = -400, Maximum = 400 };
        _scopeModel.Axes.Add(_sampleAxis);
        _scopeModel.Axes.Add(_valueAxis);
        _signalSeries = SignalScopeEnglishTitles.Select((title, i) => CreateSignalSeries(title, SignalScopeColors[i])).ToList();
        foreach (var series in _signalSeries)
            _scopeModel.Series.Add(series);
        _scopeView.Model = _scopeModel;
        _scopeView.Controller = ScopeInteractionController.Create();
        _chartFollow = new ScopeFollowController(_sampleAxis, UpdateChartStatus);
        _scopeHoverTracker = new ScopeHoverTracker(_scopeView, _scopeModel, _sampleAxis);
        var host = new Grid();
        host.Children.Add(_scopeView);
        host.Children.Add(_scopeHoverTracker);
        ScopeHost.Content = host;
        ZoomSlider.ValueChanged += (_, _) =>
        {
            if (!Intial_Set) return;
            UpdateFollowRange();
            _scopeModel.InvalidatePlot(false);
        };
    }

    /// <summary>
    /// While following, the sample axis shows the last ZoomSlider×2 samples (50 gives 0–100).
    /// </summary>
    private void UpdateFollowRange()
    {
        double window = Math.Max(10, ZoomSlider.Value * 2);
        double maximum = Math.Max(window, index);
        _chartFollow?.UpdateRange(maximum - window, maximum);
    }

    private void UpdatePauseButtonVisual()
    {
        PauseChartButton.Content = PauseFlag ? CreateResumeButtonContent() : CreatePauseButtonContent();
        UpdateChartStatus();
    }

    private void UpdateChartStatus()
    {
        ChartStatusText.Text = UiLocalization.T(PauseFlag ? "PAUSED"
            : _chartFollow?.IsFollowingLatest == false ? "HISTORY" : "LIVE");
    }

    private void PauseChart_Click(object sender, RoutedEventArgs e)
    {
        PauseFlag = !PauseFlag;
        if (CurrentDriveSession != null)
            CurrentDriveSession.History.IsPaused = PauseFlag;
        UpdatePauseButtonVisual();
    }

    private void SignalSwitch_Click(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox { Tag: string tag } box && int.TryParse(tag, out int i) && i < _signalSeries.Count)
        {
            _signalSeries[i].IsVisible = box.IsChecked == true;
            _scopeModel.InvalidatePlot(false);
        }
    }

    private async void BtnServiceIntelligence_Click(object sender, RoutedEventArgs e)
        => await ShowInlinePanelAsync(new ServiceIntelligenceWindow(_port!, _modbusLock, _selectedSlaveAddress), "Service Intelligence");

    private async void BtnModbusStudio_Click(object sender, RoutedEventArgs e)
        => await ShowInlinePanelAsync(new ModbusStudioWindow(_port!, _modbusLock, _selectedSlaveAddress), "Modbus Studio");

    private void ClearFaultHistory_Click(object sender, RoutedEventArgs e) => _faultHistory.Clear();
}
