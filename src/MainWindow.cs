/*
 * Handles a motor drive's settings and commands over Modbus from the main window: saving a
 * configurable drive's algorithm and motor, sending references and start/stop commands, drawing
 * the power gauge, choosing and saving the drive model, and showing the legacy PMSM settings
 * panel. Each configurable sequence holds _configurableSequenceGate and sets _driveCommandBusy and
 * _configurableOperation before its first await. It takes a DriveCommandTarget snapshot and checks
 * it after every await, so a disconnect or selection change ends the sequence quietly. Writes are
 * guarded by reading 13 holding registers from 288 beforehand and are confirmed by reading them
 * back afterwards. Any failure clears the cached Settings so a new read is needed.
 */
using MelriDor.Controls;
using MelriDor.Diagnostics;
using MelriDor.Infrastructure;
using MelriDor.Fleet;
using MelriDor.Localization;
using Microsoft.Win32;
using NModbus;
using NModbus.IO;
using NModbus.Serial;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using OxyPlot.Wpf;
using System;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Axis = OxyPlot.Axes.Axis;
using DependencyObject = System.Windows.DependencyObject;
using Keyboard = System.Windows.Input.Keyboard;
using ListBox = System.Windows.Controls.ListBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using PlotModel = OxyPlot.PlotModel;
using TabControl = System.Windows.Controls.TabControl;
using TextBox = System.Windows.Controls.TextBox;
using VisualTreeHelper = System.Windows.Media.VisualTreeHelper;
using Window = System.Windows.Window;

