/*
 * Reads permanent-magnet settings from the selected stopped drive, turns buffered frequency
 * samples into a gauge readout in hertz or RPM, and keeps one workspace tab per enabled drive with
 * its own chart history, variable cache and CSV recorder. A settings read holds the shared
 * _pmsmOperation and _driveCommandBusy flags for its duration. It drops its result when the
 * captured connection target is no longer current. Speed samples are buffered with the address
 * they came from, so a unit or pole change re-renders without another read. Speed settings are
 * saved through a copied fleet configuration before the live definition changes. Tab
 * synchronization creates each session once per address and moves the one shared detail view onto
 * the selected session, while RecordDriveSample feeds any known drive's session whether or not it
 * is selected.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Microsoft.Win32;
using MelriDor.Charts;
using MelriDor.Diagnostics;
using MelriDor.Infrastructure;
using MelriDor.Fleet;
using MelriDor.Localization;
using MelriDor.Recording;

namespace MelriDor;

public partial class MainWindow : Window
{
    #region PMSM settings

    /// <summary>
    /// A manual read (automatic false) resets the probe's attempt count and unsupported flag;
    /// automatic retries keep counting from where they were.
    /// </summary>
    private async Task ReadPmsmSettingsAsync(bool automatic = false)
    {
        // Does nothing while another drive command runs, while the selected drive is not stopped,
        // or without a live connection, client and cancellation source; none of the flags set
        // below are touched on this path.
        if (_pmsmOperation || _driveCommandBusy || !SelectedDriveIsStopped || !_connected
            || DisconnectInProgress || _closing || _blockedByApplicationError
            || _driveClient == null || _connectionCancellation == null)
        {
            return;
        }

        // Address, connection generation, client and token are captured before the await, so the
        // answer can be matched against the connection it was requested on rather than whatever is
        // selected when it arrives.
        var target = new DriveCommandTarget
        {
            Address = _selectedSlaveAddress,
            Generation = _connectionGeneration,
            Client = _driveClient,
            Cancellation = _connectionCancellation.Token
        };
        if (!PmsmTargetIsCurrent(target))
        {
            return;
        }

        var probe = CurrentPmsmProbe;
        if (!automatic)
        {
            probe.Attempts = 0;
            probe.Unsupported = false;
        }
        // Each read counts one attempt; the failure message below uses this count to choose
        // between the retry hint and the Read hint.
        probe.Attempts++;
        // Retried for as long as the drive stays Stop; the cadence bounds the
        // bus load while an unsupported drive briefly answers exception 02h.
        probe.RetryAfter = DateTimeOffset.UtcNow.AddSeconds(3);
        // Both busy flags are raised before the await so the guard above and other commands see
        // the bus as taken; the finally clears them on every path, including the early returns
        // after the await.
        _pmsmOperation = true;
        _driveCommandBusy = true;
        PmsmStatusText.Text = UiLocalization.T("Reading settings…");
        UpdateFleetCommandAvailability();
        try
        {
            // Function code 03 read of 7 consecutive holding registers starting at register 256 on
            // the captured drive address.
            var registers = await target.Client.ReadHoldingRegistersAsync(target.Address,
                256, 7, target.Cancellation);
            var settings = PmsmSettings.FromRegisters(registers);
            // Rechecked after the await: a reconnect or drive switch during the read discards the
            // result without caching or showing it.
            if (!PmsmTargetIsCurrent(target))
            {
                return;
            }
            // Cached per address together with the generation it was read under, replacing any
            // earlier entry for that drive.
            _pmsmSettings[target.Address] = new PmsmReadState
            {
                Generation = target.Generation,
                Settings = settings
            };
            ShowPmsmSettings(settings);
            probe.Message = "Settings were read from the drive; changes are applied only with Save.";
        }
        catch (Exception error) when (!FailurePolicy.IsFatal(error))
        {
            if (!PmsmTargetIsCurrent(target))
            {
                return;
            }
            // A failed read removes the cached settings for this address, so earlier values are
            // not kept after a failure.
            _pmsmSettings.Remove(target.Address);
            // FC03 is never a write, so a protocol rejection cannot indicate a
            // checksum/register-layout difference: a bare unsupported drive
            // answers exception 01h or 02h and must not be retried.
            probe.Unsupported = error is NotSupportedException
                || error is ModbusProtocolException { ExceptionCode: 1 or 2 };
            // The retry time is measured from the failure, not from the start of the read.
            probe.RetryAfter = DateTimeOffset.UtcNow.AddSeconds(3);
            // Example: a first automatic failure (Attempts 1) gives "Read failed; Retry while
            // stopped. " followed by the exception text; from the third attempt the hint becomes
            // "Press Read. ".
            probe.Message = "Read failed; " + (probe.Attempts < 3
                ? "Retry while stopped. "
                : "Press Read. ") + error.Message;
            ApplicationErrorLog.Write(error, $"Reading PMSM settings • ID {target.Address}");
        }
        finally
        {
            _pmsmOperation = false;
            _driveCommandBusy = false;
            UpdateFleetCommandAvailability();
        }
    }

    /// <summary>
    /// Only updates the local draft and queues it; nothing is written to the drive here.
    /// </summary>
    private void PmsmApply_Click(object sender, RoutedEventArgs e)
    {
        // A negative SelectedIndex means no mode is chosen, so nothing is queued.
        if (!CanEditConnectedDrive || PmsmModeSelector.SelectedIndex < 0)
        {
            return;
        }
        // The settings page exists only on PMSM-family models, whose selector
        // begins at PMSM I-F.
        CurrentPmsmDraft.SetMode(
            PmsmModeSelector.SelectedIndex == 0
                ? (ushort)1
                : (ushort)2);
        // An unchecked or indeterminate toggle both count as off.
        CurrentPmsmDraft.SetRandomFrequency(PmsmRandomToggle.IsChecked == true);
        QueuePmsmDraft();
        UpdatePmsmAvailability();
    }
    #endregion
    #region Speed display

    /// <summary>The persisted display settings of the drive selected in the workspace.</summary>
    private DriveDefinition? SelectedSpeedDefinition
    {
        // Returns the first enabled definition whose address matches the selection; disabled
        // entries with the same address are skipped, and a missing configuration or drive list
        // gives null.
        get
        {
            // Reads the field once, so the null check and the search use the same configuration
            // object.
            var configuration = _fleetConfiguration;
            if (configuration is not { Drives: { } drives })
            {
                return null;
            }
            return drives.FirstOrDefault(drive => drive.Enabled && drive.Address == _selectedSlaveAddress);
        }
    }

    /// <summary>
    /// Restores the unit selector, pole button and tooltips from the stored definition, then
    /// re-renders the gauge.
    /// </summary>
    private void RefreshSpeedDisplaySettings()
    {
        // Called from the constructor, before the controls exist.
        if (SpeedUnitSelector is null || SpeedPolesButton is null || SpeedNeedle is null
            || MotorSpeed is null)
        {
            return;
        }
        var drive = SelectedSpeedDefinition;
        // RPM is shown only when the stored unit is RPM and the pole count is valid; a stored RPM
        // unit with an invalid pole count is presented as hertz.
        bool mechanical = drive?.SpeedUnit == SpeedDisplayUnit.MechanicalRpm
            && SpeedDisplayMath.IsValidPoleCount(drive.MotorPoles);
        // In configurable power mode the unit selector and pole button are hidden, because the
        // gauge then shows power instead of speed.
        bool configurablePower = SelectedDriveIsConfigurable
            && ConfigurableDisplayAlgorithm == ConfigurableControlAlgorithm.Power;
        SpeedUnitSelector.Visibility = configurablePower
            ? Visibility.Collapsed : Visibility.Visible;
        // Setting SelectedIndex raises SelectionChanged; this flag makes that handler return
        // immediately, so restoring the stored unit is never taken for a user choice.
        _refreshingSpeedDisplay = true;
        try
        {
            SpeedUnitSelector.SelectedIndex = mechanical ? 1 : 0;
            SpeedUnitSelector.IsEnabled = drive is not null && !_closing && !_blockedByApplicationError;
            SpeedPolesButton.Visibility = mechanical && !configurablePower
                ? Visibility.Visible : Visibility.Collapsed;
            SpeedPolesButton.IsEnabled = SpeedUnitSelector.IsEnabled;
            SpeedPolesButton.Content = mechanical
                ? UiLocalization.Format("{0} poles", drive!.MotorPoles)
                : UiLocalization.T("Poles");
            // The hint names the drive model's assumed VFD pole count — the
            // basis the true operating speed is derived from — and the exact
            // formula; the live value is the displayed RPM and the center caption.
            string tooltip = mechanical
                ? SpeedDisplayWindow.SpeedCalculationHint(drive!.Model) + "\nRPM = 120 × Hz / Poles"
                : UiLocalization.T("Electrical frequency received from the drive in hertz");
            SpeedNeedle.ToolTip = tooltip;
            MotorSpeed.ToolTip = tooltip;
            SpeedUnitSelector.ToolTip = UiLocalization.T("SPEED display unit for this drive. Enter the motor pole count for RPM.");
            SpeedPolesButton.ToolTip = UiLocalization.T("Edit the total motor pole count");
        }
        finally
        {
            // Cleared in finally so a throwing setter cannot leave the selector permanently
            // ignored.
            _refreshingSpeedDisplay = false;
        }
        RenderSpeedDisplay();
    }

    /// <summary>
    /// Receives one frequency sample for the selected drive and redraws the
    /// gauge read-out in the selected unit. Non-finite input clears the gauge.
    /// </summary>
    private void UpdateSpeedDisplay(double frequencyHz)
    {
        // The sample is tagged with the selected address; RenderSpeedDisplay shows it only while
        // that same drive is still selected.
        _speedSampleAddress = _selectedSlaveAddress;
        _lastSpeedFrequencyHz = double.IsFinite(frequencyHz) ? frequencyHz : double.NaN;
        RenderSpeedDisplay();
    }

    /// <summary>
    /// Abandons the buffered frequency — at a session boundary, or when the
    /// drive stops receiving (the poller parks off the selected drive; we do not
    /// make another drive's commands wait to refresh a speed readout).
    /// </summary>
    private void ClearSpeedDisplay()
    {
        // Resets both the buffered frequency and its address, then refreshes settings, which also
        // re-renders the gauge.
        _lastSpeedFrequencyHz = double.NaN;
        _speedSampleAddress = 0;
        RefreshSpeedDisplaySettings();
    }

    /// <summary>
    /// Renders the current value in the selected drive's chosen unit. The frequency
    /// is buffered so a unit or pole-count change re-renders without another read.
    /// </summary>
    private void RenderSpeedDisplay()
    {
        if (SpeedNeedle is null || MotorSpeed is null)
        {
            return;
        }
        if (PrimaryMetricTitle is not null)
        {
            // The title reads POWER only for a configurable drive in power mode; every other case
            // reads SPEED.
            PrimaryMetricTitle.Text = SelectedDriveIsConfigurable
                && ConfigurableDisplayAlgorithm == ConfigurableControlAlgorithm.Power
                ? LocalProductText("POWER", "توان")
                : UiLocalization.T("SPEED");
        }
        // When the power readout handles the display, the speed rendering below is skipped.
        if (TryRenderConfigurablePowerDisplay())
        {
            return;
        }
        var drive = SelectedSpeedDefinition;
        var unit = drive?.SpeedUnit ?? SpeedDisplayUnit.FrequencyHz;
        // Without a definition the unit falls back to hertz and the pole count to 0.
        int poles = drive?.MotorPoles ?? 0;
        double gaugeMax = SpeedDisplayMath.GaugeMaximum(unit, poles);
        bool mechanical = unit == SpeedDisplayUnit.MechanicalRpm;
        // A non-finite gauge maximum falls back to a 600 scale.
        SpeedNeedle.Maximum = double.IsFinite(gaugeMax) ? gaugeMax : 600d;
        // Frequency is the drive's raw electrical output (slip included), so its
        // RPM — and the gauge scale — show the electrical speed; RPM is the true
        // operating speed, one slip lower for an induction motor.
        SpeedNeedle.Unit = mechanical
            ? drive?.Model == DriveModel.ConfigurablePmsm ? "SYNC · RPM" : "SPEED · RPM"
            : "FREQUENCY · Hz";

        // A sample taken from another drive, or one that cannot be converted, leaves the needle at
        // 0 and the readout at a dash.
        if (_speedSampleAddress != _selectedSlaveAddress
            || !SpeedDisplayMath.TryConvert(_lastSpeedFrequencyHz, unit, poles, out double value))
        {
            SpeedNeedle.Value = 0;
            MotorSpeed.Content = "—";
            return;
        }
        SpeedNeedle.Value = value;
        // Invariant culture gives a dot decimal in every locale; RPM is rounded to whole numbers
        // and hertz to one decimal, e.g. 49.96 becomes "50.0 Hz" and 1498.8 becomes "1499 RPM".
        MotorSpeed.Content = value.ToString(mechanical ? "0" : "0.0", CultureInfo.InvariantCulture)
            + (mechanical ? " RPM" : " Hz");
    }

    private async void SpeedUnitSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips the change raised by RefreshSpeedDisplaySettings itself and any change before a
        // configuration is loaded.
        if (_refreshingSpeedDisplay || _fleetConfiguration is null || SpeedUnitSelector is null)
        {
            return;
        }
        var drive = SelectedSpeedDefinition;
        if (drive is null || _closing || _blockedByApplicationError
            || SpeedUnitSelector.SelectedIndex < 0)
        {
            return;
        }

        // Index 1 means RPM; any other index means hertz.
        var requestedUnit = SpeedUnitSelector.SelectedIndex == 1
            ? SpeedDisplayUnit.MechanicalRpm : SpeedDisplayUnit.FrequencyHz;
        // Reselecting the stored unit saves nothing.
        if (drive.SpeedUnit == requestedUnit)
        {
            return;
        }
        // The selection is already changed: put the stored unit back while the
        // pole dialog is open, so an abandoned change can never display RPM (the
        // needle's maximum) over a value that is still in hertz.
        RefreshSpeedDisplaySettings();
        // Switching to hertz keeps the stored pole count; switching to RPM replaces it with the
        // dialog result.
        int poles = drive.MotorPoles;
        if (requestedUnit == SpeedDisplayUnit.MechanicalRpm)
        {
            // Choosing RPM requires a pole count; entering one saves both settings,
            // cancelling leaves the unit unchanged.
            var window = new SpeedDisplayWindow(drive) { Owner = this };
            // Any result other than true leaves the stored unit, which the refresh above has
            // already put back in the selector.
            if (await ShowInlinePanelAsync(window, "Speed display") != true)
            {
                return;
            }
            poles = window.MotorPoles;
        }
        SaveSpeedDisplaySettings(drive.Address, requestedUnit, poles);
    }

    private async void SpeedPolesButton_Click(object sender, RoutedEventArgs e)
    {
        // Editing poles is offered only while the stored unit is already RPM.
        var drive = SelectedSpeedDefinition;
        if (drive?.SpeedUnit != SpeedDisplayUnit.MechanicalRpm || _closing || _blockedByApplicationError)
        {
            return;
        }
        var window = new SpeedDisplayWindow(drive) { Owner = this };
        // Only a confirmed dialog saves; the unit stays RPM and only the pole count changes.
        if (await ShowInlinePanelAsync(window, "Speed display") is true)
        {
            SaveSpeedDisplaySettings(drive.Address, SpeedDisplayUnit.MechanicalRpm, window.MotorPoles);
        }
    }

    /// <summary>
    /// Persists the per-drive speed display unit and pole count without disturbing
    /// any other fleet setting. A failed write keeps the previous values.
    /// </summary>
    private void SaveSpeedDisplaySettings(byte address, SpeedDisplayUnit unit, int poles)
    {
        // A disconnect is draining and removes its saved selection on completion;
        // a configuration swapped since the editor was opened would be overwritten.
        if (_closing || _blockedByApplicationError || _fleetConfiguration is null || address != _selectedSlaveAddress)
        {
            return;
        }
        // The same lookup as the check below, so a drive removed or disabled since the editor
        // opened saves nothing.
        var current = SelectedSpeedDefinition;
        if (current is null)
        {
            return;
        }
        // Every definition is copied, so a failed save leaves the live configuration untouched and
        // only the copy holds the new values.
        var configuration = new FleetConfiguration
        {
            Drives = _fleetConfiguration.Drives.Select(drive => drive.Copy()).ToList()
        };
        // The predicate matches SelectedSpeedDefinition and the address equals the selection, so
        // this finds the copy of current.
        var updated = configuration.Drives.First(drive => drive.Enabled && drive.Address == address);
        updated.SpeedUnit = unit;
        updated.MotorPoles = poles;
        try
        {
            configuration.Save(null);
        }
        catch (Exception error) when (!FailurePolicy.IsFatal(error))
        {
            // Puts the selector and pole button back to the unchanged stored values before
            // reporting the error.
            RefreshSpeedDisplaySettings();
            ApplicationErrors.Report(error, "Saving the speed display unit; the previous setting was preserved", true);
            return;
        }
        // The live definition changes only after the save succeeded, so memory and the saved
        // configuration agree.
        current.SpeedUnit = unit;
        current.MotorPoles = poles;
        RefreshSpeedDisplaySettings();
    }
    #endregion

    #region Drive workspace tabs

    /// <summary>
    /// Null when the selected address has no session yet.
    /// </summary>
    private DriveDetailSession? CurrentDriveSession =>
        _detailSessions.TryGetValue(_selectedSlaveAddress, out var session) ? session : null;

    private void InitializeDriveDetails()
    {
        // Cloned once, so later edits to the active variable list do not change the defaults given
        // to new drive sessions.
        _defaultDriveVariables = ActiveVariablesToMonitor.Select(CloneVariable).ToArray();
    }

    private void SynchronizeDriveTabs(IReadOnlyList<DriveDefinition> enabled)
    {
        var fixedTabs = GetFixedWorkspaceTabs();
        var selected = MainWorkspaceTabs.SelectedItem as TabItem;
        // On the first synchronization the Connection tab is chosen when the selected drive has a
        // model, otherwise the drive type tab; later runs keep a fixed tab and drop a drive tab
        // selection, which is resolved after the rebuild.
        if (!_driveTabsReady)
        {
            selected = SelectedDriveDefinition?.ModelChosen == true
                ? ConnectionTab : DriveTypeTab;
        }
        else if (!fixedTabs.Contains(selected))
        {
            selected = null;
        }

        // Clearing and refilling the items raises SelectionChanged; the flag makes the handler
        // ignore those events.
        _syncingDriveTabs = true;
        try
        {
            // The shared detail content is detached from whichever tab hosts it, so it can be
            // placed on a tab again after the rebuild.
            if (_detailsHostTab is not null)
            {
                _detailsHostTab.Content = null;
            }
            else
            {
                SelectedDriveTab.Content = null;
            }
            _detailsHostTab = null;
            // Fixed tabs come first, then one tab per enabled drive in the order given.
            MainWorkspaceTabs.Items.Clear();
            foreach (var tab in fixedTabs)
            {
                MainWorkspaceTabs.Items.Add(tab);
            }
            foreach (var drive in enabled)
            {
                // Sessions are kept per address, so a drive's history, cache and recorder survive
                // a resync; a session whose drive is no longer enabled stays in the dictionary but
                // gets no tab.
                if (!_detailSessions.TryGetValue(drive.Address, out var session))
                {
                    // Each new session receives its own hidden, legend-less copy of the current
                    // signal series titles and colours.
                    var signal = _signalSeries
                        .Select(series =>
                        {
                            var cloned = CreateSignalSeries(series.Title, series.Color);
                            cloned.IsVisible = false;
                            cloned.RenderInLegend = false;
                            return cloned;
                        })
                        .ToList();
                    session = new DriveDetailSession
                    {
                        Address = drive.Address,
                        History = new DriveChartHistory(signal, historyLength),
                        Tab = new TabItem { Tag = drive.Address },
                        Variables = (_restoredDriveVariables.TryGetValue(drive.Address, out var restored)
                            ? restored
                            : _defaultDriveVariables.AsEnumerable()).Select(CloneVariable).ToArray()
                    };
                    // One chart series per variable, keyed by its persistent key, which
                    // RebuildMonitoredVariableItems later looks up.
                    foreach (var variable in session.Variables)
                    {
                        session.History.VariableSeries[GetPersistentVariableKey(variable)] =
                            CreateVariableSeries(variable);
                    }
                    _detailSessions[drive.Address] = session;
                }
                // The name is refreshed on every synchronization, so a renamed drive updates its
                // tab header.
                session.Name = drive.Name;
                UpdateDriveTabHeader(session);
                MainWorkspaceTabs.Items.Add(session.Tab);
            }

            // Set before attaching, because SaveSelectedDriveView and the selection handler do
            // nothing until it is true.
            _driveTabsReady = true;
            AttachSelectedDriveView();
            // Falls back from the kept fixed tab to the selected drive's tab, then to the fleet
            // tab.
            MainWorkspaceTabs.SelectedItem = selected ?? CurrentDriveSession?.Tab ?? FleetTab;
        }
        finally
        {
            _syncingDriveTabs = false;
            RefreshWorkspaceNavigation(false);
        }
    }

    private void MainWorkspaceTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from nested selectors inside the tabs; only the workspace
        // tab control's own changes are handled.
        if (e.Source != MainWorkspaceTabs || !_driveTabsReady)
        {
            return;
        }
        if (_syncingDriveTabs)
        {
            return;
        }
        if (MainWorkspaceTabs.SelectedItem is not TabItem { Tag: byte address })
        {
            RefreshWorkspaceNavigation(true); // The extra ⋯ page is not a drive.
            return;
        }
        // While a command or shutdown is running the previous tab is reselected, or the details
        // host when none of the removed tabs remains; the flag makes the re-raised event return
        // early.
        if (_driveCommandBusy || _closing)
        {
            // A model probe or the drain must not be raced by a second
            // administrative command from another drive page.
            _syncingDriveTabs = true;
            MainWorkspaceTabs.SelectedItem = e.RemovedItems.OfType<TabItem>()
                .FirstOrDefault(previous => MainWorkspaceTabs.Items.Contains(previous))
                ?? _detailsHostTab;
            _syncingDriveTabs = false;
            RefreshWorkspaceNavigation(false);
            return;
        }
        // Only here does a user tab choice change the selected drive and resume polling.
        SelectDrive(address, showDetails: true);
        RefreshWorkspaceNavigation(true);
    }

    private void ShowSelectedDriveDetails()
    {
        if (CurrentDriveSession is null)
        {
            return;
        }
        // Without a model only the drive type choice is offered.
        if (!EnsureSelectedDriveModel())
        {
            // No model → only the drive type choice is offered.
            MainWorkspaceTabs.SelectedItem = DriveTypeTab;
            RefreshWorkspaceNavigation(true);
            return;
        }
        // Selected under the flag so the handler does not call SelectDrive a second time for the
        // same drive.
        _syncingDriveTabs = true;
        try
        {
            MainWorkspaceTabs.SelectedItem = CurrentDriveSession.Tab;
        }
        finally
        {
            _syncingDriveTabs = false;
            RefreshWorkspaceNavigation(true);
        }
        CurrentDriveSession.Tab.BringIntoView();
    }

    private void SaveSelectedDriveView()
    {
        var session = CurrentDriveSession;
        if (!_driveTabsReady || session is null)
        {
            return;
        }
        // Stores pause state, zoom, follow mode, both axis ranges, the last fault and
        // communication states and the CSV interval in the session, so AttachSelectedDriveView can
        // restore them.
        session.History.IsPaused = PauseFlag;
        session.Knob = ZoomSlider.Value;
        session.Following = _chartFollow.IsFollowingLatest;
        session.XMinimum = _sampleAxis.ActualMinimum;
        session.XMaximum = _sampleAxis.ActualMaximum;
        session.YMinimum = _valueAxis.ActualMinimum;
        session.YMaximum = _valueAxis.ActualMaximum;
        session.LastFault = _lastLoggedFaultCode;
        session.LastCommunication = _lastCommunicationHistoryState;
        session.CsvInterval = CsvPanel.IntervalText;
    }

    private void AttachSelectedDriveView()
    {
        var session = CurrentDriveSession;
        if (session is null)
        {
            return;
        }
        // Hover markers belong to the outgoing drive's series, so they are cleared first.
        _scopeHoverTracker?.Clear();
        // The one detail content moves to the session's tab only when another tab hosts it.
        if (_detailsHostTab != session.Tab)
        {
            if (_detailsHostTab is not null)
            {
                _detailsHostTab.Content = null;
            }
            session.Tab.Content = DriveDetailContent;
            _detailsHostTab = session.Tab;
        }

        // The plot then shows only this session's signal and variable series.
        _scopeModel.Series.Clear();
        _signalSeries = session.History.Signals.ToList();
        _variableSeries = session.History.VariableSeries;
        foreach (var series in _signalSeries.Concat(_variableSeries.Values))
        {
            _scopeModel.Series.Add(series);
        }
        ActiveVariablesToMonitor = session.Variables.ToList();
        // Prefix-free keys mean the shared variable cache never needs a wholesale
        // purge on a drive switch; each drive's cache stays with its own session.
        _latestVariableValues = session.LatestValues;
        // The shared sample index resumes from this drive's history position.
        index = session.History.NextIndex;
        PauseFlag = session.History.IsPaused;
        // Intial_Set is cleared while the slider and checkboxes are set in code, and restored in
        // finally even if a setter throws.
        bool initialSet = Intial_Set;
        Intial_Set = false;
        try
        {
            ZoomSlider.Value = session.Knob;
            for (int i = 0; i < _signalSeries.Count; i++)
            {
                // Checkboxes are found by the names SignalSwitch0, SignalSwitch1 and so on; a
                // missing name is skipped.
                if (FindName("SignalSwitch" + i) is CheckBox checkBox)
                {
                    checkBox.IsChecked = _signalSeries[i].IsVisible;
                }
            }
        }
        finally
        {
            Intial_Set = initialSet;
        }

        RebuildMonitoredVariableItems();
        // Non-finite saved ranges fall back to defaults: a NaN minimum becomes 0, and a maximum
        // that is not finite or not above the minimum becomes minimum + 100, e.g. 0..NaN becomes
        // 0..100; Y falls back to −400..400.
        double minimum = double.IsFinite(session.XMinimum) ? session.XMinimum : 0;
        double maximum = double.IsFinite(session.XMaximum) && session.XMaximum > minimum
            ? session.XMaximum : minimum + 100d;
        _chartFollow.Restore(session.Following, minimum, maximum);
        _valueAxis.Zoom(
            double.IsFinite(session.YMinimum) ? session.YMinimum : -400d,
            double.IsFinite(session.YMaximum) ? session.YMaximum : 400d);
        UpdateFollowRange();
        UpdatePauseButtonVisual();
        UpdateChartStatus();
        RefreshCsvPanel();
        _scopeModel.InvalidatePlot(true);
    }

    private static LineSeries CreateVariableSeries(McuVariable variable)
    {
        // Cyan is used when no color is saved or the saved string cannot be parsed; a bad string
        // is reported but does not stop series creation.
        var color = Colors.Cyan;
        try
        {
            if (!string.IsNullOrWhiteSpace(variable.LineColor))
            {
                color = (Color)ColorConverter.ConvertFromString(variable.LineColor)!;
            }
        }
        catch (Exception error) when (!FailurePolicy.IsFatal(error))
        {
            ApplicationErrors.Report(error, "The saved chart color was invalid; the default color was applied", true);
        }
        // WPF Color channels are copied one to one into an OxyPlot color.
        return CreateSignalSeries(
            variable.Name,
            OxyColor.FromArgb(color.A, color.R, color.G, color.B));
    }

    private void RebuildMonitoredVariableItems()
    {
        _monitoredVariableValues.Clear();
        foreach (var variable in ActiveVariablesToMonitor)
        {
            var key = GetPersistentVariableKey(variable);
            // Indexes the series dictionary directly, so each active variable must have a series
            // under its persistent key, as session creation provides.
            var color = _variableSeries[key].Color;
            var brush = new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
            // A frozen brush is immutable and can be shared without change notification.
            brush.Freeze();
            _monitoredVariableValues.Add(new(_variableSeries[key], MonitoredVariableVisibilityChanged)
            {
                Key = key, Name = variable.Name, LineBrush = brush, ValueText = "—"
            });
        }
    }

    private void RecordDriveSample(DriveTelemetry sample, Dictionary<string, float> values,
        Dictionary<string, DateTimeOffset> variableTimes, int variableRevision)
    {
        // Samples for addresses without a session are ignored.
        if (!_detailSessions.TryGetValue(sample.Address, out var session))
        {
            return;
        }
        // Variable readings taken under an older variable list are dropped by clearing the
        // caller's dictionary; the drive sample itself is still recorded.
        if (variableRevision != Volatile.Read(ref session.VariableRevision))
        {
            values.Clear();
        }
        foreach (var reading in values)
        {
            // A non-finite reading removes the cached value instead of storing it; a finite one
            // keeps its own sampling time, or the frame time when none is given.
            if (float.IsFinite(reading.Value))
            {
                session.LatestValues[reading.Key] = (reading.Value,
                    variableTimes.TryGetValue(reading.Key, out var sampled)
                        ? sampled : sample.SampledAt);
            }
            else
            {
                session.LatestValues.Remove(reading.Key);
            }
        }
        // Operation time is counted only between two samples with no gap in between.
        if (session.LastSample is not null && !session.HadGap)
        {
            // Example: previous sample at 10.0 s with frequency 50, current at 10.2 s, gives +0.2
            // s, provided 0.2 s is at most FleetStaleAfter.
            var elapsed = sample.SampledAt - session.LastSample.SampledAt;
            if (elapsed > TimeSpan.Zero && elapsed <= FleetStaleAfter)
            {
                // Time accumulates only over a contiguous good span (previous
                // sample realtime) — never when communication rejoins at idle
                // (current sample at rest), and never across a gap or a tab
                // switch, either of which resets HadGap.
                if (session.LastSample.Frequency != 0)
                {
                    session.ObservedOperationTime += elapsed;
                }
            }
            else
            {
                // An elapsed time that is zero, negative or longer than FleetStaleAfter breaks the
                // trace instead of joining the points.
                session.History.MarkGap();
            }
        }
        session.LastSample = sample;
        session.HadGap = false;
        session.History.Append(sample, values);
        if (session.Csv?.IsRecording == true)
        {
            // A latest value is current for as many polling frames as the
            // round-robin has drives times the frames a variable has rows:
            // proportional to the drive count, so the file never imprints a
            // constant phase of the poll cycle, and a reading orphaned by a
            // tab or variable change expires after several silent cycles.
            var maxAge = TimeSpan.FromMilliseconds(FleetStaleAfter.TotalMilliseconds
                * Math.Max(1, Math.Ceiling(session.Variables.Length / 8d)));
            var now = DateTimeOffset.UtcNow;
            var variablesByKey = session.LatestValues
                .Where(pair => now - pair.Value.At <= maxAge)
                .ToDictionary(
                    pair => pair.Key,
                    pair => new CsvVariableSample(pair.Value.Value, pair.Value.At),
                    StringComparer.Ordinal);
            // Direction is written only when CommandSource is 3: 1 when a stored direction exists
            // and is not forward, 0 otherwise, including when none is stored; other sources write
            // no direction.
            int? direction = sample.CommandSource == 3
                ? _directions.TryGetValue(sample.Address, out bool forward)
                    && !forward ? 1 : 0
                : null;
            session.Csv.TryRecord(sample, variablesByKey, direction,
                session.ObservedOperationTime.TotalSeconds,
                session.AcknowledgedRunCommand);
        }

        // Every known drive records its history, but only the selected one moves the shared index
        // and redraws the plot.
        if (sample.Address == _selectedSlaveAddress)
        {
            index = session.History.NextIndex;
            UpdateFollowRange();
            _scopeModel.InvalidatePlot(true);
            UpdateOperationTimeDisplay();
        }
    }

    private void MarkDriveSampleGap(byte address, bool clearVariableCache = true)
    {
        if (!_detailSessions.TryGetValue(address, out var session))
        {
            return;
        }
        // Do not synthesize a trace point when communications restart after a gap.
        // A gap must not leave a finite endpoint on the far side of the break.
        if (session.History.NextIndex > 0)
        {
            session.History.MarkGap();
        }
        // The default clears the cached variable values, so CSV rows after the break cannot reuse
        // readings from before it.
        if (clearVariableCache)
        {
            session.LatestValues.Clear();
        }
        // With HadGap set, the next sample neither adds operation time nor is compared with the
        // sample before the gap; RecordDriveSample clears the flag again.
        session.HadGap = true;
        // Only the selected drive's view is redrawn, and its hover markers cleared, for the new
        // break.
        if (address == _selectedSlaveAddress)
        {
            index = session.History.NextIndex;
            _scopeHoverTracker?.Clear();
            _scopeModel.InvalidatePlot(true);
        }
    }

    #endregion
}
