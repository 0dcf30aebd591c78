/*
 * Keeps the configurable drive panel in step with a per-drive state object and with the drive
 * itself. ReadConfigurableSettingsAsync reads a settings block and, when needed, the motor
 * catalog, then merges them into the state; the operator's unsaved choices stay as drafts unless
 * nothing is pending. The selectors write draft algorithm and motor and mark the state dirty.
 * Typed references are kept per address and algorithm, and are dropped when the unit or motor
 * changes. RefreshConfigurableProductPanel renders the controls and ends in
 * UpdateConfigurableAvailability, which gates the buttons and picks the status text. A manual read
 * asked for while the drive is busy is queued and started later from the read's finally block or
 * after telemetry.
 */
using MelriDor.Diagnostics;
using MelriDor.Fleet;
using MelriDor.Localization;
using Microsoft.Win32;
using NModbus;
using System;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;


namespace MelriDor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Renders the panel from CurrentConfigurableState. It remembers what it last rendered so
        /// it can tell a new context, such as another address, connection, unit, motor or device
        /// setting, from a routine telemetry refresh.
        /// </summary>
        private void RefreshConfigurableProductPanel()
        {
            // Handlers can run before the named controls exist; nothing is rendered until then.
            if (ConfigurableSettingsCard == null)
            {
                return;
            }
            ConfigurableSettingsCard.Visibility = SelectedDriveIsConfigurable
                ? Visibility.Visible
                : Visibility.Collapsed;
            DriveSetpointsFields.Visibility = SelectedDriveIsConfigurable
                ? Visibility.Collapsed
                : Visibility.Visible;
            // Drives that are not configurable only get the visibility swap above.
            if (!SelectedDriveIsConfigurable)
            {
                return;
            }
            ConfigurableDriveState state = CurrentConfigurableState;
            ConfigurableControlAlgorithm algorithm = ConfigurableDisplayAlgorithm;
            // The operator's unsaved draft motor wins over the device's saved motor; null when
            // neither is known.
            ushort? selectedMotor = state.DraftMotor ?? state.Settings?.MotorId;
            // True only when the controls already show this exact context. The device-side
            // comparison counts only while settings are loaded. Example: switching from slave 1 to
            // slave 2 makes this false, so the reference text is replaced even if the box has
            // focus.
            bool renderedDevice = _configurableRenderedAddress == _selectedSlaveAddress
                && _configurableRenderedGeneration == _connectionGeneration
                && _configurableRenderedAlgorithm == algorithm
                && _configurableRenderedMotor == selectedMotor
                && (state.Settings == null
                    || (_configurableRenderedDeviceAlgorithm == state.Settings.Algorithm
                        && _configurableRenderedDeviceMotor == state.Settings.MotorId));
            bool copyDeviceText = !renderedDevice;

            // Suppresses ConfigurableSelection_Changed and ConfigurableReference_TextChanged while
            // code writes the controls, so these writes are not taken as operator edits. The
            // finally block clears the flag even if a write throws.
            _updatingConfigurableControls = true;
            try
            {
                // An open ComboBox owns keyboard/mouse focus. Telemetry must not rewrite either
                // lookup list or the editable value while that dropdown is open.
                if (!ConfigurableAlgorithmSelector.IsDropDownOpen)
                {
                    // Index 0 is Speed and any other index is Power, matching the mapping in
                    // ConfigurableSelection_Changed.
                    int algorithmIndex = algorithm == ConfigurableControlAlgorithm.Speed ? 0 : 1;
                    if (ConfigurableAlgorithmSelector.SelectedIndex != algorithmIndex)
                    {
                        ConfigurableAlgorithmSelector.SelectedIndex = algorithmIndex;
                    }
                }
                if (!ConfigurableMotorSelector.IsDropDownOpen)
                {
                    // The list is reassigned only when the instance changes. The read path keeps
                    // the old instance when the catalog compares equal, so an unchanged catalog
                    // does not reset the combo box.
                    if (!ReferenceEquals(ConfigurableMotorSelector.ItemsSource, state.Motors))
                    {
                        ConfigurableMotorSelector.ItemsSource = state.Motors;
                    }
                    if (!Equals(ConfigurableMotorSelector.SelectedValue, selectedMotor))
                    {
                        ConfigurableMotorSelector.SelectedValue = selectedMotor;
                    }
                }
                // The device value is shown only when the device's saved algorithm and motor match
                // what is displayed, so a value in the other unit never appears. It is formatted
                // with one decimal, e.g. 12.34 becomes "12.3".
                string? deviceReference = state.Settings != null
                    && state.Settings.Algorithm == algorithm
                    && state.Settings.MotorId == selectedMotor
                        ? state.Settings.ReferenceValue.ToString("0.0", CultureInfo.InvariantCulture)
                        : null;
                // Text the operator typed for this address and unit wins, even when it is empty.
                // Otherwise the device value is used, or an empty string.
                string reference = _configurableReferences.TryGetValue(
                    (_selectedSlaveAddress, algorithm),
                    out string? entered)
                            ? entered
                        : deviceReference ?? string.Empty;
                // The box is overwritten only for a new context or when it lacks focus, so an edit
                // in progress survives telemetry refreshes.
                if ((copyDeviceText || !ConfigurableReference.IsKeyboardFocusWithin)
                    && ConfigurableReference.Text != reference)
                {
                    ConfigurableReference.Text = reference;
                }
            }
            finally
            {
                _updatingConfigurableControls = false;
            }
            // Records what was rendered. The device fields are kept when settings are null, so a
            // failed read alone does not count as a new context.
            _configurableRenderedAddress = _selectedSlaveAddress;
            _configurableRenderedGeneration = _connectionGeneration;
            _configurableRenderedAlgorithm = algorithm;
            _configurableRenderedMotor = selectedMotor;
            if (state.Settings != null)
            {
                _configurableRenderedDeviceAlgorithm = state.Settings.Algorithm;
                _configurableRenderedDeviceMotor = state.Settings.MotorId;
            }

            // The label follows the displayed algorithm, which can be an unsaved draft.
            bool power = ConfigurableDisplayAlgorithm == ConfigurableControlAlgorithm.Power;
            ConfigurableReferenceLabel.Text = LocalProductText(
                power ? "Power reference (%)" : "Speed reference (Hz)",
                power ? "رفرنس توان (%)" : "رفرنس سرعت (Hz)");
            // The power hint adds the 100% wattage only when the device is saved in Power and
            // nothing is pending. The speed range appears only when the device is saved in Speed.
            // MinimumSpeedRaw is divided by ten, e.g. raw 50 gives "0 / 5.0–…".
            ConfigurableReferenceHint.Text = power
                ? LocalProductText(
                    "0–100% of the selected motor's maximum DC-link power",
                    "۰ تا ۱۰۰ درصد توان حداکثر لینک DC موتور انتخاب‌شده")
                    + (state.Settings?.Algorithm == ConfigurableControlAlgorithm.Power && !state.Dirty
                        ? " · 100% = "
                            + state.Settings.MaximumPowerWatts.ToString(CultureInfo.InvariantCulture)
                            + " W"
                        : string.Empty)
                : state.Settings?.Algorithm == ConfigurableControlAlgorithm.Speed
                    ? LocalProductText("Range (Hz): ", "محدوده (Hz): ")
                        + "0 / "
                        + (state.Settings.MinimumSpeedRaw / 10d).ToString("0.0", CultureInfo.InvariantCulture)
                        + "–"
                        + state.Settings.MaximumReferenceValue.ToString(
                            "0.0",
                            CultureInfo.InvariantCulture)
                    : LocalProductText(
                        "Save the algorithm and motor to read the allowed speed range.",
                        "برای دریافت محدوده سرعت، الگوریتم و موتور را ذخیره کنید.");
            // The fuller speed-display refresh runs only when the rendered context changed;
            // otherwise the current display is just re-rendered.
            if (copyDeviceText)
            {
                RefreshSpeedDisplaySettings();
            }
            else
            {
                RenderSpeedDisplay();
            }

            UpdateConfigurableAvailability();
        }

        /// <summary>
        /// While a dropdown was open the refresh skipped it, so the panel is re-rendered once it
        /// closes.
        /// </summary>
        private void ConfigurableSelector_DropDownClosed(object sender, EventArgs e)
        {
            RefreshConfigurableProductPanel();
        }

        /// <summary>
        /// Telemetry may have skipped the focused reference box; leaving it lets the device or
        /// stored value be shown again.
        /// </summary>
        private void ConfigurableReference_LostKeyboardFocus(
            object sender,
            KeyboardFocusChangedEventArgs e)
        {
            RefreshConfigurableProductPanel();
        }

        /// <summary>
        /// Any language other than Persian gets the English text.
        /// </summary>
        private static string LocalProductText(string english, string persian)
        {
            return UiLocalization.CurrentLanguage == UiLanguage.Persian ? persian : english;
        }

        /// <summary>
        /// Enables the controls from connection, busy and freshness flags, and chooses the status
        /// message.
        /// </summary>
        private void UpdateConfigurableAvailability()
        {
            if (ConfigurableReadButton == null || !SelectedDriveIsConfigurable)
            {
                return;
            }
            ConfigurableDriveState state = CurrentConfigurableState;
            // Read needs a live, editable connection with no drive command or configurable
            // operation running.
            bool connected = CanEditConnectedDrive && _selectedDriveOnline && !_driveCommandBusy
                && !_configurableOperation;
            // The selectors stay usable offline so the operator can prepare a draft before
            // connecting.
            bool selectionEditable = !_closing && !_blockedByApplicationError
                && !_configurableOperation && !_driveCommandBusy;
            ConfigurableAlgorithmSelector.IsEnabled = selectionEditable;
            // The motor list is editable only once a catalog has been read.
            ConfigurableMotorSelector.IsEnabled = selectionEditable && state.Motors != null;
            ConfigurableReadButton.IsEnabled = connected;
            // Save needs fresh Ready settings, a stopped drive, and both drafts set. The draft
            // motor must also be in the catalog, so an id left over from another catalog cannot be
            // saved.
            ConfigurableSaveButton.IsEnabled = connected && ConfigurableSettingsAreFresh
                && state.Settings.State == ConfigurableRunStates.Idle
                && SelectedDriveIsStopped
                && state.DraftAlgorithm is not null
                && state.DraftMotor is not null
                && (state.Motors?.Any(m => m.Id == state.DraftMotor.Value) == true);
            // The reference box does not check the online flag, so a value can be typed ahead of a
            // connection.
            bool connectionOwned = !_closing && !_blockedByApplicationError
                && !_configurableOperation && !_driveCommandBusy;
            ConfigurableReference.IsEnabled = connectionOwned;
            ConfigurableReferenceApplyButton.IsEnabled = ConfigurableCommandIsReady
                && CanEditConnectedDrive;
            // During an operation the status text is left to that operation. Otherwise the first
            // match wins: an explicit message, unsupported firmware, _connected false, dirty
            // selection, stale settings, profile disabled, and finally verified.
            if (!_configurableOperation)
            {
                ConfigurableStatusText.Text = state.Message
                    ?? (state.Unsupported
                        ? LocalProductText(
                            "This firmware does not support the new product. Use the supplied PC firmware.",
                            "این فریم‌ور از محصول جدید پشتیبانی نمی‌کند. نسخه PC فریم‌ور پیوست را استفاده کنید.")
                        : !_connected
                            ? LocalProductText(
                                "Connect to read the motor list from the drive.",
                                "برای دریافت فهرست موتورها از درایو، اتصال را برقرار کنید.")
                        : state.Dirty
                            ? LocalProductText(
                                "Selection changed. Stop the motor and Save before applying a reference or starting.",
                                "انتخاب تغییر کرده است. قبل از اعمال رفرنس یا استارت، موتور را متوقف و تنظیمات را ذخیره کنید.")
                            : !ConfigurableSettingsAreFresh
                                ? LocalProductText(
                                    "Waiting for current product settings…",
                                    "در انتظار دریافت تنظیمات محصول…")
                        : !state.Settings.ProfileEnabled
                            ? LocalProductText(
                                "Choose an algorithm and motor, then Save to enable this product.",
                                "الگوریتم و موتور را انتخاب و سپس ذخیره کنید تا محصول فعال شود.")
                            : LocalProductText(
                                "Settings verified. Reference units follow the selected algorithm.",
                                "تنظیمات تأیید شد. واحد رفرنس براساس الگوریتم انتخاب‌شده است."));
            }
        }

        /// <summary>
        /// Turns operator changes in either selector into draft values and recomputes the dirty
        /// flag.
        /// </summary>
        private void ConfigurableSelection_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_updatingConfigurableControls || !SelectedDriveIsConfigurable
                || ConfigurableAlgorithmSelector == null || ConfigurableMotorSelector == null)
            {
                return;
            }
            ConfigurableDriveState state = CurrentConfigurableState;
            // The previous unit and motor are captured before the drafts change, so a real change
            // can be detected below.
            ConfigurableControlAlgorithm previousAlgorithm = ConfigurableDisplayAlgorithm;
            ushort? previousMotor = state.DraftMotor ?? state.Settings?.MotorId;
            // A cleared selection (index -1) or a non-ushort motor value leaves the draft
            // unchanged.
            if (ReferenceEquals(sender, ConfigurableAlgorithmSelector)
                && ConfigurableAlgorithmSelector.SelectedIndex >= 0)
            {
                state.DraftAlgorithm = ConfigurableAlgorithmSelector.SelectedIndex == 0
                    ? ConfigurableControlAlgorithm.Speed
                    : ConfigurableControlAlgorithm.Power;
            }
            if (ReferenceEquals(sender, ConfigurableMotorSelector)
                && ConfigurableMotorSelector.SelectedValue is ushort motor)
            {
                state.DraftMotor = motor;
            }

            // A reference is meaningful only for one unit and resolved motor. Preserve only the exact
            // current value across refreshes; any operator unit/motor change clears the stale entry.
            if (ConfigurableDisplayAlgorithm != previousAlgorithm
                || (state.DraftMotor ?? state.Settings?.MotorId) != previousMotor)
            {
                ClearConfigurableReferences(_selectedSlaveAddress);
            }
            // Without device settings the state is always dirty. Example: device Speed with motor
            // 3; choosing Power makes it dirty, and choosing Speed again clears it.
            state.Dirty = !(state.Settings != null
                && state.DraftAlgorithm == state.Settings.Algorithm
                && state.DraftMotor == state.Settings.MotorId);
            // Any old message would hide the dirty prompt in the status text, so it is dropped.
            state.Message = null;
            RefreshConfigurableProductPanel();
            UpdateFleetCommandAvailability();
        }

        /// <summary>
        /// Stores typed text under the current address and displayed unit. Code-driven writes are
        /// skipped by the flag, so device values never become entries.
        /// </summary>
        private void ConfigurableReference_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_updatingConfigurableControls && SelectedDriveIsConfigurable)
            {
                _configurableReferences[
                    (_selectedSlaveAddress, ConfigurableDisplayAlgorithm)]
                    = ConfigurableReference.Text;
            }
        }

        /// <summary>
        /// Runs after telemetry to restart work that was held back while the drive was busy.
        /// </summary>
        private void RefreshConfigurableAfterTelemetry()
        {
            if (!SelectedDriveIsConfigurable)
            {
                return;
            }
            UpdateConfigurableAvailability();

            ConfigurableDriveState state = CurrentConfigurableState;
            // A queued manual read takes priority. No background read starts while it is still
            // waiting or once it has begun.
            if (_configurableManualReadPending)
            {
                StartPendingConfigurableManualRead();
                if (_configurableManualReadPending || _configurableReadInProgress)
                {
                    return;
                }
            }
            // Background reads are throttled by RetryAfter: one second after each start and three
            // seconds after a failure. They stop entirely once the firmware is marked unsupported;
            // only an explicit read can clear that.
            if (!_configurableReadInProgress && !_configurableOperation && !_driveCommandBusy && !state.Unsupported
                && DateTimeOffset.UtcNow >= state.RetryAfter)
            {
                // Not awaited; the read catches its own non-fatal failures.
                _ = ReadConfigurableSettingsAsync(explicitRead: false);
            }
        }

        /// <summary>
        /// Starts an explicit read, or queues one when the drive is busy.
        /// </summary>
        private async void ConfigurableRead_Click(object sender, RoutedEventArgs e)
        {
            if (!SelectedDriveIsConfigurable || !CanEditConnectedDrive || !_selectedDriveOnline
                || _driveClient == null)
            {
                return;
            }
            if (_configurableReadInProgress || _configurableOperation || _driveCommandBusy)
            {
                // A background read in flight does not match here, so the click is queued and a
                // full catalog reload follows it.
                if (_configurableExplicitReadInProgress
                    && _configurableReadAddress == _selectedSlaveAddress
                    && _configurableReadGeneration == _connectionGeneration)
                {
                    // A duplicate click for the exact in-flight foreground read must not
                    // queue a second request.
                    return;
                }
                // The address and generation are stored so the queued read is dropped if the drive
                // or connection changes first.
                _configurableManualReadPending = true;
                _configurableManualReadAddress = _selectedSlaveAddress;
                _configurableManualReadGeneration = _connectionGeneration;
                return;
            }
            await ReadConfigurableSettingsAsync(explicitRead: true);
        }

        /// <summary>
        /// Runs a queued manual read, drops it, or leaves it waiting.
        /// </summary>
        private void StartPendingConfigurableManualRead()
        {
            if (!_configurableManualReadPending)
            {
                return;
            }
            // A changed target, closing window or application error cancels the request for good.
            if (!SelectedDriveIsConfigurable || !CanEditConnectedDrive || _closing
                || _blockedByApplicationError || _configurableManualReadAddress != _selectedSlaveAddress
                || _configurableManualReadGeneration != _connectionGeneration)
            {
                _configurableManualReadPending = false;
                return;
            }
            // Busy or offline only delays the request; it stays pending for a later call.
            if (_configurableReadInProgress || _configurableOperation || _driveCommandBusy
                || !_selectedDriveOnline || _driveClient == null)
            {
                return;
            }

            _configurableManualReadPending = false;
            _ = ReadConfigurableSettingsAsync(explicitRead: true);
        }

        /// <summary>
        /// Reads settings and, when needed, the motor catalog for a snapshot of the selected drive
        /// and connection. After each await it checks the target again, so results for a drive or
        /// connection that is no longer current are thrown away.
        /// </summary>
        private async Task ReadConfigurableSettingsAsync(bool explicitRead)
        {
            if (!SelectedDriveIsConfigurable || _configurableReadInProgress || _configurableOperation
                || _driveCommandBusy || !CanEditConnectedDrive || !_selectedDriveOnline || _driveClient == null)
            {
                return;
            }
            // Tracks whether this call owns the gate, so only the owner releases it and clears the
            // read flags in finally.
            bool sequenceHeld = false;
            DriveCommandTarget target = new()
            {
                Address = _selectedSlaveAddress,
                Generation = _connectionGeneration,
                Client = _driveClient,
                Cancellation = _connectionCancellation!.Token
            };
            ConfigurableDriveState state = CurrentConfigurableState;
            try
            {
                // A failed sequence-gate acquisition is not a state change and must not schedule
                // a retry backoff.
                if (!await _configurableSequenceGate.WaitAsync(0, target.Cancellation))
                {
                    return;
                }
                sequenceHeld = true;
                if (!ConfigurableTargetIsCurrent(target) || _configurableOperation || _driveCommandBusy)
                {
                    return;
                }
                _configurableReadInProgress = true;
                _configurableExplicitReadInProgress = explicitRead;
                _configurableReadAddress = target.Address;
                _configurableReadGeneration = target.Generation;
                // The one-second throttle counts from the start of the read, whether it succeeds
                // or not.
                state.RetryAfter = DateTimeOffset.UtcNow.AddSeconds(1);
                UpdateConfigurableAvailability();
                // 13 holding registers from 288 are decoded by
                // ConfigurablePmsmSettings.FromRegisters.
                ushort[] registers = await target.Client.ReadHoldingRegistersAsync(
                    target.Address,
                    288,
                    13,
                    target.Cancellation);
                if (!ConfigurableTargetIsCurrent(target) || _configurableOperation)
                {
                    return;
                }
                ConfigurablePmsmSettings settings = ConfigurablePmsmSettings.FromRegisters(registers);
                // Refresh the motor catalog on explicit reads and whenever its advertised count
                // changes; routine telemetry keeps the last known catalog.
                IReadOnlyList<ConfigurablePmsmMotor>? motors = state.Motors;
                // Routine reads reuse the cached catalog unless none exists or the advertised
                // count differs.
                if (explicitRead || state.Motors == null || state.Motors.Count != settings.MotorCount)
                {
                    List<ConfigurablePmsmMotor> records = new();
                    // Records are 25 registers each, starting at 512, read up to five at a time.
                    // Example: 12 motors are read as 125 registers at 512, 125 at 637, and 50 at
                    // 762.
                    for (int startOrdinal = 0; startOrdinal < settings.MotorCount; startOrdinal += 5)
                    {
                        int count = Math.Min(5, settings.MotorCount - startOrdinal);
                        ushort[] catalogChunk = await target.Client.ReadHoldingRegistersAsync(
                            target.Address,
                            (ushort)(512 + startOrdinal * 25),
                            (ushort)(count * 25),
                            target.Cancellation);
                        if (!ConfigurableTargetIsCurrent(target) || _configurableOperation)
                        {
                            return;
                        }
                        for (int recordOffset = 0; recordOffset < count; recordOffset++)
                        {
                            records.Add(ConfigurablePmsmMotor.FromRegisters(
                                catalogChunk
                                .Skip(recordOffset * 25)
                                .Take(25)
                                .ToArray()));
                        }
                    }
                    IReadOnlyList<ConfigurablePmsmMotor> newMotors =
                        ConfigurablePmsmMotorCatalog.FromRecords(
                            records,
                            settings.MotorCount);
                    // When ids and names match, the old list instance is kept, so the motor
                    // selector's ItemsSource is not replaced.
                    if (!ConfigurableCatalogsEqual(motors, newMotors))
                    {
                        motors = newMotors;
                    }
                }
                // Validation runs before the state is touched. If it throws, the catch handles it
                // like a failed read and the cached catalog stays as it was.
                settings.ValidateCatalog(motors);
                if (!ConfigurableTargetIsCurrent(target) || _configurableOperation)
                {
                    return;
                }
                state.Motors = motors;

                MergeConfigurableRead(state, settings);
                state.Unsupported = false;
                state.Message = null;
                RefreshConfigurableProductPanel();
            }
            catch (Exception ex) when (!FailurePolicy.IsFatal(ex))
            {
                // Failures that belong to a stale target, or that arrive during an operation,
                // change nothing.
                if (!ConfigurableTargetIsCurrent(target) || _configurableOperation)
                {
                    return;
                }
                // Clearing the settings and sample time makes the settings count as not fresh,
                // which disables Save.
                state.Settings = null;
                state.SampledAt = DateTimeOffset.MinValue;
                // Modbus exception code 2 is Illegal Data Address: the registers do not exist on
                // this firmware.
                state.Unsupported = ex is NotSupportedException or FormatException ||
                    ex is ModbusProtocolException { ExceptionCode: 2 };
                state.Message = state.Unsupported
                    ? LocalProductText(
                        "The product interface is unavailable. Program the supplied Core in PC mode (COMMAND_FROM_THERMOSTAT=0).",
                        "رابط محصول در دسترس نیست. Core پیوست را در حالت PC با COMMAND_FROM_THERMOSTAT=0 پروگرام کنید.")
                    : LocalProductText(
                        "Product settings could not be read; retry after communication recovers.",
                        "خواندن تنظیمات محصول ممکن نشد؛ پس از برقراری ارتباط دوباره تلاش کنید.");
                // A longer backoff after failure keeps background polling from hammering a failing
                // link.
                state.RetryAfter = DateTimeOffset.UtcNow.AddSeconds(3);
                RefreshConfigurableProductPanel();
                // Only explicit reads pop up a notice; background failures show only in the status
                // text.
                if (explicitRead)
                {
                    ShowNotice(state.Message, "Drive Studio");
                }
            }
            finally
            {
                // Releasing the gate and then starting any queued manual read is how a click
                // queued during this read gets run.
                if (sequenceHeld)
                {
                    _configurableReadInProgress = false;
                    _configurableExplicitReadInProgress = false;
                    _configurableSequenceGate.Release();
                    UpdateFleetCommandAvailability();
                    StartPendingConfigurableManualRead();
                }
            }
        }

        /// <summary>
        /// Compares catalogs by position, id and name only; other record fields are ignored. Two
        /// nulls count as equal.
        /// </summary>
        private static bool ConfigurableCatalogsEqual(
            IReadOnlyList<ConfigurablePmsmMotor>? first,
            IReadOnlyList<ConfigurablePmsmMotor>? second)
        {
            if (ReferenceEquals(first, second))
            {
                return true;
            }
            if (first == null || second == null || first.Count != second.Count)
            {
                return false;
            }
            for (int index = 0; index < first.Count; index++)
            {
                if (first[index].Id != second[index].Id || first[index].Name != second[index].Name)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Removes the entries for both units of one address. The keys are copied with ToList
        /// first, so the loop does not enumerate the collection it modifies.
        /// </summary>
        private void ClearConfigurableReferences(byte address)
        {
            foreach ((byte Address, ConfigurableControlAlgorithm Algorithm) key
                in _configurableReferences.Keys.Where(key => key.Item1 == address).ToList())
            {
                _configurableReferences.Remove(key);
            }
        }

        /// <summary>
        /// Adds to the shared command-target check that the address is still selected and the drive
        /// is still configurable.
        /// </summary>
        private bool ConfigurableTargetIsCurrent(DriveCommandTarget target)
        {
            return IsCommandTargetCurrent(target)
                && target.Address == _selectedSlaveAddress
                && SelectedDriveIsConfigurable;
        }

        /// <summary>
        /// Applies freshly read settings, keeping drafts that the operator has not saved.
        /// </summary>
        private void MergeConfigurableRead(
            ConfigurableDriveState state,
            ConfigurablePmsmSettings settings)
        {
            settings.ValidateCatalog(state.Motors);
            ConfigurableControlAlgorithm? previousVerifiedAlgorithm =
                state.VerifiedAlgorithm ?? state.Settings?.Algorithm;
            ushort? previousVerifiedMotor =
                state.VerifiedMotor ?? state.Settings?.MotorId;
            // If the device's algorithm or motor changed since the last verified read, for example
            // by another tool, the typed references no longer fit and are cleared. The first read
            // has nothing to compare against and clears nothing.
            if ((previousVerifiedMotor.HasValue
                    && previousVerifiedMotor.Value != settings.MotorId)
                || (previousVerifiedAlgorithm.HasValue
                    && previousVerifiedAlgorithm.Value != settings.Algorithm))
            {
                ClearConfigurableReferences(_selectedSlaveAddress);
            }

            state.VerifiedAlgorithm = settings.Algorithm;
            state.VerifiedMotor = settings.MotorId;
            state.Settings = settings;
            state.SampledAt = DateTimeOffset.UtcNow;
            // Drafts follow the device only when nothing is pending.
            if (!state.Dirty)
            {
                state.DraftAlgorithm = settings.Algorithm;
                state.DraftMotor = settings.MotorId;
            }
            // The dirty flag is recomputed after the merge. Example: a pending draft of Power with
            // motor 4 becomes clean once the device reads back Power with motor 4.
            state.Dirty = state.DraftAlgorithm != settings.Algorithm
                || state.DraftMotor != settings.MotorId;
        }
    }
}
