/*
 * Polls several drives over one bus and shows the results for the selected one. A thread-pool
 * timer calls ReadModbus, which admits one poll at a time; PollFleetAsync then reads one scheduled
 * drive under the Modbus lock and hands the result to the dispatcher, which updates the overview
 * and, if still current, the selected drive's display. A one-second freshness timer ages values
 * and downgrades the selection once samples outlive FleetStaleAfter. The counters
 * _connectionGeneration and _selectionGeneration let results from an earlier connection or
 * selection be discarded instead of applied.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MelriDor.Diagnostics;
using MelriDor.Fleet;
using MelriDor.Infrastructure;

namespace MelriDor;

public partial class MainWindow
{
    /// <summary>
    /// Uses the given configuration or loads one, keeping any load warning to show later through
    /// BeginInvoke. Calling this again would attach every handler a second time and start a second
    /// freshness timer.
    /// </summary>
    private void InitializeFleet(FleetConfiguration? initialConfiguration = null)
    {
        string? warning = null;
        _fleetConfiguration = initialConfiguration ?? FleetConfiguration.Load(out warning);
        ApplyFleetConfiguration();
        FleetOverview.DriveSelected += address => SelectDrive(address, showDetails: true);
        FleetOverview.ConfigureRequested += async (_, _) => await ConfigureFleetAsync();
        FleetOverview.ModelSelectionRequested += async (_, _) => await ChooseSelectedDriveModelAsync();
        // Switches to the connection tab. When _connected is set it runs the start button
        // handler directly; otherwise it focuses the port list.
        FleetOverview.ConnectRequested += (_, _) =>
        {
            MainWorkspaceTabs.SelectedItem = ConnectionTab;
            if (_connected)
                btnStart_Click(btnStart, new RoutedEventArgs());
            else cmbComPort.Focus();
        };
        _fleetFreshnessTimer = new()
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        // Each tick re-ages the overview and variable values. It flags a gap once per detail
        // session whose last sample is older than FleetStaleAfter, and HadGap stops the flag from
        // repeating. It also invalidates the selected drive with STALE DATA when that drive's last
        // sample is too old.
        _fleetFreshnessTimer.Tick += (_, _) =>
        {
            FleetOverview.RefreshFreshness(DateTimeOffset.UtcNow);
            RefreshLatestVariableValues(DateTimeOffset.UtcNow);
            foreach (var session in _detailSessions.Values)
            {
                if (session.LastSample != null && !session.HadGap && DateTimeOffset.UtcNow - session.LastSample.SampledAt > FleetStaleAfter)
                    MarkDriveSampleGap(session.Address, true);
                UpdateDriveTabHeader(session);
            }
            RefreshCsvPanel();
            RefreshConnectionMonitorState();
            ReleaseClosedSerialPortAsync(Volatile.Read(in _connectionGeneration));
            if ((_selectedDriveOnline || _selectedDriveRecovering)
                && DateTimeOffset.UtcNow - _selectedSampleTime > FleetStaleAfter)
                InvalidateSelectedDrive("STALE DATA");
        };
        _fleetFreshnessTimer.Start();
        if (!string.IsNullOrWhiteSpace(warning))
            Dispatcher.BeginInvoke(() => ShowNotice(warning, "Drive configuration"));
    }

    /// <summary>
    /// Estimates one full polling round and allows three of them. For each enabled drive it adds
    /// the timer interval (at least 20 ms), the poll timeout and 50 ms. A drive with a detail
    /// session and variables adds the 250 ms variable-read budget plus another timeout. Example:
    /// interval 100, timeout 500, three drives with one having variables gives 650+650+1400 = 2700
    /// ms, so 8.1 s. A single plain drive gives 1950 ms, which is raised to the 5 s floor.
    /// </summary>
    private TimeSpan FleetStaleAfter
    {
        get
        {
            double drivePeriodMilliseconds = 0;
            foreach (var drive in _fleetConfiguration?.Drives.Where(d => d.Enabled) ?? Enumerable.Empty<DriveDefinition>())
            {
                var detailRead = _detailSessions.TryGetValue(drive.Address, out var session)
                    && session.Variables.Length > 0
                    ? 250 + _pollTimeoutMilliseconds
                    : 0;
                drivePeriodMilliseconds += Math.Max(20, _interval)
                    + _pollTimeoutMilliseconds + 50 + detailRead;
            }
            return TimeSpan.FromMilliseconds(
                Math.Max(5000, drivePeriodMilliseconds * 3));
        }
    }

    /// <summary>
    /// Clears pending changes and saves the current view before rebuilding. _changingDrive stops
    /// the picker's SelectionChanged handler from treating programmatic updates as user choices. At
    /// least one drive must be enabled, because the fallback selection takes enabled[0].
    /// </summary>
    private void ApplyFleetConfiguration()
    {
        ClearPendingDriveChanges();
        SaveSelectedDriveView();
        _changingDrive = true;
        try
        {
            var enabled = _fleetConfiguration!.Drives.Where(d => d.Enabled).ToList();
            FleetOverview.SetDrives(_fleetConfiguration.Drives);
            foreach (var drive in enabled)
            {
                // A drive with no remembered direction is shown as forward.
                FleetOverview.SetSelectedDirection(drive.Address,
                    !_directions.TryGetValue(drive.Address, out var forward) || forward);
            }
            FleetDrivePicker.ItemsSource = enabled;
            // If the selected address was removed or disabled, selection falls back to the first
            // enabled drive.
            if (!enabled.Any(d => d.Address == _selectedSlaveAddress))
                _selectedSlaveAddress = enabled[0].Address;
            FleetDrivePicker.SelectedValue = _selectedSlaveAddress;
            FleetOverview.SetSelectedAddress(_selectedSlaveAddress);
            txtSlaveAddress.Text = _selectedSlaveAddress.ToString(System.Globalization.CultureInfo.InvariantCulture);
            SynchronizeDriveTabs(enabled);
            ActiveDriveText.Text = enabled.First(d => d.Address == _selectedSlaveAddress).Name
                + "   •   ID " + _selectedSlaveAddress;
            // Recomputed here because the threshold depends on which drives are enabled.
            FleetOverview.StaleAfter = FleetStaleAfter;
            ResetSelectedDriveDisplay();
        }
        finally { _changingDrive = false; }
    }

    /// <summary>
    /// Editing is allowed only when _connected is not set and no recording is active; otherwise
    /// the window opens with allowEdit false. After the panel closes, every condition is checked
    /// again because state can change while it is open. The result is saved before it is adopted,
    /// so a failed save leaves the current configuration in use.
    /// </summary>
    private async Task ConfigureFleetAsync()
    {
        if (_blockedByApplicationError || _connecting || DisconnectInProgress || _driveCommandBusy || _closing) return;
        bool allowEdit = !_connected && !HasActiveRecordings;
        var window = new FleetConfigurationWindow(_fleetConfiguration, FleetOverview.Drives, allowEdit) { Owner = this };
        bool? result = await ShowInlinePanelAsync(window, "Manage drives");
        if (result != true || !allowEdit || _connected || _connecting || DisconnectInProgress
            || HasActiveRecordings || _closing || _blockedByApplicationError || window.Result is null)
            return;
        try { window.Result.Save(); }
        catch (Exception exception) when (!FailurePolicy.IsFatal(exception))
        { ApplicationErrors.Report(exception, "Saving drive configuration"); return; }
        _fleetConfiguration = window.Result;
        ApplyFleetConfiguration();
    }

    /// <summary>
    /// An address that is already enabled is simply selected. Otherwise the address can only be
    /// changed for a single-drive list, and not while a CSV recording runs. A drive still carrying
    /// the default name for its old address is renamed to the default for the new one; a custom
    /// name is kept. Returns false whenever the address could not be selected.
    /// </summary>
    private bool TrySelectConnectionAddress(byte address)
    {
        if (_fleetConfiguration is null) return false;

        var alreadyDefined = _fleetConfiguration.Drives.Any(d => d.Enabled && d.Address == address);
        if (!alreadyDefined)
        {
            if (HasActiveRecordings)
            {
                ShowNotice("Finish CSV recording before changing the drive address.", "CSV recording is active");
                return false;
            }

            if (_fleetConfiguration.Drives.Count != 1)
            {
                ShowNotice("This address is not in the active drive list. Add it in network settings.", "Select drive");
                return false;
            }

            // Works on copies so the live configuration stays untouched if saving fails.
            var replaced = new FleetConfiguration
            {
                Drives = _fleetConfiguration.Drives.Select(d => d.Copy()).ToList()
            };
            var previousAddress = replaced.Drives[0].Address;
            var defaultName = FleetConfiguration.DefaultDriveName(previousAddress);
            replaced.Drives[0].Address = address;
            if (replaced.Drives[0].Name == defaultName)
                replaced.Drives[0].Name = FleetConfiguration.DefaultDriveName(address);
            try { replaced.Save(); }
            catch (Exception exception) when (!FailurePolicy.IsFatal(exception))
            { ApplicationErrors.Report(exception, "Saving communication settings"); return false; }
            _fleetConfiguration = replaced;
            ApplyFleetConfiguration();
        }

        SelectDrive(address, showDetails: false);
        return true;
    }

    /// <summary>
    /// Programmatic changes are ignored. SelectDrive can refuse, for example while a command is
    /// busy; in that case _selectedSlaveAddress is unchanged and the picker is set back to it under
    /// the same guard.
    /// </summary>
    private void FleetDrivePicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_changingDrive) return;
        if (FleetDrivePicker.SelectedValue is not byte address) return;
        SelectDrive(address, showDetails: false);
        if (address != _selectedSlaveAddress)
        {
            _changingDrive = true;
            try { FleetDrivePicker.SelectedValue = _selectedSlaveAddress; }
            finally { _changingDrive = false; }
        }
    }

    private async void FleetConfigure_Click(object sender, RoutedEventArgs e)
    {
        await ConfigureFleetAsync();
    }

    /// <summary>
    /// Ignores addresses that are unknown or disabled, and ignores calls while an error, command or
    /// shutdown blocks changes. The details view is also kept when the current tab is a drive tab
    /// (its Tag is a byte), so switching drives from there stays on the details view.
    /// </summary>
    private void SelectDrive(byte address, bool showDetails)
    {
        if (_blockedByApplicationError || _driveCommandBusy || _closing) return;
        if (_fleetConfiguration is null || !_fleetConfiguration.Drives.Any(d => d.Enabled && d.Address == address))
            return;
        var showingDetails = showDetails
            || (MainWorkspaceTabs.SelectedItem is TabItem existingTab
                && existingTab.Tag is byte);
        if (address != _selectedSlaveAddress)
        {
            SaveSelectedDriveView();
            // Stores the outgoing drive's run command and direction so they can be restored when
            // it is selected again.
            _runCommands[_selectedSlaveAddress] = StartMotor;
            _directions[_selectedSlaveAddress] = _forwardDirection;
            _selectedSlaveAddress = address;
            // Bumping the selection counter makes in-flight poll results and failures for the
            // previous selection skip the selected-drive display.
            Interlocked.Increment(ref _selectionGeneration);
            _changingDrive = true;
            FleetDrivePicker.SelectedValue = address;
            _changingDrive = false;
            FleetOverview.SetSelectedAddress(address);
            txtSlaveAddress.Text = address.ToString(
                System.Globalization.CultureInfo.InvariantCulture);
            ActiveDriveText.Text = _fleetConfiguration.Drives
                .First(d => d.Enabled && d.Address == address).Name + "   •   ID " + address;
            AttachSelectedDriveView();
            ResetSelectedDriveDisplay();
        }
        if (showingDetails)
            ShowSelectedDriveDetails();
    }

    /// <summary>
    /// Returns the selected-drive view to a no-data state. A _selectedSampleTime of MinValue means
    /// no sample since selection, which makes a later poll failure go straight to DATA LOST.
    /// _needsSetpointRefresh makes the next applied sample restore the setpoint drafts. StartMotor
    /// stays false until telemetry or an acknowledged command sets it.
    /// </summary>
    private void ResetSelectedDriveDisplay()
    {
        _selectedCommunicationFailure = null;
        _selectedDriveOnline = false;
        _selectedDriveRecovering = false;
        _selectedSampleTime = DateTimeOffset.MinValue;
        _needsSetpointRefresh = true;
        DriveCommandSource = -1;
        StartMotor = false;
        _forwardDirection = !_directions.TryGetValue(
            _selectedSlaveAddress, out var forward) || forward;
        FleetOverview.SetSelectedDirection(_selectedSlaveAddress, _forwardDirection);
        StopTimer();
        UpdateOperationTimeDisplay();
        _lastLoggedFaultCode = CurrentDriveSession?.LastFault;
        _lastCommunicationHistoryState = CurrentDriveSession?.LastCommunication ?? "OFFLINE";
        _warningWindow?.CloseForShutdown();
        // Fault history is kept per address and created the first time a drive is selected.
        if (!_driveHistories.TryGetValue(_selectedSlaveAddress, out var history))
            _driveHistories[_selectedSlaveAddress] = history = new ObservableCollection<FaultHistoryItem>();
        _faultHistory = history;
        HistoryTreeList.ItemsSource = history;
        ClearSelectedMeasurements();
        RefreshDriveModelPanel();
        RestoreSetpointDrafts();
        SetMonitoredVariableValuesUnavailable();
        SetCommunicationLed(false, _connected ? "WAITING" : "OFFLINE");
        UpdateStartButtonVisual();
        UpdateFleetCommandAvailability();
    }

    private void ClearSelectedMeasurements()
    {
        // Avoid stale measurements remaining visible across address selections.
        foreach (var label in new[] {
            Irms, Vrms, Vdc, Freq, Vq, Vd, Iq, Id, cosphi, MotorSpeed,
            Current, OutputVOL, DcBus, Drive_Temp })
            label.Content = "—";
        ClearSpeedDisplay();
        UpdateCurrentGaugeValue(0);
        UpdateOutputVOLGaugeValue(0);
        UpdateDcBusGaugeValue(0);
        UpdateDriveThermometerValue(0);
        // Dimmed to 0.4 when no data is shown, 0.65 while retrying on last data and 1 once a
        // sample is applied.
        GroupBox4.Opacity = 0.4;
    }

    private void RememberSelectedDirection(byte address, bool forward)
    {
        _directions[address] = forward;
        FleetOverview.SetSelectedDirection(address, forward);
        if (address == _selectedSlaveAddress) _forwardDirection = forward;
    }

    /// <summary>
    /// Unlike ResetSelectedDriveDisplay, this also drops the latest variable values and the
    /// acknowledged direction. It leaves the fault history and setpoint drafts in place.
    /// </summary>
    private void InvalidateSelectedDrive(string status)
    {
        FleetOverview.ClearAcknowledgedDirection(_selectedSlaveAddress);
        _selectedDriveOnline = false;
        _selectedDriveRecovering = false;
        _latestVariableValues.Clear();
        DriveCommandSource = -1;
        StopTimer();
        SetCommunicationLed(false, status);
        SetMonitoredVariableValuesUnavailable();
        ClearSelectedMeasurements();
        UpdateFleetCommandAvailability();
    }

    /// <summary>
    /// A failure is treated as transient only while there have been at most two consecutive
    /// failures and the last sample is still within FleetStaleAfter. Example: after the first or
    /// second failure on recent data the drive shows as recovering; after the third it is
    /// unavailable even if its data is recent. The selected display changes only if selection has
    /// not moved since the poll began.
    /// </summary>
    private void HandleDrivePollFailure(byte address, int selection, int consecutiveFailures)
    {
        var lastDataIsFresh = consecutiveFailures <= 2
            && _fleetSamples.TryGetValue(address, out var lastSample)
            && DateTimeOffset.UtcNow - lastSample.SampledAt <= FleetStaleAfter;
        MarkDriveSampleGap(address, !lastDataIsFresh);
        _lastDriveCommunicationFailures.TryGetValue(address, out var failure);
        var failureSummary = CommunicationFailureSummary(failure);
        if (lastDataIsFresh)
            FleetOverview.MarkRecovering(address, failureSummary);
        else
            FleetOverview.MarkUnavailable(address, failureSummary);

        if (address != _selectedSlaveAddress || selection != _selectionGeneration) return;
        _selectedCommunicationFailure = failure;
        // With no sample since selection there is no last data to keep showing, so this also
        // counts as lost.
        if (!lastDataIsFresh || _selectedSampleTime == DateTimeOffset.MinValue)
        {
            InvalidateSelectedDrive("DATA LOST");
            return;
        }
        _selectedDriveOnline = false;
        _selectedDriveRecovering = true;
        DriveCommandSource = -1;
        StopTimer();
        GroupBox4.Opacity = 0.65;
        SetCommunicationLed(false, "RETRYING • LAST DATA");
        UpdateFleetCommandAvailability();
    }

    /// <summary>
    /// Needs an open _port and a configuration. The generation is incremented before the timer is
    /// created so every callback carries it as state. Per-drive results from an earlier connection
    /// are cleared and each session is marked with a gap. The timer fires at once, then every
    /// _interval ms on the thread pool, so callbacks can overlap.
    /// </summary>
    private void StartFleetPolling()
    {
        if (_blockedByApplicationError)
            throw new InvalidOperationException("Restart is required after an application error.");
        _fleetSchedule = new(_fleetConfiguration!.Drives);
        _connectionCancellation = new();
        var generation = Interlocked.Increment(ref _connectionGeneration);
        ClearPendingDriveChanges();
        foreach (var session in _detailSessions.Values)
        {
            MarkDriveSampleGap(session.Address, true);
            session.AcknowledgedRunCommand = null;
        }
        _fleetSamples.Clear();
        _lastDriveCommunicationFailures.Clear();
        _selectedCommunicationFailure = null;
        _runCommands.Clear();
        _lastRunCommandTimes.Clear();
        FleetOverview.MarkAllDisconnected();
        FleetOverview.StaleAfter = FleetStaleAfter;
        FleetOverview.SetConnected(true);
        FleetOverview.BusStatus = _port!.PortName + "  •  " + _port.BaudRate + " baud  •  RS-485 / RTU";
        ResetSelectedDriveDisplay();
        _timer = new(ReadModbus, generation, 0, _interval);
        UpdateFleetCommandAvailability();
    }

    /// <summary>
    /// The generation is incremented first, so a poll already in flight discards its result when it
    /// reaches the dispatcher.
    /// </summary>
    private void CancelFleetPolling()
    {
        Interlocked.Increment(ref _connectionGeneration);
        ClearPendingDriveChanges();
        _connectionCancellation?.Cancel();
        _timer?.Dispose();
        _timer = null;
        FleetOverview.SetConnected(false);
        FleetOverview.MarkAllDisconnected();
        FleetOverview.BusStatus = "Disconnected";
        foreach (var session in _detailSessions.Values)
        {
            MarkDriveSampleGap(session.Address, true);
            session.AcknowledgedRunCommand = null;
        }
        _fleetSamples.Clear();
        _lastDriveCommunicationFailures.Clear();
        _selectedCommunicationFailure = null;
        _runCommands.Clear();
        _lastRunCommandTimes.Clear();
        InvalidateSelectedDrive("OFFLINE");
    }

    /// <summary>
    /// Skips the tick when its generation is out of date, _connected is not set, or another
    /// poll still holds _pollActive. CompareExchange claims that slot, and only the claimant
    /// releases it. Cancellation is ignored only while closing, disconnecting or blocked by an
    /// error. All other non-fatal exceptions are reported here, since nothing awaits this async
    /// void callback.
    /// </summary>
    private async void ReadModbus(object? state)
    {
        var ownsPollingSlot = false;
        try
        {
            if (_blockedByApplicationError || state is not int generation
                || generation != Volatile.Read(in _connectionGeneration) || !_connected
                || Interlocked.CompareExchange(ref _pollActive, 1, 0) != 0)
                return;
            ownsPollingSlot = true;
            await PollFleetAsync(generation);
        }
        catch (OperationCanceledException exception) when (!FailurePolicy.IsFatal(exception) && (_closing || DisconnectInProgress || _blockedByApplicationError)) { }
        catch (Exception exception) when (!FailurePolicy.IsFatal(exception))
        {
            try { await HandleUnexpectedApplicationErrorAsync(exception, "Monitoring drives"); return; }
            catch (Exception reportingException) when (!FailurePolicy.IsFatal(reportingException))
            { ApplicationErrors.Report(reportingException, "Stopping drive monitoring"); return; }
        }
        finally { if (ownsPollingSlot) Interlocked.Exchange(ref _pollActive, 0); }
    }

    /// <summary>
    /// Runs in two phases: bus I/O under _modbusLock, then UI work on the dispatcher. WaitAsync(0)
    /// does not wait, so the tick is skipped while another operation holds the bus. An address of 0
    /// means no drive was taken from the schedule.
    /// </summary>
    private async Task PollFleetAsync(int generation)
    {
        byte address = 0;
        var selection = Volatile.Read(in _selectionGeneration);
        var schedule = _fleetSchedule;
        DriveTelemetry? sample = null;
        Dictionary<string, float> dynamicValues = [];
        Dictionary<string, DateTimeOffset> dynamicTimes = [];
        var variableRevision = -1;
        var dynamicFailed = false;
        Exception? failure = null;
        var consecutiveFailures = 0;
        var locked = false;
        try
        {
            locked = await _modbusLock.WaitAsync(0);
            if (!locked || _blockedByApplicationError || !_connected || DisconnectInProgress
                || generation != Volatile.Read(in _connectionGeneration) || _master is null || _port is null
                || !_port.IsOpen || !schedule.TryTakeNext(DateTimeOffset.UtcNow, out address))
                return;
            sample = DriveTelemetry.FromRegisters(
                address, ReadMonitorHoldingRegisters(address, 1, 14), DateTimeOffset.UtcNow);
            // Success is marked before the variable reads, whose own failures are caught inside
            // the loop and never count against the drive.
            schedule.MarkSuccess(address);
            if (_detailSessions.TryGetValue(address, out var session))
            {
                // The revision is captured so the loop stops if the variable list changes
                // mid-read. It is also passed to RecordDriveSample with the values.
                variableRevision = Volatile.Read(in session.VariableRevision);
                var variables = session.Variables;
                // Reads at most eight variables per poll, round-robin through VariableCursor, and
                // stops once 250 ms have passed after the first read. Example: with 20 variables
                // the drive's polls read indices 0–7, 8–15, then 16–19 and 0–3.
                var dynamicReadCount = Math.Min(8, variables.Length);
                var dynamicReadWatch = System.Diagnostics.Stopwatch.StartNew();
                for (var index = 0; index < dynamicReadCount; index++)
                {
                    if (index > 0 && dynamicReadWatch.ElapsedMilliseconds >= 250) break;
                    var variable = variables[session.VariableCursor % variables.Length];
                    session.VariableCursor = (session.VariableCursor + 1) % variables.Length;
                    if (generation != Volatile.Read(in _connectionGeneration)
                        || variableRevision != Volatile.Read(in session.VariableRevision)) break;
                    // A failed read, or an address beyond the last register, stores NaN for that
                    // variable and ends the batch. The main sample still counts as a success and is
                    // shown as PARTIAL DATA.
                    try
                    {
                        double value = ReadMcuVariable(address, variable);
                        // Divide divides by ScaleValue but keeps the raw value when ScaleValue is
                        // 0; any other mode multiplies. Example: raw 1500 with Divide and 10 gives
                        // 150.
                        value = variable.ScaleMode == "Divide"
                            ? variable.ScaleValue == 0 ? value : value / variable.ScaleValue
                            : value * variable.ScaleValue;
                        var key = GetPersistentVariableKey(variable);
                        dynamicValues[key] = (float)value;
                        dynamicTimes[key] = DateTimeOffset.UtcNow;
                    }
                    catch (Exception exception) when (IsExpectedCommunicationError(exception) || exception is ArgumentException)
                    { dynamicValues[GetPersistentVariableKey(variable)] = float.NaN; dynamicFailed = true; break; }
                }
            }
        }
        catch (Exception exception) when (IsExpectedCommunicationError(exception))
        {
            failure = exception;
            // A failure before any drive was taken is not attributed to a drive.
            if (address != 0)
            {
                schedule.MarkFailure(address, DateTimeOffset.UtcNow);
                consecutiveFailures = schedule.GetConsecutiveFailures(address);
            }
        }
        finally { if (locked) _modbusLock.Release(); }

        if (address == 0 || Dispatcher.HasShutdownStarted) return;
        try
        {
            // Checks the generation again because the connection may have been cancelled while the
            // bus work ran. The overview is always updated, but the selected display only when
            // address and selection still match.
            await Dispatcher.InvokeAsync(() =>
            {
                if (_blockedByApplicationError || _closing || !_connected || generation != _connectionGeneration) return;
                if (failure is not null)
                {
                    HandleDrivePollFailure(address, selection, consecutiveFailures);
                    return;
                }
                _fleetSamples[address] = sample!;
                FleetOverview.UpdateTelemetry(address, sample!, sample!.SampledAt);
                RecordDriveSample(sample!, dynamicValues, dynamicTimes, variableRevision);
                if (address == _selectedSlaveAddress && selection == _selectionGeneration)
                    ApplySelectedDriveSample(sample!, dynamicValues, dynamicFailed);
                FlushPendingDriveChangesAsync(address);
            });
        }
        catch (TaskCanceledException exception) when (!FailurePolicy.IsFatal(exception)
            && (Dispatcher.HasShutdownStarted || _closing || _blockedByApplicationError)) { }
    }

    /// <summary>
    /// Uses the sample's reported running state unless the sample was taken before the last run
    /// command; in that case the acknowledged command wins. A drive that reports no state also
    /// falls back to the command. Example: a command at 10.0 s and a sample from 9.8 s reporting
    /// stopped still show running. The result is written back to _runCommands. Setpoint drafts are
    /// restored once per selection.
    /// </summary>
    private void ApplySelectedDriveSample(DriveTelemetry sample,
        Dictionary<string, float> dynamicValues, bool dynamicFailed)
    {
        _selectedCommunicationFailure = dynamicFailed
            && _lastDriveCommunicationFailures.TryGetValue(sample.Address, out var failure) ? failure : null;
        _selectedDriveOnline = true;
        _selectedDriveRecovering = false;
        _selectedSampleTime = sample.SampledAt;
        GroupBox4.Opacity = 1;
        SetCommunicationLed(true, dynamicFailed ? "PARTIAL DATA" : "ONLINE");
        var acknowledgedCommand = _runCommands.TryGetValue(sample.Address, out var running) && running;
        var telemetryIsOlderThanCommand
            = _lastRunCommandTimes.TryGetValue(sample.Address, out var commandTime)
            && sample.SampledAt < commandTime;
        StartMotor = telemetryIsOlderThanCommand
            ? acknowledgedCommand
            : sample.ReportedRunning ?? acknowledgedCommand;
        UpdateDriveCommandSource(sample.CommandSource);
        UpdateFaultContent(sample.FaultCode);
        _runCommands[sample.Address] = StartMotor;
        RefreshLatestVariableValues(DateTimeOffset.UtcNow);
        if (_needsSetpointRefresh)
        {
            RestoreSetpointDrafts(sample);
            _needsSetpointRefresh = false;
        }
        Irms.Content = $"{sample.Current:0.0} A";
        Vrms.Content = $"{sample.OutputVoltage:0.0} V";
        Vdc.Content = $"{sample.DcBusVoltage:0.0} V";
        Freq.Content = $"{sample.Frequency:0.0} Hz";
        Vq.Content = $"{sample.Vq:0.0} V"; Vd.Content = $"{sample.Vd:0.0} V";
        Iq.Content = $"{sample.Iq:0.0} A"; Id.Content = $"{sample.Id:0.0} A";
        // Not part of the telemetry, so it always shows a dash.
        cosphi.Content = "—";
        Current.Content = Irms.Content; OutputVOL.Content = Vrms.Content;
        DcBus.Content = Vdc.Content;
        Drive_Temp.Content = $"{sample.Temperature:0.#} °C";
        UpdateSpeedGaugeValue(sample.Frequency);
        UpdateCurrentGaugeValue(sample.Current);
        UpdateOutputVOLGaugeValue(sample.OutputVoltage);
        UpdateDcBusGaugeValue(sample.DcBusVoltage);
        UpdateDriveThermometerValue(sample.Temperature);
        UpdateOperationTimeDisplay();
        UpdateFleetCommandAvailability();
        RefreshPmsmAfterTelemetry();
        RefreshConfigurableAfterTelemetry();
    }

    /// <summary>
    /// Variables are read eight per poll, so a full sweep takes ceil(n/8) polling rounds, and the
    /// age limit is scaled by that. Example: 20 variables with an 8.1 s threshold give 3 cycles and
    /// 24.3 s. Older values are left out, and their age text is empty.
    /// </summary>
    private void RefreshLatestVariableValues(DateTimeOffset now)
    {
        var roundRobinCycles = Math.Max(1.0,
            Math.Ceiling(ActiveVariablesToMonitor.Count / 8.0));
        var maximumAge = TimeSpan.FromMilliseconds(
            FleetStaleAfter.TotalMilliseconds * roundRobinCycles);
        var freshValues = new Dictionary<string, float>();
        foreach (var pair in _latestVariableValues)
        {
            if (now - pair.Value.TimestampUtc <= maximumAge)
                freshValues[pair.Key] = pair.Value.Value;
        }
        UpdateMonitoredVariableValues(freshValues);
        foreach (var sample in _monitoredVariableValues)
            sample.SampleAgeText = freshValues.ContainsKey(sample.Key)
                ? $"{Math.Max(0, (int)(now - _latestVariableValues[sample.Key].TimestampUtc).TotalSeconds)}s"
                : string.Empty;
    }

    /// <summary>
    /// False for a target captured under an earlier connection generation, a cancelled token or a
    /// different client object, and false whenever polling is blocked or disconnecting.
    /// </summary>
    private bool IsCommandTargetCurrent(DriveCommandTarget target)
        => !_blockedByApplicationError && _connected && !DisconnectInProgress
           && target.Generation == _connectionGeneration
           && !target.Cancellation.IsCancellationRequested
           && ReferenceEquals(target.Client, _driveClient);
}