namespace MelriDor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Saves the draft algorithm and motor only when settings are fresh, the drive is stopped
        /// and nothing else is running. The draft motor must also appear in state.Motors; the `!=
        /// true` test rejects a null Motors list as well as a missing id. Every guard failure
        /// returns silently.
        /// </summary>
        private async void ConfigurableSave_Click(object sender, RoutedEventArgs e)
        {
            if (!SelectedDriveIsConfigurable || !ConfigurableSettingsAreFresh ||
                !SelectedDriveIsStopped || _driveCommandBusy || _configurableOperation || !CanEditConnectedDrive)
                return;

            // Captured before any await, so later steps and the catch block update this drive's
            // state object rather than whatever is selected when the awaits resume.
            var state = CurrentConfigurableState;
            if (state.DraftAlgorithm == null || state.DraftMotor == null ||
                state.Motors?.Any(m => m.Id == state.DraftMotor.Value) != true)
                return;

            var algorithm = state.DraftAlgorithm.Value;
            var motor = state.DraftMotor.Value;
            // Snapshot of address, connection generation, client and token;
            // ConfigurableTargetIsCurrent compares it after each await, and a mismatch returns
            // without touching newer state.
            var target = new DriveCommandTarget
            {
                Address = _selectedSlaveAddress,
                Generation = _connectionGeneration,
                Client = _driveClient!,
                Cancellation = _connectionCancellation.Token
            };
            // Set only after WaitAsync succeeds, so the finally block releases the SemaphoreSlim
            // only when this call holds it; releasing after a cancelled wait would raise the count
            // and let two sequences overlap.
            bool sequenceHeld = false;
            // Both flags are raised before the first await, so repeated clicks hit the guards of
            // this method and ExecuteConfigurableCommandAsync while the sequence is still pending.
            _configurableOperation = true;
            _driveCommandBusy = true;
            UpdateFleetCommandAvailability();
            try
            {
                // Serializes this sequence with the other configurable sequences; a cancelled
                // connection token ends the wait with an exception before sequenceHeld is set.
                await _configurableSequenceGate.WaitAsync(target.Cancellation);
                sequenceHeld = true;
                if (!ConfigurableTargetIsCurrent(target))
                    return;
                // The stop check is made on a fresh read from the drive itself: a decoded State
                // other than 0 aborts with a message before anything is written.
                var before = ConfigurablePmsmSettings.FromRegisters(
                    await target.Client.ReadHoldingRegistersAsync(
                        target.Address, 288, 13, target.Cancellation));
                if (!ConfigurableTargetIsCurrent(target))
                    return;
                if (before.State != 0)
                    throw new InvalidOperationException(LocalProductText(
                        "Wait for the motor to stop completely.",
                        "تا توقف کامل موتور صبر کنید."));
                // Algorithm and motor id go to registers 290 and 291 in one multiple-register
                // request.
                await target.Client.WriteMultipleRegistersAsync(
                    target.Address, 290, new[] { (ushort)algorithm, motor },
                    target.Cancellation);
                if (!ConfigurableTargetIsCurrent(target))
                    return;
                // Written after the pair; the readback below must report ProfileEnabled, so the
                // save only counts once the drive shows it.
                await target.Client.WriteSingleRegisterAsync(
                    target.Address, 299, 1, target.Cancellation);
                if (!ConfigurableTargetIsCurrent(target))
                    return;
                var after = ConfigurablePmsmSettings.FromRegisters(
                    await target.Client.ReadHoldingRegistersAsync(
                        target.Address, 288, 13, target.Cancellation));
                if (!ConfigurableTargetIsCurrent(target))
                    return;
                // Any mismatch throws, and the catch then clears the cached Settings so values
                // that were not confirmed are never shown as saved.
                if (after.Algorithm != algorithm || after.MotorId != motor ||
                    !after.ProfileEnabled)
                    throw new InvalidOperationException(LocalProductText(
                        "The settings were not verified. Read the drive again.",
                        "تنظیمات تأیید نشد. دوباره تنظیمات درایو را بخوانید."));
                // The stored reference keyed by (address, new algorithm) is dropped only when the
                // algorithm or motor actually changed; saving the same values keeps it.
                if (before.Algorithm != after.Algorithm || before.MotorId != after.MotorId)
                    _configurableReferences.Remove(
                        (target.Address, after.Algorithm));
                state.Dirty = false;
                MergeConfigurableRead(state, after);
                state.Message = null;
                RefreshConfigurableProductPanel();
            }
            catch (Exception exception) when (!FailurePolicy.IsFatal(exception))
            {
                // Only a still-current target is touched. Settings set to null blocks non-stop
                // commands in ExecuteConfigurableCommandAsync until another read fills it.
                if (ConfigurableTargetIsCurrent(target))
                {
                    state.Settings = null;
                    state.SampledAt = DateTimeOffset.MinValue;
                    state.Message = exception.Message;
                    ShowNotice(exception.Message, "Drive Studio");
                    RefreshConfigurableProductPanel();
                }
            }
            finally
            {
                // The gate is released and the flags cleared before
                // StartPendingConfigurableManualRead runs, because that call comes after the
                // sequence has finished.
                if (sequenceHeld)
                    _configurableSequenceGate.Release();
                _configurableOperation = false;
                _driveCommandBusy = false;
                UpdateFleetCommandAvailability();
                StartPendingConfigurableManualRead();
            }
        }
        /// <summary>
        /// Produces a raw register value from the reference text box. Both ',' and the Arabic
        /// decimal sign '٫' become '.', and the result is parsed with the invariant culture, so
        /// "12,5" and "12٫5" both give 12.5. The method fails on NaN or infinity, on negatives, on
        /// values above MaximumReferenceValue, and when the read algorithm differs from the
        /// displayed one. TryEncodeReference has the final say, and raw stays 0 on every failure.
        /// </summary>
        private bool TryGetConfigurableReference(out ushort raw)
        {
            raw = 0;
            var settings = CurrentConfigurableState.Settings;
            if (!ConfigurableCommandIsReady || settings == null ||
                settings.Algorithm != ConfigurableDisplayAlgorithm ||
                !double.TryParse(
                    (ConfigurableReference.Text ?? string.Empty).Trim()
                        .Replace(',', '.').Replace('٫', '.'),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out double value) ||
                !double.IsFinite(value) || value < 0 ||
                value > settings.MaximumReferenceValue)
                return false;
            return settings.TryEncodeReference(value, out raw);
        }
        private async void ConfigurableReferenceApply_Click(object sender, RoutedEventArgs e)
        {
            // Passes a null command, so only the reference register is written and the motor's run
            // state is left alone.
            if (!TryGetConfigurableReference(out var reference))
            {
                ShowNotice(LocalProductText(
                    "Save the settings and enter a reference within the displayed range.",
                    "تنظیمات را ذخیره و رفرنس را در محدوده نمایش\u200Cداده\u200Cشده وارد کنید."),
                    "Drive Studio");
                return;
            }
            await ExecuteConfigurableCommandAsync(null, reference);
        }
        /// <summary>
        /// Toggles the motor. While EffectiveRunning is set, it sends command 1 with no reference,
        /// which takes the stop path. Otherwise it needs a valid reference and sends command 2 when
        /// _forwardDirection is set, or 4 when it is not, together with that reference.
        /// </summary>
        private async Task HandleConfigurableStartStopAsync()
        {
            if (EffectiveRunning)
            {
                await ExecuteConfigurableCommandAsync(1, null);
                return;
            }
            if (!TryGetConfigurableReference(out var reference))
            {
                ShowNotice(LocalProductText(
                    "Save the algorithm and motor, then enter a valid reference before starting.",
                    "پیش از استارت، الگوریتم و موتور را ذخیره و رفرنس معتبر وارد کنید."),
                    "Drive Studio");
                return;
            }
            await ExecuteConfigurableCommandAsync(_forwardDirection ? (ushort)2 : (ushort)4, reference);
        }
        /// <summary>
        /// Returns true only when every write, and for non-stop commands the readback check,
        /// completes for the still-current target. A null command writes a reference only, command
        /// 1 stops the motor, and other values start it in a direction.
        /// </summary>
        private async Task<bool> ExecuteConfigurableCommandAsync(
            ushort? command, ushort? reference)
        {
            if (!SelectedDriveIsConfigurable || _driveCommandBusy || _configurableOperation ||
                !CanEditConnectedDrive || !_selectedDriveOnline || _driveClient == null)
                return false;
            var state = CurrentConfigurableState;
            var expected = state.Settings;
            // Command 1 is exempt from the ready and Settings checks, so a stop can be sent even
            // when no valid read is cached.
            if (command != 1 && (!ConfigurableCommandIsReady || expected == null))
                return false;
            var target = new DriveCommandTarget
            {
                Address = _selectedSlaveAddress,
                Generation = _connectionGeneration,
                Client = _driveClient,
                Cancellation = _connectionCancellation.Token
            };
            bool sequenceHeld = false;
            _configurableOperation = true;
            _driveCommandBusy = true;
            UpdateFleetCommandAvailability();
            try
            {
                await _configurableSequenceGate.WaitAsync(target.Cancellation);
                sequenceHeld = true;
                if (!ConfigurableTargetIsCurrent(target))
                    return false;
                // The stop path writes at once, without the pre-read, configuration check or State
                // check used below.
                if (command == 1)
                {
                    try
                    {
                        await target.Client.WriteSingleRegisterAsync(
                            target.Address, 300, 1, target.Cancellation);
                    }
                    catch (ModbusProtocolException exception)
                        when (exception.ExceptionCode == 2 && ConfigurableTargetIsCurrent(target))
                    {
                        // Reached only when the drive rejects register 300 with Modbus exception
                        // code 2 (illegal data address) and the target is still current; the stop
                        // is then sent as 1 to register 2. Any other failure goes to the outer
                        // catch.
                        await target.Client.WriteSingleRegisterAsync(
                            target.Address, 2, 1, target.Cancellation);
                    }
                    if (!ConfigurableTargetIsCurrent(target))
                        return false;
                    // The run bookkeeping, StartMotor and the detail session are cleared. Settings
                    // is set to null, so a later start cannot pass the check at the top of the
                    // method until a new read confirms the drive.
                    _runCommands[target.Address] = false;
                    _lastRunCommandTimes[target.Address] = DateTimeOffset.UtcNow;
                    StartMotor = false;
                    if (_detailSessions.TryGetValue(target.Address, out var stopDetailSession))
                        stopDetailSession.AcknowledgedRunCommand = false;
                    state.Settings = null;
                    state.SampledAt = DateTimeOffset.MinValue;
                    state.Message = LocalProductText(
                        "Stop command accepted. Waiting for complete stop verification.",
                        "فرمان توقف پذیرفته شد. در انتظار تأیید توقف کامل.");
                    RefreshConfigurableProductPanel();
                    return true;
                }
                // A pre-read confirms that the drive still has the profile enabled with the
                // algorithm and motor of the cached read; otherwise the user is asked to read and
                // save again.
                var before = ConfigurablePmsmSettings.FromRegisters(
                    await target.Client.ReadHoldingRegistersAsync(
                        target.Address, 288, 13, target.Cancellation));
                if (!ConfigurableTargetIsCurrent(target))
                    return false;
                if (command != 1 &&
                    (!before.ProfileEnabled ||
                     before.Algorithm != expected.Algorithm ||
                     before.MotorId != expected.MotorId))
                    throw new InvalidOperationException(LocalProductText(
                        "The drive configuration changed. Read it and Save again.",
                        "تنظیمات درایو تغییر کرده است. دوباره آن را بخوانید و ذخیره کنید."));
                // Start and direction commands need State 0 on the fresh read, while a
                // reference-only update (null command) is allowed with the motor running.
                if (command != null && before.State != 0)
                    throw new InvalidOperationException(LocalProductText(
                        "Stop the motor completely before starting it or changing direction.",
                        "پیش از استارت یا تغییر جهت، موتور را کاملاً متوقف کنید."));
                if (reference != null)
                {
                    // The limits come from the pre-read, not from cached values. Any raw value
                    // above MaximumReferenceRaw fails. In Speed mode, a nonzero value below
                    // MinimumSpeedRaw also fails, while 0 passes: with MinimumSpeedRaw 100, raw 50
                    // throws and raw 0 is written.
                    if (reference.Value > before.MaximumReferenceRaw ||
                        (reference.Value != 0 &&
                         before.Algorithm == ConfigurableControlAlgorithm.Speed &&
                         reference.Value < before.MinimumSpeedRaw))
                        throw new ArgumentOutOfRangeException(nameof(reference));
                    // The reference goes to register 292 before the command register, so the
                    // command is sent only after the new reference was accepted.
                    await target.Client.WriteSingleRegisterAsync(
                        target.Address, 292, reference.Value, target.Cancellation);
                    if (!ConfigurableTargetIsCurrent(target))
                        return false;
                }
                if (command != null)
                {
                    // After this write succeeds, run bookkeeping, StartMotor, the detail session
                    // and the fleet overview's direction are updated at once, before the readback
                    // below.
                    await target.Client.WriteSingleRegisterAsync(
                        target.Address, 300, command.Value, target.Cancellation);
                    if (!ConfigurableTargetIsCurrent(target))
                        return false;
                    bool reverseAccepted = command.Value != 1;
                    _runCommands[target.Address] = reverseAccepted;
                    _lastRunCommandTimes[target.Address] = DateTimeOffset.UtcNow;
                    StartMotor = reverseAccepted;
                    if (_detailSessions.TryGetValue(target.Address, out var detailSession))
                        detailSession.AcknowledgedRunCommand = reverseAccepted;
                    FleetOverview.AcknowledgeDirectionCommand(
                        target.Address, command.Value, DateTimeOffset.UtcNow);
                }
                var after = ConfigurablePmsmSettings.FromRegisters(
                    await target.Client.ReadHoldingRegistersAsync(
                        target.Address, 288, 13, target.Cancellation));
                if (!ConfigurableTargetIsCurrent(target))
                    return false;
                // The readback must show exactly the raw reference that was written; the new read
                // is merged into the state only after this check.
                if (reference != null && after.ReferenceRaw != reference.Value)
                    throw new InvalidOperationException(LocalProductText(
                        "The reference was not verified.", "رفرنس تأیید نشد."));
                MergeConfigurableRead(state, after);
                state.Message = null;
                RefreshConfigurableProductPanel();
                return true;
            }
            catch (Exception exception) when (!FailurePolicy.IsFatal(exception))
            {
                // A failure may come after a write has already reached the drive, so the message
                // says the result is uncertain, appends the exception text and clears the cached
                // read.
                if (ConfigurableTargetIsCurrent(target))
                {
                    state.Settings = null;
                    state.SampledAt = DateTimeOffset.MinValue;
                    state.Message = LocalProductText(
                        "The command result is uncertain. Read current status before trying again. ",
                        "نتیجه فرمان مشخص نیست. پیش از تلاش دوباره، وضعیت جاری را بخوانید. ") +
                        exception.Message;
                    ShowNotice(state.Message, "Drive Studio");
                    RefreshConfigurableProductPanel();
                }
                return false;
            }
            finally
            {
                if (sequenceHeld)
                    _configurableSequenceGate.Release();
                _configurableOperation = false;
                _driveCommandBusy = false;
                // The start button is refreshed here as well as the fleet controls, since a
                // command may have changed StartMotor.
                UpdateStartButtonVisual();
                UpdateFleetCommandAvailability();
                StartPendingConfigurableManualRead();
            }
        }
        /// <summary>
        /// Returns false unless the selected drive is configurable and displays Power, which leaves
        /// the caller to draw another display. The gauge maximum is MaximumPowerWatts with a floor
        /// of 1, and it is 1 when no read exists. The measured DC-link power is shown only when
        /// settings are fresh and the read algorithm is Power; otherwise the needle sits at 0 and
        /// the label shows a dash.
        /// </summary>
        private bool TryRenderConfigurablePowerDisplay()
        {
            if (!SelectedDriveIsConfigurable || ConfigurableDisplayAlgorithm != ConfigurableControlAlgorithm.Power)
                return false;
            var settings = CurrentConfigurableState.Settings;
            SpeedNeedle.Maximum = Math.Max(1d, settings?.MaximumPowerWatts ?? 1);
            SpeedNeedle.Unit = "DC POWER · W";
            SpeedNeedle.ToolTip = LocalProductText(
                "Measured DC-link input power", "توان ورودی اندازه\u200Cگیری\u200Cشده لینک DC");
            bool showMeasurement = ConfigurableSettingsAreFresh &&
                                   settings!.Algorithm == ConfigurableControlAlgorithm.Power;
            SpeedNeedle.Value = showMeasurement ? settings!.MeasuredDcLinkPowerWatts : 0;
            MotorSpeed.Content = showMeasurement
                ? settings!.MeasuredDcLinkPowerWatts.ToString(System.Globalization.CultureInfo.InvariantCulture) + " W"
                : "—";
            return true;
        }
        /// <summary>
        /// Only an enabled entry counts; returns null when there is no fleet configuration or no
        /// enabled drive at the selected address.
        /// </summary>
        private DriveDefinition? SelectedDriveDefinition =>
            _fleetConfiguration?.Drives.FirstOrDefault(
                d => d.Enabled && d.Address == _selectedSlaveAddress);

        /// <summary>
        /// Returns false after moving the user to the drive-type tab and focusing the choose
        /// button, so callers stop until a model is chosen.
        /// </summary>
        private bool EnsureSelectedDriveModel()
        {
            if (SelectedDriveDefinition?.ModelChosen == true)
                return true;
            MainWorkspaceTabs.SelectedItem = DriveTypeTab;
            RefreshWorkspaceNavigation(true);
            DriveTypeChooseButton?.Focus();
            return false;
        }

        private async Task<bool> ChooseSelectedDriveModelAsync()
        {
            var selected = SelectedDriveDefinition;
            if (selected == null || _blockedByApplicationError || _closing ||
                _driveCommandBusy || _modelSelectionActive)
                return false;
            // The model cannot change while _connected is set, during connecting or
            // disconnecting, or while recordings are active.
            if (_connected || _connecting || DisconnectInProgress || HasActiveRecordings)
            {
                ShowNotice("Disconnect and finish recording before changing the drive model.",
                    "Select drive model");
                return false;
            }
            _modelSelectionActive = true;
            try
            {
                byte address = selected.Address;
                // The address and selection generation are captured before the inline dialog is
                // awaited; afterwards every blocking condition is checked again, and the result is
                // discarded if the selection moved.
                int selectionGeneration = _selectionGeneration;
                MainWorkspaceTabs.SelectedItem = DriveTypeTab;
                RefreshWorkspaceNavigation(true);
                var dialog = new DriveModelSelectionWindow(selected.Model);
                if (await ShowInlinePanelAsync(dialog, "Step 1 — Select drive model") != true)
                    return false;
                if (_closing || _blockedByApplicationError || _driveCommandBusy ||
                    _connected || _connecting || DisconnectInProgress ||
                    HasActiveRecordings || address != _selectedSlaveAddress ||
                    selectionGeneration != _selectionGeneration)
                    return false;

                // Builds a new FleetConfiguration from d.Copy() of each drive, and assigns it to
                // _fleetConfiguration only after Save returns; a failed save is reported and
                // leaves the current configuration in place.
                var updated = new FleetConfiguration
                {
                    Drives = _fleetConfiguration!.Drives.Select(d => d.Copy()).ToList()
                };
                var updatedDrive = updated.Drives.First(
                    d => d.Address == selected.Address && d.Enabled);
                updatedDrive.Model = dialog.ResultModel;
                updatedDrive.ModelChosen = true;
                try
                {
                    updated.Save();
                }
                catch (Exception exception) when (!FailurePolicy.IsFatal(exception))
                {
                    ApplicationErrors.Report(exception, "Saving the drive model", true);
                    return false;
                }
                _fleetConfiguration = updated;
                // Every cache keyed by this address is emptied, so nothing read or drafted under
                // the previous model carries over. The reference keys are gathered with ToArray
                // first, because removing entries while enumerating Keys would throw.
                _pmsmSettings.Remove(selected.Address);
                _pmsmProbes.Remove(selected.Address);
                _pmsmDrafts.Remove(selected.Address);
                _configurableStates.Remove(selected.Address);
                foreach (var key in _configurableReferences.Keys.Where(
                    key => key.Item1 == selected.Address).ToArray())
                    _configurableReferences.Remove(key);
                ApplyFleetConfiguration();
                // Moves on to the connection step only if the user is still on the drive-type tab
                // after the save.
                if (ReferenceEquals(MainWorkspaceTabs.SelectedItem, DriveTypeTab))
                    ContinueToSelectedDriveConnection();
                return true;
            }
            finally
            {
                _modelSelectionActive = false;
            }
        }

        /// <summary>
        /// The PMSM card is visible only for legacy drives. Resetting the displayed address to 0
        /// and the generation to -1 makes RefreshPmsmAfterTelemetry see a mismatch and show the
        /// settings again. The default carrier text stays until ShowPmsmSettings replaces it with
        /// read values.
        /// </summary>
        private void RefreshDriveModelPanel()
        {
            if (PmsmSettingsCard == null)
                return;
            var selected = SelectedDriveDefinition;
            bool legacy = SelectedDriveUsesLegacyPmsmSettings;
            PmsmSettingsCard.Visibility = legacy ? Visibility.Visible : Visibility.Collapsed;
            if (legacy)
                PmsmModelText.Text = UiLocalization.T(DriveModelCatalog.Get(selected!.Model).DisplayName);
            _pmsmDisplayedAddress = 0;
            _pmsmDisplayedGeneration = -1;
            ShowPmsmDraft();
            PmsmCarrierText.Text = UiLocalization.T(
                "Random carrier frequency: 12 to 14 kHz");
            if (legacy && CurrentPmsmSettings != null)
                ShowPmsmSettings(CurrentPmsmSettings);
            RefreshSpeedDisplaySettings();
            UpdatePmsmAvailability();
            RefreshConfigurableProductPanel();
        }
        /// <summary>
        /// Besides the generation check, the target must still be the selected drive and that drive
        /// must still use the legacy PMSM settings.
        /// </summary>
        private bool PmsmTargetIsCurrent(DriveCommandTarget target) =>
            IsCommandTargetCurrent(target) && target.Address == _selectedSlaveAddress &&
            SelectedDriveUsesLegacyPmsmSettings;

        /// <summary>
        /// A cached read counts only for the current connection generation; reads from an earlier
        /// connection are treated as absent.
        /// </summary>
        private PmsmSettings? CurrentPmsmSettings =>
            _pmsmSettings.TryGetValue(_selectedSlaveAddress, out var state) &&
            state.Generation == _connectionGeneration ? state.Settings : null;
        /// <summary>
        /// Reading this property creates and stores an empty draft for the address on first use.
        /// </summary>
        private PmsmSettingsDraft CurrentPmsmDraft =>
            _pmsmDrafts.TryGetValue(_selectedSlaveAddress, out var draft)
                ? draft : _pmsmDrafts[_selectedSlaveAddress] = new PmsmSettingsDraft();
        /// <summary>
        /// Probe state from an older generation is replaced, so the attempt count and the
        /// Unsupported flag start fresh on each new connection.
        /// </summary>
        private PmsmProbeState CurrentPmsmProbe =>
            _pmsmProbes.TryGetValue(_selectedSlaveAddress, out var state) &&
            state.Generation == _connectionGeneration
                ? state : (_pmsmProbes[_selectedSlaveAddress] =
                    new PmsmProbeState { Generation = _connectionGeneration });

        /// <summary>
        /// The drive counts as stopped only when it is online, its fleet sample reports not running
        /// with no fault, StartMotor is clear, and the sample is no older than FleetStaleAfter.
        /// </summary>
        private bool SelectedDriveIsStopped =>
            _selectedDriveOnline && _fleetSamples.TryGetValue(_selectedSlaveAddress, out var sample) &&
            sample.ReportedRunning == false && !sample.HasFault && !StartMotor &&
            DateTimeOffset.UtcNow - sample.SampledAt <= FleetStaleAfter;

        private void UpdatePmsmAvailability()
        {
            if (PmsmReadButton == null)
                return;
            bool legacy = SelectedDriveUsesLegacyPmsmSettings;
            // Read needs a connected, idle legacy drive and a verified stop. The mode selector and
            // the random toggle stay editable offline, so drafts can be prepared, while Apply
            // needs CanEditConnectedDrive and a chosen mode.
            bool canRead = legacy && !_blockedByApplicationError && !_closing &&
                           _connected && !DisconnectInProgress && _selectedDriveOnline &&
                           !_driveCommandBusy && !_pmsmOperation;
            bool stopped = SelectedDriveIsStopped;
            PmsmReadButton.IsEnabled = canRead && stopped;
            PmsmReadButton.ToolTip = "Settings are read while the motor is stopped.";
            bool configurationAvailable = legacy && !_blockedByApplicationError && !_closing;
            PmsmModeSelector.IsEnabled = configurationAvailable;
            PmsmRandomToggle.IsEnabled = configurationAvailable;
            PmsmApplyButton.IsEnabled = legacy && CanEditConnectedDrive &&
                CurrentPmsmDraft.Mode != null;
            PmsmApplyButton.ToolTip = PmsmApplyButton.IsEnabled
                ? "Save both settings to the drive and read them back for verification"
                : "Settings are saved after connection and motor stop verification.";
            if (legacy && !_pmsmOperation)
                UpdatePmsmStatus();
        }

        /// <summary>
        /// The first matching case sets the text, in this order: a queued write for register 258,
        /// no connection, unsupported firmware, not stopped, no settings read, a dirty draft, and
        /// finally the probe message. Most cases prefix the text with the unapplied-draft note.
        /// </summary>
        private void UpdatePmsmStatus()
        {
            var state = CurrentPmsmProbe;
            var draft = CurrentPmsmDraft;
            string dirty = draft.IsDirty ? UiLocalization.T("The draft has not been applied. ") : string.Empty;
            if (_pendingDriveWrites.Get(_selectedSlaveAddress, 258) != null)
            {
                PmsmStatusText.Text = UiLocalization.T(
                    "The latest selection will be applied after connection and motor stop verification.");
                return;
            }
            if (!_connected || DisconnectInProgress || !_selectedDriveOnline)
            {
                PmsmStatusText.Text = dirty + (draft.Mode == null ? UiLocalization.T("Settings have not been read yet. ") : string.Empty) +
                                      UiLocalization.T("Selections are applied with Save. Connect first.");
                return;
            }
            if (state.Unsupported)
            {
                PmsmStatusText.Text = dirty + UiLocalization.T(
                    "The controller does not support the PMSM settings interface. Program the Core firmware supplied with version 2.3.0 or later.");
                return;
            }
            if (!SelectedDriveIsStopped)
            {
                PmsmStatusText.Text = dirty + UiLocalization.T(
                    "Read and Save become available after motor stop verification and fault clearance.");
                return;
            }
            if (CurrentPmsmSettings == null)
            {
                PmsmStatusText.Text = dirty + UiLocalization.T(
                    state.Message ?? "Waiting to read settings from the drive…");
                return;
            }
            if (draft.IsDirty)
            {
                PmsmStatusText.Text = dirty + UiLocalization.Format(
                    "Read value: {0} · Random carrier {1}; press Save to apply.",
                    CurrentPmsmSettings.Mode == 1 ? "SVPWM" : "DPWM",
                    UiLocalization.T(CurrentPmsmSettings.RandomFrequency ? "Enabled" : "Disabled"));
                return;
            }
            PmsmStatusText.Text = UiLocalization.T(
                state.Message ?? "Settings were read from the drive.");
        }

        private void PmsmDraft_Changed(object sender, RoutedEventArgs e)
        {
            // The _pmsmUpdatingControls guard stops the control changes made by ShowPmsmDraft from
            // being recorded as user edits.
            if (_pmsmUpdatingControls || PmsmModeSelector == null || PmsmRandomToggle == null ||
                !SelectedDriveUsesLegacyPmsmSettings)
                return;
            // Selector index 0 maps to mode 1 and index 1 to mode 2.
            if (sender == PmsmModeSelector && PmsmModeSelector.SelectedIndex >= 0)
                CurrentPmsmDraft.SetMode(PmsmModeSelector.SelectedIndex == 0
                    ? (ushort)1 : (ushort)2);
            else if (sender == PmsmRandomToggle)
                CurrentPmsmDraft.SetRandomFrequency(PmsmRandomToggle.IsChecked == true);
            // The draft is queued only when editing is allowed and either the drive is offline or
            // a write for register 258 is already pending.
            if (CanEditConnectedDrive &&
                (!_selectedDriveOnline || _pendingDriveWrites.Get(_selectedSlaveAddress, 258) != null))
                QueuePmsmDraft();
            UpdatePmsmAvailability();
        }

        private void ShowPmsmDraft()
        {
            _pmsmUpdatingControls = true;
            try
            {
                // The reverse mapping: mode 1 selects index 0, mode 2 selects index 1, and any
                // other mode or none clears the selection with -1.
                PmsmModeSelector.SelectedIndex = CurrentPmsmDraft.Mode == 1
                    ? 0
                    : CurrentPmsmDraft.Mode == 2 ? 1 : -1;
                PmsmRandomToggle.IsChecked = CurrentPmsmDraft.RandomFrequency;
            }
            finally
            {
                _pmsmUpdatingControls = false;
            }
        }

        /// <summary>
        /// Runs after telemetry. It redraws the settings when the displayed address or generation
        /// is stale. An automatic read starts only when the drive is idle and stopped, no settings
        /// are cached, no write is pending, and the probe is not unsupported, has fewer than 3
        /// attempts and has passed RetryAfter.
        /// </summary>
        private void RefreshPmsmAfterTelemetry()
        {
            if (!SelectedDriveUsesLegacyPmsmSettings)
                return;
            if (CurrentPmsmSettings != null &&
                (_pmsmDisplayedAddress != _selectedSlaveAddress ||
                 _pmsmDisplayedGeneration != _connectionGeneration))
                ShowPmsmSettings(CurrentPmsmSettings);
            UpdatePmsmAvailability();
            if (_pmsmOperation || _driveCommandBusy || !SelectedDriveIsStopped ||
                CurrentPmsmSettings != null ||
                _pendingDriveWrites.Get(_selectedSlaveAddress, 258) != null)
                return;
            var state = CurrentPmsmProbe;
            if (state.Unsupported || state.Attempts >= 3 ||
                DateTimeOffset.UtcNow < state.RetryAfter)
                return;
            ReadPmsmSettingsAsync(true);
        }

        private void ShowPmsmSettings(PmsmSettings settings)
        {
            CurrentPmsmDraft.MergeRead(settings);
            ShowPmsmDraft();
            // Carrier values in Hz are divided by 1000 and shown with at most one decimal, so
            // 12500 Hz reads as 12.5 kHz and 14000 Hz as 14 kHz.
            PmsmCarrierText.Text = UiLocalization.Format(
                "Random carrier range {0:0.#}–{1:0.#} kHz · Carrier at read time {2:0.#} kHz",
                settings.MinimumCarrierHz / 1000d, settings.MaximumCarrierHz / 1000d,
                settings.CurrentCarrierHz / 1000d);
            // Records which address and generation are on screen, for the stale check in
            // RefreshPmsmAfterTelemetry.
            _pmsmDisplayedAddress = _selectedSlaveAddress;
            _pmsmDisplayedGeneration = _connectionGeneration;
        }

        /// <summary>
        /// A manual read passes false, while the automatic read in RefreshPmsmAfterTelemetry passes
        /// true.
        /// </summary>
        private async void PmsmRead_Click(object sender, RoutedEventArgs e) =>
            await ReadPmsmSettingsAsync(false);
    }
}
