/*
 * Lets the operator queue register writes for the selected drive and flushes them to that drive
 * over Modbus. Setpoint text, run/stop commands and magnet-motor (PMSM) settings go into the
 * shared _pendingDriveWrites store, keyed by drive address and register.
 * FlushPendingDriveChangesAsync then rereads the drive, writes and marks each entry complete, and
 * updates the run-state bookkeeping or the send buttons. The _pendingFlushActive and
 * _driveCommandBusy flags let only one flush run at a time. UpdateFleetCommandAvailability is
 * called after every such change to recompute which controls are enabled. The file also defers
 * window close until communication stops and lays out the connection and dashboard panels to fit
 * the window size.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using MelriDor.Diagnostics;
using MelriDor.Fleet;
using MelriDor.Infrastructure;
using NModbus;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace MelriDor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Recomputes every command control's enabled state from the shared flags; call it after
        /// any change to busy, connecting, closing or error state. Returns early while the named
        /// controls do not yet exist, which happens during window construction.
        /// </summary>
        private void UpdateFleetCommandAvailability()
        {
            if (FleetOverview == null || FleetDrivePicker == null) return;
            // The setpoint fields and direction buttons follow CanEditConnectedDrive, while
            // selection and configuration depend on narrower flag sets.
            bool read = CanEditConnectedDrive;
            FleetDrivePicker.IsEnabled = !_blockedByApplicationError && !_driveCommandBusy && !_closing;
            foreach (var session in _detailSessions.Values)
                session.Tab.IsEnabled = !_blockedByApplicationError && !_closing;
            BtnSelectVariables.IsEnabled = !_blockedByApplicationError && (CurrentDriveSession == null || !HasOpenCsv(CurrentDriveSession)) && !_closing;
            FleetOverview.IsSelectionEnabled = !_blockedByApplicationError && !_driveCommandBusy && !_closing;
            FleetOverview.IsConfigurationEnabled = !_blockedByApplicationError && !_connecting && !DisconnectInProgress && !_driveCommandBusy && !_closing;
            FleetOverview.IsConnectionActionEnabled = !_blockedByApplicationError && !_connecting && !DisconnectInProgress && !_closing;
            FleetConfigureButton.IsEnabled = FleetOverview.IsConfigurationEnabled;
            // The model can only be changed while configuration is allowed, _connected is
            // false and nothing is recording.
            FleetOverview.IsModelSelectionEnabled = FleetOverview.IsConfigurationEnabled && !_connected && !HasActiveRecordings;
            UpdatePmsmAvailability();
            UpdateConfigurableAvailability();
            DriveSetpointsFields.IsEnabled = read;
            // Only the opposite direction can be chosen. A configurable drive also needs a ready
            // command path and an Idle run state before direction may change.
            FWD_Dir.IsEnabled = read && !_forwardDirection && (!SelectedDriveIsConfigurable || (ConfigurableCommandIsReady && CurrentConfigurableState.Settings.State == ConfigurableRunStates.Idle));
            Rev_Dir.IsEnabled = read && _forwardDirection && (!SelectedDriveIsConfigurable || (ConfigurableCommandIsReady && CurrentConfigurableState.Settings.State == ConfigurableRunStates.Idle));
            UpdateMotorControlAvailability();
            RefreshConnectedPanelActions();
            RefreshDisconnectedControlHints();
        }

        /// <summary>
        /// Queues every (register, value) pair for the currently selected address, then flushes
        /// that address. Returns false without queuing when editing is not allowed or there is no
        /// client. Otherwise it returns true even if the flush returns early or fails.
        /// </summary>
        private async Task<bool> ExecuteDriveWritesAsync(params (ushort Register, ushort Value)[] writes)
        {
            if (!CanEditConnectedDrive || _driveClient == null) return false;
            // The address is captured before the await, so changing the selection during the flush
            // does not redirect these writes.
            var address = _selectedSlaveAddress;
            // Takes the last TargetFrequency value in the batch. With none present the default
            // tuple gives 0, but that value is only used when a frequency is present.
            var frequency = writes.LastOrDefault(w => w.Register == CfLinkRegisters.TargetFrequency).Value;
            foreach (var (register, value) in writes)
            {
                // A run request (any RunStop value other than 1) sent together with a frequency
                // stores [value, frequency]. The flush reads the second slot when it re-queues the
                // frequency after the run is acknowledged.
                if (register == CfLinkRegisters.RunStop && value != 1 &&
                    writes.Any(w => w.Register == CfLinkRegisters.TargetFrequency))
                    _pendingDriveWrites.Put(address, register, [value, frequency]);
                else _pendingDriveWrites.Put(address, register, [value]);
            }
            UpdateStartButtonVisual();
            UpdateFleetCommandAvailability();
            await FlushPendingDriveChangesAsync(address);
            return true;
        }

        /// <summary>
        /// Creates the deferred-close helper only once, so later closing attempts reuse it. The
        /// failure callback undoes the closing state: it re-enables the window, restarts the
        /// freshness timer unless an application error blocks it, and reports the error.
        /// </summary>
        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            _deferredClose ??= new DeferredWindowClose(this, PrepareWindowCloseAsync, ex =>
            {
                _closing = false;
                IsEnabled = true;
                if (!_blockedByApplicationError) _fleetFreshnessTimer?.Start();
                UpdateFleetCommandAvailability();
                ApplicationErrors.Report(ex, "Application close did not complete; try again", true);
            });
            _deferredClose.OnClosing(e);
        }

        /// <summary>
        /// The connection lifecycle is stopped before the statistics reader is disposed, so no
        /// reader is released while communication may still be running.
        /// </summary>
        private async Task PrepareWindowCloseAsync()
        {
            await ShutdownCommunicationAsync();
            _statisticsReader.Dispose();
        }

        /// <summary>
        /// Editing needs the app to be unblocked and not closing, _connected set, no disconnect
        /// running, and a live cancellation source. The flush dereferences that source's token
        /// without a null check.
        /// </summary>
        private bool CanEditConnectedDrive => !_blockedByApplicationError && !_closing
            && _connected && !DisconnectInProgress && _connectionCancellation != null;
        /// <summary>
        /// For non-configurable drives, a queued write to register 2 takes precedence over
        /// StartMotor, and any value other than 1 counts as running. Configurable drives also count
        /// as running when their fresh settings report a state other than Idle.
        /// </summary>
        private bool EffectiveRunning => !SelectedDriveIsConfigurable
            ? (_pendingDriveWrites.Get(_selectedSlaveAddress, 2) is { } direct
                ? direct.Values[0] != 1 : StartMotor)
            : StartMotor || (ConfigurableSettingsAreFresh && CurrentConfigurableState.Settings.State != ConfigurableRunStates.Idle);
        /// <summary>
        /// Motor commands need an existing telemetry sample with CommandSource 3 and no fault. A
        /// configurable drive additionally needs no busy command or operation, an online drive, a
        /// sample no older than FleetStaleAfter, and either running or ready-and-Idle.
        /// </summary>
        private bool CanRequestMotorCommand =>
            CanEditConnectedDrive && _fleetSamples.TryGetValue(_selectedSlaveAddress, out var selectedSample) &&
            selectedSample.CommandSource == 3 && !selectedSample.HasFault &&
            (!SelectedDriveIsConfigurable || (!_driveCommandBusy && !_configurableOperation && _selectedDriveOnline &&
                DateTimeOffset.UtcNow - selectedSample.SampledAt <= FleetStaleAfter &&
                (EffectiveRunning || (ConfigurableCommandIsReady && CurrentConfigurableState.Settings.State == ConfigurableRunStates.Idle))));

        /// <summary>
        /// Resets the pending store to the current connection generation and drops all text drafts,
        /// so nothing queued earlier is sent on the new connection.
        /// </summary>
        private void ClearPendingDriveChanges()
        {
            _pendingDriveWrites.Reset(_connectionGeneration);
            _setpointDrafts.Clear();
        }

        /// <summary>
        /// Parses operator text into a register value in tenths. A comma or the Arabic decimal
        /// separator counts as the decimal point, so group separators make parsing fail. Null or
        /// empty text fails and leaves value at 0.
        /// </summary>
        private static bool TryGetSetpoint(string? text, ushort register, out ushort value)
        {
            value = 0;
            // The 0 to 6553.5 range keeps number × 10 within the ushort maximum of 65535. NaN,
            // infinities and negative numbers are rejected.
            if (!double.TryParse((text ?? string.Empty).Trim().Replace(',', '.').Replace('٫', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ||
                !double.IsFinite(number) || number is < 0 or > 6553.5) return false;
            // Frequency rounds half away from zero, and other registers truncate. For example,
            // "0.25" gives 2.5, which becomes 3 for frequency and 2 for acceleration or
            // deceleration.
            value = register == CfLinkRegisters.TargetFrequency
                ? (ushort)Math.Round(number * 10d, MidpointRounding.AwayFromZero)
                : (ushort)(number * 10d);
            return true;
        }

        /// <summary>
        /// Handles text changes in a setpoint box. The draft text is always remembered per
        /// (address, register), but a write is queued only in certain cases. It ignores changes
        /// made programmatically or during a drive switch.
        /// </summary>
        private void SetpointDraftChanged(ushort register, TextBox? box)
        {
            if (_updatingSetpointControls || _changingDrive || box == null || !CanEditConnectedDrive) return;
            _setpointDrafts[(_selectedSlaveAddress, register)] = box.Text;
            // Queues immediately only when the drive is offline, a flush is running, or this
            // register already has a pending write. Otherwise only the draft is kept, for an
            // explicit send.
            if (!(!_selectedDriveOnline || _pendingFlushActive || _pendingDriveWrites.Get(_selectedSlaveAddress, register) != null)) return;
            if (TryGetSetpoint(box.Text, register, out var value))
            {
                _pendingDriveWrites.Put(_selectedSlaveAddress, register, [value]);
                if (_selectedDriveOnline) _ = FlushPendingDriveChangesAsync(_selectedSlaveAddress);
            }
            else _pendingDriveWrites.Remove(_selectedSlaveAddress, register);
        }

        /// <summary>
        /// Fills the three setpoint boxes, preferring the operator's drafts over device values. The
        /// flag makes SetpointDraftChanged ignore the resulting text changes, and the finally block
        /// clears it even if an assignment throws.
        /// </summary>
        private void RestoreSetpointDrafts(DriveTelemetry? sample = null)
        {
            _updatingSetpointControls = true;
            try
            {
                Target_Freq.Text = GetSetpointDraft(CfLinkRegisters.TargetFrequency, sample?.TargetFrequency);
                ACC_Send.Text = GetSetpointDraft(CfLinkRegisters.AccelerationTime, sample?.AccelerationTime);
                DEC_Send.Text = GetSetpointDraft(CfLinkRegisters.DecelerationTime, sample?.DecelerationTime);
            }
            finally { _updatingSetpointControls = false; }
        }

        /// <summary>
        /// Returns the stored draft if there is one, otherwise the device value with one decimal,
        /// for example 50 becomes "50.0". It returns an empty string when neither exists.
        /// </summary>
        private string GetSetpointDraft(ushort register, double? deviceValue)
            => _setpointDrafts.TryGetValue((_selectedSlaveAddress, register), out var draft) ? draft
                : deviceValue?.ToString("0.0", CultureInfo.InvariantCulture) ?? string.Empty;

        /// <summary>
        /// Queues the PMSM draft as one entry on register 258: [mode, random-frequency flag,
        /// mode-edited flag, random-edited flag]. A null mode becomes 0, and null boolean fields
        /// count as 1 because they are compared with false. The flush only applies the fields whose
        /// edited flag is 1.
        /// </summary>
        private void QueuePmsmDraft()
        {
            if (!CanEditConnectedDrive) return;
            var draft = CurrentPmsmDraft;
            _pendingDriveWrites.Put(_selectedSlaveAddress, 258,
                [draft.Mode ?? 0, draft.RandomFrequency != false ? (ushort)1 : (ushort)0,
                    draft.ModeEdited != false ? (ushort)1 : (ushort)0,
                    draft.RandomEdited != false ? (ushort)1 : (ushort)0]);
            if (_selectedDriveOnline)
                _ = FlushPendingDriveChangesAsync(_selectedSlaveAddress);
        }

        /// <summary>
        /// Sends the queued entries for one address, one per iteration, for at most 8 iterations.
        /// Entries left after that stay queued for a later flush. It returns immediately if another
        /// flush or command is running, editing is not allowed, there is no client, the address's
        /// telemetry sample is missing or older than FleetStaleAfter, or the selected drive is
        /// offline.
        /// </summary>
        private async Task FlushPendingDriveChangesAsync(byte address)
        {
            if (_pendingFlushActive || _driveCommandBusy || !CanEditConnectedDrive || _driveClient == null
                || !_fleetSamples.TryGetValue(address, out var target)
                || DateTimeOffset.UtcNow - target.SampledAt > FleetStaleAfter
                || (address == _selectedSlaveAddress && !_selectedDriveOnline)) return;
            // The scope captures the address, generation, client and token of the connection that
            // started the flush. Each await is followed by a check against it, so results from a
            // replaced connection are discarded.
            var scope = new DriveCommandTarget
            {
                Address = address,
                Generation = _connectionGeneration,
                Client = _driveClient,
                Cancellation = _connectionCancellation!.Token
            };
            // Both flags are set before any I/O, so other flush calls return at the guard. The
            // finally block clears them on every exit path.
            _pendingFlushActive = true;
            _driveCommandBusy = true;
            UpdateFleetCommandAvailability();
            try
            {
                for (var attempt = 0; attempt < 8; attempt++)
                {
                    if (!IsCommandTargetCurrent(scope)) break;
                    // A fresh snapshot is taken every iteration, so superseded or newly added
                    // entries are picked up. A PMSM entry (258) is eligible only while the last
                    // known telemetry reports the motor stopped (ReportedRunning exactly false)
                    // with no fault.
                    var pending = _pendingDriveWrites.Snapshot(address)
                        .FirstOrDefault(e => e.Register != 258 ||
                            (target.ReportedRunning == false && !target.HasFault));
                    if (pending == null) break;
                    var values = pending.Values;
                    // The linked token cancels the I/O when either the connection or this
                    // particular entry is cancelled.
                    using var intentCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                        scope.Cancellation, pending.Cancellation);
                    var intentToken = intentCancellation.Token;
                    try
                    {
                        if (pending.Register == 258)
                        {
                            // A PMSM write for an address that is not an enabled PMSM model in the
                            // fleet configuration is dropped without touching the drive.
                            if (!_fleetConfiguration.Drives.Any(d => d.Address == address && d.Enabled && DriveModelCatalog.Get(d.Model).IsPmsm))
                            {
                                _pendingDriveWrites.Complete(pending);
                                continue;
                            }
                            // Reads 7 registers from 256, a block that includes 258 and 259.
                            // Fields not marked as edited keep their values from this read.
                            var currentRegisters = await scope.Client.ReadHoldingRegistersAsync(
                                address, 256, 7, intentToken);
                            var current = PmsmSettings.FromRegisters(currentRegisters);
                            if (!IsCommandTargetCurrent(scope) || !_pendingDriveWrites.IsCurrent(pending)) continue;
                            var mode = values[2] == 1 ? values[0] : current.Mode;
                            var random = values[3] == 1 ? values[1] : (ushort)(current.RandomFrequency ? 1 : 0);
                            // Rereads telemetry registers 1 to 14 just before writing. If the
                            // motor is now running or faulted, the method returns and leaves the
                            // entry queued.
                            var captured = await scope.Client.ReadHoldingRegistersAsync(
                                address, 1, 14, intentToken);
                            target = DriveTelemetry.FromRegisters(address, captured,
                                DateTimeOffset.UtcNow);
                            if (!IsCommandTargetCurrent(scope) || !_pendingDriveWrites.IsCurrent(pending)) continue;
                            if (target.ReportedRunning != false || target.HasFault)
                            {
                                return;
                            }
                            // Writes mode and random flag to 258 and 259 only if they differ, then
                            // reads them back. A mismatch after the write ends the flush with the
                            // entry still pending.
                            if (current.Mode != mode || current.RandomFrequency != (random == 1))
                            {
                                await scope.Client.WriteMultipleRegistersAsync(address, 258, [mode, random],
                                    intentToken);
                                if (!IsCommandTargetCurrent(scope)) return;
                                currentRegisters = await scope.Client.ReadHoldingRegistersAsync(address,
                                    256, 7, intentToken);
                                current = PmsmSettings.FromRegisters(currentRegisters);
                                if (current.Mode != mode || current.RandomFrequency != (random == 1))
                                    return;
                            }
                            if (!IsCommandTargetCurrent(scope)) return;
                            _pmsmSettings[address] = new PmsmReadState
                            {
                                Generation = scope.Generation,
                                Settings = current
                            };
                            // Complete returns false when the entry was replaced meanwhile. In
                            // that case, or for a non-selected drive, the panel is not refreshed.
                            if (!_pendingDriveWrites.Complete(pending) || address != _selectedSlaveAddress) continue;
                            ShowPmsmSettings(current);
                            continue;
                        }
                        if (pending.Register == CfLinkRegisters.RunStop)
                        {
                            // Before a run or stop write, rereads telemetry. If the command source
                            // is no longer 3, or a run is requested on a faulted drive, the entry
                            // is dropped and the flush ends. A stop (value 1) still proceeds on a
                            // faulted drive.
                            var currentRegisters = await scope.Client.ReadHoldingRegistersAsync(
                                address, 1, 14, intentToken);
                            target = DriveTelemetry.FromRegisters(address, currentRegisters,
                                DateTimeOffset.UtcNow);
                            if (!IsCommandTargetCurrent(scope) || !_pendingDriveWrites.IsCurrent(pending)) continue;
                            if (target.CommandSource != 3 || (values[0] != 1 && target.HasFault))
                            {
                                _pendingDriveWrites.Complete(pending);
                                return;
                            }
                        }
                        // A superseded entry is skipped here, and the next snapshot yields its
                        // replacement.
                        if (!_pendingDriveWrites.IsCurrent(pending)) continue;
                        await scope.Client.WriteSingleRegisterAsync(address, pending.Register, values[0],
                            intentToken);
                        // If the connection changed during the write, the entry is not completed
                        // and no acknowledgement is recorded.
                        if (!IsCommandTargetCurrent(scope)) return;
                        var completedNow = _pendingDriveWrites.Complete(pending);
                        if (pending.Register == CfLinkRegisters.RunStop)
                        {
                            // A RunStop value other than 1 means run. The acknowledged state and
                            // time are recorded per address, for the detail session and the fleet
                            // overview. StartMotor is set only for the selected drive.
                            var run = values[0] != 1;
                            _runCommands[address] = run;
                            if (_detailSessions.TryGetValue(address, out var session))
                                session.AcknowledgedRunCommand = run;
                            var acknowledgedAt = DateTimeOffset.UtcNow;
                            _lastRunCommandTimes[address] = acknowledgedAt;
                            FleetOverview.AcknowledgeDirectionCommand(address, values[0], acknowledgedAt);
                            if (address == _selectedSlaveAddress) StartMotor = run;
                            if (run && completedNow && values.Length > 1 && _pendingDriveWrites.Get(address, CfLinkRegisters.TargetFrequency) == null)
                                // Revalidate the latest user frequency; never resurrect the older
                                // value captured before this go/restart combined write was queued.
                                _pendingDriveWrites.Put(address, CfLinkRegisters.TargetFrequency,
                                    [_pendingDriveWrites.Desired(address, CfLinkRegisters.TargetFrequency)?[0] ?? values[1]]);
                        }
                        else if (completedNow && address == _selectedSlaveAddress)
                        {
                            MarkSetpointAcknowledged(pending.Register, values[0]);
                        }
                    }
                    catch (OperationCanceledException ex) when (!FailurePolicy.IsFatal(ex) && intentToken.IsCancellationRequested)
                    {
                        // If the connection itself was cancelled, the flush ends. If only this
                        // entry was cancelled (superseded), the loop moves to the next entry.
                        if (scope.Cancellation.IsCancellationRequested) return;
                        continue;
                    }
                    catch (ModbusProtocolException ex) when (!FailurePolicy.IsFatal(ex))
                    {
                        // A rejection by the drive drops the rejected entry, and also any queued
                        // run request for that drive. The error is logged and reported only if the
                        // connection is still current.
                        if (IsCommandTargetCurrent(scope))
                        {
                            _pendingDriveWrites.Complete(pending);
                            if (_pendingDriveWrites.Get(address, CfLinkRegisters.RunStop) is { } pendingGo
                                && pendingGo.Values[0] != 1)
                                _pendingDriveWrites.Complete(pendingGo);
                            ApplicationErrorLog.Write(ex, "The drive rejected the command • ID " + address + " • " + pending.Register);
                            ApplicationErrors.Report(ex, "The drive rejected the command • ID " + address + " • Register " + pending.Register, true);
                            if (address == _selectedSlaveAddress && pending.Register == 258)
                                PmsmStatusText.Text = ex.PersianDescription;
                        }
                        return;
                    }
                    catch (Exception ex) when (IsExpectedCommunicationError(ex))
                    {
                        // On a communication error the entry stays queued, and the selected drive
                        // is marked "RETRYING". Once the drive is fresh and online again, a later
                        // flush call can resend the entry.
                        if (IsCommandTargetCurrent(scope) && address == _selectedSlaveAddress)
                            InvalidateSelectedDrive("RETRYING");
                        return;
                    }
                    catch (Exception ex) when (!FailurePolicy.IsFatal(ex) &&
                        pending.Register == 258 &&
                        (ex is NotSupportedException || ex is FormatException))
                    {
                        // When the PMSM settings interface throws NotSupportedException or
                        // FormatException, that entry and any queued run request are dropped. The
                        // selected drive's probe is marked unsupported, so the message appears in
                        // the PMSM panel.
                        _pendingDriveWrites.Complete(pending);
                        if (_pendingDriveWrites.Get(address, CfLinkRegisters.RunStop) is { } pendingGo
                            && pendingGo.Values[0] != 1)
                            _pendingDriveWrites.Complete(pendingGo);
                        if (address == _selectedSlaveAddress)
                        {
                            CurrentPmsmProbe.Unsupported = true;
                            CurrentPmsmProbe.Message = ex.Message;
                            PmsmStatusText.Text = ex.Message;
                        }
                        ApplicationErrorLog.Write(ex, "PMSM settings interface • ID " + address);
                        return;
                    }
                    catch (Exception ex) when (!FailurePolicy.IsFatal(ex))
                    {
                        await HandleUnexpectedApplicationErrorAsync(ex, "Applying drive settings • ID " + address);
                        return;
                    }
                }
            }
            finally
            {
                _pendingFlushActive = false;
                _driveCommandBusy = false;
                UpdateStartButtonVisual();
                UpdateFleetCommandAvailability();
            }
        }

        /// <summary>
        /// Dims and disables the send button for a register once the drive has accepted a value.
        /// This only happens when nothing newer is queued and the box text still parses to the
        /// written value. For example, with "50" in the frequency box (500) and 500 written, the
        /// button is disabled. Any register that is neither acceleration nor frequency maps to the
        /// deceleration controls.
        /// </summary>
        private void MarkSetpointAcknowledged(ushort register, ushort value)
        {
            var box = register == CfLinkRegisters.AccelerationTime ? ACC_Send : register == CfLinkRegisters.TargetFrequency ? Target_Freq : DEC_Send;
            var button = register == CfLinkRegisters.AccelerationTime ? Sendbtn_ACC : register == CfLinkRegisters.TargetFrequency ? Sendbtn_Freq : Sendbtn_DEC;
            if (_pendingDriveWrites.Get(_selectedSlaveAddress, register) == null &&
                TryGetSetpoint(box.Text, register, out var drafted) && drafted == value)
            { button.Opacity = 0.7; button.IsEnabled = false; }
        }

        /// <summary>
        /// Below 900 px viewport width the connection panel switches to a two-row layout. Address
        /// and connect button move under port and baud, stop bits and exchange move to a second
        /// row, and the timing button spans both columns on a third row.
        /// </summary>
        private void ConnectionViewport_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (ConnectionPrimaryGrid == null || ConnectionAdvancedGrid == null ||
                ConnectionViewport.ActualWidth <= 0) return;
            var narrow = ConnectionViewport.ActualWidth < 900;
            // Returns when the layout already matches, so the grid is only rebuilt when the 900 px
            // threshold is crossed.
            if (_connectionUsesTwoColumns == narrow) return;
            _connectionUsesTwoColumns = narrow;
            ConnectionPortColumn.Width = new GridLength(narrow ? 1 : 3, GridUnitType.Star);
            ConnectionBaudColumn.Width = new GridLength(narrow ? 1 : 3, GridUnitType.Star);
            ConnectionAddressColumn.Width = narrow ? new GridLength(0) : new GridLength(2, GridUnitType.Star);
            ConnectionActionColumn.Width = narrow ? new GridLength(0) : new GridLength(190);
            ConnectionSecondaryRow.Height = narrow ? GridLength.Auto : new GridLength(0);
            Grid.SetColumn(ConnectionAddressField, narrow ? 0 : 2);
            Grid.SetRow(ConnectionAddressField, narrow ? 1 : 0);
            Grid.SetColumn(btnStart, narrow ? 1 : 3);
            Grid.SetRow(btnStart, narrow ? 1 : 0);
            ConnectionBaudField.Margin = new Thickness(0, 0, narrow ? 0 : 14, 0);
            ConnectionAddressField.Margin = new Thickness(0, narrow ? 12 : 0, 14, 0);
            btnStart.Margin = new Thickness(0, narrow ? 12 : 0, 0, 0);
            ConnectionStopBitsColumn.Width = narrow ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
            ConnectionExchangeColumn.Width = narrow ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
            ConnectionTimingColumn.Width = narrow ? new GridLength(0) : GridLength.Auto;
            ConnectionAdvancedSecondaryRow.Height = narrow ? GridLength.Auto : new GridLength(0);
            ConnectionAdvancedActionRow.Height = narrow ? GridLength.Auto : new GridLength(0);
            Grid.SetColumn(ConnectionStopBitsField, narrow ? 0 : 2);
            Grid.SetRow(ConnectionStopBitsField, narrow ? 1 : 0);
            Grid.SetColumn(ConnectionExchangeField, narrow ? 1 : 3);
            Grid.SetRow(ConnectionExchangeField, narrow ? 1 : 0);
            Grid.SetColumn(ConnectionTimingButton, narrow ? 0 : 4);
            Grid.SetRow(ConnectionTimingButton, narrow ? 2 : 0);
            Grid.SetColumnSpan(ConnectionTimingButton, narrow ? 2 : 1);
            ConnectionTimingButton.HorizontalAlignment = narrow ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Stretch;
            ConnectionParityField.Margin = new Thickness(0, 0, narrow ? 0 : 14, 0);
            ConnectionStopBitsField.Margin = new Thickness(0, narrow ? 12 : 0, 14, 0);
            ConnectionExchangeField.Margin = new Thickness(0, narrow ? 12 : 0, narrow ? 0 : 14, 0);
            ConnectionTimingButton.Margin = new Thickness(0, narrow ? 12 : 0, 0, 0);
        }

        private void DashboardViewport_SizeChanged(object sender, SizeChangedEventArgs e) => FitDashboardRegions();
        private void DashboardRegions_SizeChanged(object sender, SizeChangedEventArgs e) => FitDashboardRegions();
        /// <summary>
        /// Sizes the dashboard regions from the viewport. The flag guards against reentry, because
        /// setting Width or Height raises the SizeChanged events that call this method.
        /// </summary>
        private void FitDashboardRegions()
        {
            if (_updatingDashboardLayout || DashboardHorizontalScroll == null || DashboardGrid == null ||
                DashboardMonitoring == null || DashboardOperatorSurface == null || DashboardControls == null ||
                DashboardViewport.ActualWidth <= 0 || DashboardViewport.ActualHeight <= 0) return;
            _updatingDashboardLayout = true;
            try
            {
                const double DashboardScrollThreshold = 24d;
                // Content is never narrower than 1100. Below a viewport width of about 1124 a
                // horizontal scrollbar is assumed and 18 more is taken off the height. For
                // example, a 1000-wide viewport gives width 1100 with overflow, and a 1400-wide
                // viewport gives 1376 without.
                var width = Math.Max(1100, DashboardViewport.ActualWidth - DashboardScrollThreshold);
                var horizontalOverflow = width + DashboardScrollThreshold >
                    DashboardViewport.ActualWidth + .1;
                var available = Math.Max(300, DashboardViewport.ActualHeight - 12 - (horizontalOverflow ? 18 : 0));
                SetDashboardExtent(DashboardGrid, width, available);
                // Uses the monitoring viewport width minus 18 once it has been measured, otherwise
                // width minus 440. The result is never below 640.
                var monitoringWidth = DashboardMonitoringViewport.ActualWidth > 0 ? DashboardMonitoringViewport.ActualWidth - 18 : width - 440;
                var operatorSurfaceHeight = Math.Max(568, available - 2);
                SetDashboardExtent(DashboardMonitoring, Math.Max(640, monitoringWidth), operatorSurfaceHeight);
                if (double.IsNaN(DashboardOperatorSurface.Height) || Math.Abs(DashboardOperatorSurface.Height - operatorSurfaceHeight) > .1)
                    DashboardOperatorSurface.Height = operatorSurfaceHeight;
                // The summary row takes 28 % of the operator surface, limited to 236 to 320. For
                // example, a surface of 1000 gives 280.
                var summaryHeight = Math.Min(320, Math.Max(236, operatorSurfaceHeight * 0.28));
                if (Math.Abs(DashboardSummaryRow.Height.Value - summaryHeight) > .1)
                    DashboardSummaryRow.Height = new GridLength(summaryHeight);
                var desiredControlsHeight = DashboardControls.DesiredSize.Height;
                // The controls row follows the controls' desired height, at least 546, but never
                // more than the surface minus 240 (at least 300). For example, a surface of 800
                // with a desired height of 600 gives 560.
                var controlCanvasHeight = Math.Min(desiredControlsHeight > 0 ? Math.Max(546, desiredControlsHeight) : 546,
                    Math.Max(300, operatorSurfaceHeight - 240));
                if (!DashboardOperatorControlsRow.Height.IsAbsolute ||
                    Math.Abs(DashboardOperatorControlsRow.Height.Value - controlCanvasHeight) > .1)
                    DashboardOperatorControlsRow.Height = new GridLength(controlCanvasHeight);
            }
            finally { _updatingDashboardLayout = false; }
        }
        /// <summary>
        /// Sets a size only when it is Auto (NaN) or differs by more than 0.1. This avoids layout
        /// updates that would otherwise repeat on every pass.
        /// </summary>
        private static void SetDashboardExtent(FrameworkElement content, double width, double height)
        {
            if (double.IsNaN(content.Width) || Math.Abs(content.Width - width) > .1) content.Width = width;
            if (double.IsNaN(content.Height) || Math.Abs(content.Height - height) > .1) content.Height = height;
        }

        private void WorkspaceOverview_Click(object sender, RoutedEventArgs e) => MainWorkspaceTabs.SelectedItem = FleetTab;
        private void WorkspaceDrive_Click(object sender, RoutedEventArgs e) => ShowSelectedDriveDetails();
        private void WorkspaceCsv_Click(object sender, RoutedEventArgs e) => MainWorkspaceTabs.SelectedItem = CsvTab;
        private void WorkspaceConnection_Click(object sender, RoutedEventArgs e) => MainWorkspaceTabs.SelectedItem = ConnectionTab;
        private void WorkspaceExit_Click(object sender, RoutedEventArgs e) => Close();
        private void WorkspaceHelp_Click(object sender, RoutedEventArgs e) => ShowNotice("1. Choose the drive type for the active device.\n2. Complete the connection settings and inspect the live TX/RX terminal.\n3. Use the Drive dashboard for gauges, the chart, variable selection and motor control.\n4. Use Drive overview for device status and CSV recording to save data.\n5. Open Service hub, Modbus hub or Communication log for troubleshooting.\n\nA password is requested only when erasing the hardware service archive. The selector at the top sets the active drive across all sections.", "Quick start — Contoso Drives ©");
        /// <summary>
        /// Opens the website through the shell. A non-fatal failure is reported to the operator
        /// rather than thrown.
        /// </summary>
        private void WorkspaceWebsite_Click(object sender, RoutedEventArgs e)
        {
            try { Process.Start(new ProcessStartInfo("https://drives.example/") { UseShellExecute = true }); }
            catch (Exception ex) when (!FailurePolicy.IsFatal(ex)) { ApplicationErrors.Report(ex, "Open the Contoso Drives © website", true); }
        }
        /// <summary>
        /// Returns a new array of the nine fixed workspace tabs on each call. Per-drive detail tabs
        /// are not included.
        /// </summary>
        private TabItem[] GetFixedWorkspaceTabs() => new[] { DriveTypeTab, ConnectionTab, FleetTab, CsvTab, ServiceHubTab, ModbusHubTab, DriveManagementTab, CommunicationHubTab, HelpTab };
    }
}
