/*
 * Drives the motor panel and the monitoring scope of the main window. Start, stop, direction and
 * setpoint handlers check the text fields, scale each value by ten and pass (register, value)
 * pairs to ExecuteDriveWritesAsync, then redraw the start button from EffectiveRunning and the
 * command-source lock. Choosing variables runs as an authorized, re-checked dialog. The choice
 * goes through ApplyMonitoredVariables, which rebuilds the chart series and value rows used by the
 * sampling side, and is saved to and restored from an XML file. Controller RAM variables are read
 * by mapping each SRAM address onto a holding register and decoding one or two 16-bit words.
 */
using MelriDor.Diagnostics;
using MelriDor;
using MelriDor.Configuration;
using MelriDor.Infrastructure;
using MelriDor.Security;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Collections;
using System.Text;
using System.Threading.Channels;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Xml.Serialization;

namespace MelriDor
{
    public partial class MainWindow : Window
    {
        private UIElement CreatePauseButtonContent()
        {
            // The pause icon is a 16×16 grid holding two 4-pixel bars, one pinned left and one
            // pinned right, which leaves an 8-pixel gap between them.
            var icon = new Grid
            {
                Width = 16,
                Height = 16,
                Margin = new Thickness(0, 0, 7, 0)
            };

            icon.Children.Add(new System.Windows.Shapes.Rectangle
            {
                Width = 4,
                Height = 14,
                RadiusX = 1,
                RadiusY = 1,
                Fill = System.Windows.Media.Brushes.White,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });

            icon.Children.Add(new System.Windows.Shapes.Rectangle
            {
                Width = 4,
                Height = 14,
                RadiusX = 1,
                RadiusY = 1,
                Fill = System.Windows.Media.Brushes.White,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });

            // Both scope-button states go through the same builder, so the pause and resume
            // captions share one font and one layout.
            return CreateScopeButtonContent(icon, "PAUSE");
        }

        private UIElement CreateResumeButtonContent()
        {
            // Stretch.Fill scales the three triangle points to the full 16×16 box, so the point
            // coordinates only set its shape.
            var icon = new System.Windows.Shapes.Polygon
            {
                Width = 16,
                Height = 16,
                Stretch = System.Windows.Media.Stretch.Fill,
                Fill = System.Windows.Media.Brushes.White,
                Margin = new Thickness(0, 0, 7, 0),
                Points = new PointCollection
                {
                    new System.Windows.Point(3, 2),
                    new System.Windows.Point(14, 8),
                    new System.Windows.Point(3, 14)
                }
            };

            return CreateScopeButtonContent(icon, "RESUME");
        }

        private UIElement CreateScopeButtonContent(UIElement icon, string caption)
        {
            // The icon comes first in a horizontal stack, and its 7-pixel right margin separates
            // it from the caption.
            var content = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            content.Children.Add(icon);
            content.Children.Add(new TextBlock
            {
                Text = caption,
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 10.5,
                FontWeight = System.Windows.FontWeights.Bold,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });

            return content;
        }

        // =====================================================
        // Safe timer control
        // =====================================================

        private void StartTimer()
        {
            // The flag stops a second call from adding another running timer. Each real start
            // builds a new DispatcherTimer and resets startTime, so the clock counts from the
            // latest start.
            if (!dispatcherTimerON)
            {
                dispatcherTimerON = true;
                dispatcherTimer = new DispatcherTimer();
                dispatcherTimer.Interval = TimeSpan.FromSeconds(1);
                dispatcherTimer.Tick += DispatcherTimer_Tick;

                startTime = DateTime.Now;
                dispatcherTimer.Start();
            }
        }

        private void StopTimer()
        {
            // Stopping only halts the timer and clears the flag, which lets the next StartTimer
            // start again from zero.
            if (dispatcherTimer != null && dispatcherTimerON)
            {
                dispatcherTimer.Stop();
                dispatcherTimerON = false;
            }
        }

        private void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            // The time is worked out from wall-clock DateTime.Now rather than by counting ticks,
            // so late or skipped ticks do not make the shown time drift.
            TimeSpan elapsed = DateTime.Now - startTime;
            DigitalGaugeControl.Text = string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:mm\\:ss}", (long)elapsed.TotalHours, elapsed);
        }

        private void UpdateDriveCommandSource(ushort driveCommandSource)
        {
            DriveCommandSource = driveCommandSource;
            // A command source other than 3 clears the local StartMotor flag. The tooltip text
            // below calls 3 the only value that allows motor control.
            if (DriveCommandSource != 3 && StartMotor)
            {
                StartMotor = false;
            }
            UpdateStartButtonVisual();
        }

        private void UpdateMotorControlAvailability()
        {
            if (StartButton == null)
            {
                return;
            }

            bool canCommand = CanRequestMotorCommand;
            // ShowOnDisabled lets the tooltip explain the lock even while the button is greyed
            // out.
            ToolTipService.SetShowOnDisabled(StartButton, true);
            StartButton.IsEnabled = canCommand;
            StartButton.Opacity = canCommand ? 1.0 : 0.55;

            // The tests run in priority order, and only the first that matches sets the tooltip.
            // With no connection that message wins, whatever the command source is.
            if (!_connected)
            {
                StartButton.ToolTip = "Connect to the drive before using motor control.";
            }
            else if (DisconnectInProgress)
            {
                StartButton.ToolTip = "Modbus communication is disconnecting.";
            }
            else if (!_selectedDriveOnline && canCommand)
            {
                StartButton.ToolTip = "The command will be sent after the drive responds again and its state is verified.";
            }
            else if (DriveCommandSource < 0)
            {
                StartButton.ToolTip = "Waiting for the drive command-source status.";
            }
            else if (DriveCommandSource != 3)
            {
                StartButton.ToolTip = FormattableString.Invariant($"Motor control is locked. Set drv to 3. Current drv = {DriveCommandSource}.");
            }
            else
            {
                StartButton.ToolTip = EffectiveRunning ? "Stop motor" : "Start motor";
            }
        }

        private void UpdateStartButtonVisual()
        {
            if (StartButton == null)
            {
                return;
            }

            if (EffectiveRunning)
            {
                // Running and stopped states take their brushes from window resources, and
                // FindResource throws if a key is missing.
                StartButton.Background = (Brush)FindResource("StopMotorButtonGradient");
                StartButton.BorderBrush = (Brush)FindResource("StopMotorBorderBrush");
                StartButton.ToolTip = "Stop motor";
                StartButton.Content = "STOP";
            }
            else
            {
                StartButton.Background = (Brush)FindResource("StartMotorButtonGradient");
                StartButton.BorderBrush = (Brush)FindResource("StartMotorBorderBrush");
                StartButton.ToolTip = "Start motor";
                StartButton.Content = "START";
            }

            // Availability is applied last so that its lock or offline tooltip replaces the plain
            // Start/Stop text set just above.
            UpdateMotorControlAvailability();
        }

        private async void btnStartMotor_Click(object sender, RoutedEventArgs e)
        {
            // The button stays clickable only through CanRequestMotorCommand, and a refused click
            // just refreshes the enabled state and tooltip.
            if (!CanRequestMotorCommand)
            {
                UpdateMotorControlAvailability();
                return;
            }

            // Configurable drives use their own start/stop path, and none of the register writes
            // below reach them.
            if (SelectedDriveIsConfigurable)
            {
                await HandleConfigurableStartStopAsync();
                return;
            }

            if (!EffectiveRunning)
            {
                // Frequency accepts a comma or the Arabic decimal separator as the decimal point,
                // but the ramp times are parsed invariant as typed. Each value must be finite and
                // between 0 and 6553.5, so that ten times the value fits in a 16-bit register
                // (65535).
                if (!double.TryParse(Target_Freq.Text.Trim().Replace(',', '.').Replace('٫', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double freq) ||
                    !double.IsFinite(freq) || freq < 0 || freq > 6553.5 ||
                    !double.TryParse(ACC_Send.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double accTime) ||
                    !double.TryParse(DEC_Send.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double decTime) ||
                    !double.IsFinite(accTime) || accTime < 0 || accTime > 6553.5 ||
                    !double.IsFinite(decTime) || decTime < 0 || decTime > 6553.5)
                {
                    ShowNotice("Please enter valid frequency, acceleration and deceleration values.", "Drive Studio");
                    return;
                }

                // Command-register values: 2 runs forward and 4 runs reverse. Stop writes 1 to the
                // same register.
                ushort direction = _forwardDirection ? (ushort)2 : (ushort)4;
                // Frequency is rounded half away from zero: 0.25 Hz becomes 2.5 and is sent as 3.
                // The ramp times are cast, which truncates, so 0.75 s gives 7.5 and is sent as 7.
                ushort freqValue = (ushort)Math.Round(freq * 10.0, MidpointRounding.AwayFromZero);
                // The writes run in array order: acceleration (3), deceleration (4), frequency
                // (1), the run command (2), then frequency (1) once more. The ramp times and the
                // setpoint are in place before the run command, and the frequency is written on
                // both sides of it.
                var start = new[]
                {
                    (Address: CfLinkRegisters.AccelerationTime, Value: (ushort)(accTime * 10.0)),
                    (Address: CfLinkRegisters.DecelerationTime, Value: (ushort)(decTime * 10.0)),
                    (Address: CfLinkRegisters.TargetFrequency, Value: freqValue),
                    (Address: CfLinkRegisters.RunStop, Value: direction),
                    (Address: CfLinkRegisters.TargetFrequency, Value: freqValue)
                };
                // A false result from the write sequence leaves the button as it was. The visual
                // is redrawn only after the writes succeed.
                if (!await ExecuteDriveWritesAsync(start))
                {
                    return;
                }

                UpdateStartButtonVisual();
            }
            else
            {
                var stop = new[] { (Address: CfLinkRegisters.RunStop, Value: (ushort)1) };
                if (!await ExecuteDriveWritesAsync(stop))
                {
                    return;
                }

                UpdateStartButtonVisual();
            }
        }

        private async void Fwd_Dir_Click(object sender, RoutedEventArgs e)
        {
            if (!CanEditConnectedDrive)
            {
                return;
            }

            // A configurable drive takes a direction change only when it is ready for commands and
            // its state reads 0. Otherwise the click does nothing.
            if (SelectedDriveIsConfigurable &&
                (!ConfigurableCommandIsReady || CurrentConfigurableState.Settings.State != 0))
            {
                return;
            }

            // The choice is stored for the selected slave address. The start handler reads
            // _forwardDirection to pick code 2 or 4.
            RememberSelectedDirection(_selectedSlaveAddress, true);

            // A plain drive that is already running gets the new direction at once as command 2
            // (forward). If it is stopped, the choice is only stored for the next start.
            if (!SelectedDriveIsConfigurable && EffectiveRunning && CanRequestMotorCommand)
            {
                var direction = new[] { (Address: CfLinkRegisters.RunStop, Value: (ushort)2) };
                await ExecuteDriveWritesAsync(direction);
            }
            UpdateFleetCommandAvailability();
        }

        private async void Rev_Dir_Click(object sender, RoutedEventArgs e)
        {
            if (!CanEditConnectedDrive)
            {
                return;
            }

            if (SelectedDriveIsConfigurable &&
                (!ConfigurableCommandIsReady || CurrentConfigurableState.Settings.State != 0))
            {
                return;
            }

            RememberSelectedDirection(_selectedSlaveAddress, false);

            // Same as forward, but a running plain drive gets command 4 (reverse).
            if (!SelectedDriveIsConfigurable && EffectiveRunning && CanRequestMotorCommand)
            {
                var direction = new[] { (Address: CfLinkRegisters.RunStop, Value: (ushort)4) };
                await ExecuteDriveWritesAsync(direction);
            }
            UpdateFleetCommandAvailability();
        }

        // =====================================================
        // Draft preservation while the drive is running
        // =====================================================

        private void Target_Freq_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The register number passed in (1 frequency, 3 acceleration, 4 deceleration) tells
            // the draft tracking which setpoint the text belongs to.
            SetpointDraftChanged(1, Target_Freq);
            // The null check covers a TextChanged event that fires while the window is still being
            // built, before the send button field is set.
            if (Sendbtn_Freq != null)
            {
                Sendbtn_Freq.IsEnabled = true;
                Sendbtn_Freq.Opacity = 1.0;
            }
        }

        private void ACC_Send_TextChanged(object sender, TextChangedEventArgs e)
        {
            SetpointDraftChanged(3, ACC_Send);
            if (Sendbtn_ACC != null)
            {
                Sendbtn_ACC.IsEnabled = true;
                Sendbtn_ACC.Opacity = 1.0;
            }
        }

        private void DEC_Send_TextChanged(object sender, TextChangedEventArgs e)
        {
            SetpointDraftChanged(4, DEC_Send);
            if (Sendbtn_DEC != null)
            {
                Sendbtn_DEC.IsEnabled = true;
                Sendbtn_DEC.Opacity = 1.0;
            }
        }

        // =====================================================
        // Writing registers independently
        // =====================================================

        private async void Sendbtn_Freq_Click(object sender, RoutedEventArgs e)
        {
            // Same parsing, range and half-away-from-zero scaling as the start path, but only the
            // frequency register 1 is written.
            if (!double.TryParse(Target_Freq.Text.Trim().Replace(',', '.').Replace('٫', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double freq) ||
                !double.IsFinite(freq) || freq < 0 || freq > 6553.5)
            {
                ShowNotice("Please enter a valid frequency.", "Drive Studio");
                return;
            }

            var write = new[] { (Address: CfLinkRegisters.TargetFrequency, Value: (ushort)Math.Round(freq * 10.0, MidpointRounding.AwayFromZero)) };
            await ExecuteDriveWritesAsync(write);
        }

        private async void Sendbtn_ACC_Click(object sender, RoutedEventArgs e)
        {
            // Acceleration text is parsed invariant, with no comma replacement, and the cast to
            // register 3 truncates: 1.25 s becomes 12.
            if (!double.TryParse(ACC_Send.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double accTime) ||
                !double.IsFinite(accTime) || accTime < 0 || accTime > 6553.5)
            {
                ShowNotice("Please enter a valid acceleration time.", "Drive Studio");
                return;
            }

            var write = new[] { (Address: CfLinkRegisters.AccelerationTime, Value: (ushort)(accTime * 10.0)) };
            await ExecuteDriveWritesAsync(write);
        }

        private async void Sendbtn_DEC_Click(object sender, RoutedEventArgs e)
        {
            // Deceleration follows the acceleration rules and is written to register 4.
            if (!double.TryParse(DEC_Send.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double decTime) ||
                !double.IsFinite(decTime) || decTime < 0 || decTime > 6553.5)
            {
                ShowNotice("Please enter a valid deceleration time.", "Drive Studio");
                return;
            }

            var write = new[] { (Address: CfLinkRegisters.DecelerationTime, Value: (ushort)(decTime * 10.0)) };
            await ExecuteDriveWritesAsync(write);
        }

        private void ResetChart_Click(object sender, RoutedEventArgs e)
        {
            _scopeHoverTracker?.Clear();
            // With a drive session, clearing its History resets the chart data. Without one, the
            // series points are cleared directly.
            if (CurrentDriveSession != null)
            {
                CurrentDriveSession.History.Clear();
            }
            else
            {
                foreach (var series in _signalSeries.Concat(_variableSeries.Values))
                {
                    series.Points.Clear();
                }
            }
            // Resetting index restarts the sample x-position, so the new view starts at 0–100 on
            // time and at -400 to 400 on value.
            index = 0;

            _chartFollow?.Resume();
            _chartFollow?.UpdateRange(0, 100);
            _valueAxis.Zoom(-400, 400);
            UpdateChartStatus();
            _scopeModel.InvalidatePlot(true);
        }

        // =====================================================
        // Updating the drive thermometer value
        // =====================================================

        private void UpdateDriveThermometerValue(double newValue)
        {
            LevelBar_Drive.Value = newValue;
        }
        private void UpdateSpeedGaugeValue(double newValue)
        {
            // Speed goes through UpdateSpeedDisplay rather than setting a needle directly like the
            // other gauges.
            UpdateSpeedDisplay(newValue);
        }

        private void UpdateCurrentGaugeValue(double newValue)
        {
            CurrentNeedle.Value = newValue;
        }

        private void UpdateDcBusGaugeValue(double newValue)
        {
            DcBusNeedle.Value = newValue;
        }

        private void UpdateOutputVOLGaugeValue(double newValue)
        {
            OutputVOLNeedle.Value = newValue;
        }

        private async void BtnSelectVariables_Click(object sender, RoutedEventArgs e)
        {
            // _variableSelectionPending stops a second dialog from opening while one is already
            // waiting. The finally block always clears it.
            if (_variableSelectionPending || _closing || _blockedByApplicationError)
            {
                return;
            }

            // The variable set cannot change while that drive has a CSV recording open.
            if (CurrentDriveSession != null && HasOpenCsv(CurrentDriveSession))
            {
                ShowNotice(
                    "Finish CSV recording for this drive before changing its variables.",
                    "CSV recording");
                return;
            }

            // The address and session are captured before any await. Both checks below compare
            // against them, so a drive switch, a close, a lost authorization or a CSV start during
            // the awaits drops the result.
            byte targetAddress = _selectedSlaveAddress;
            DriveDetailSession targetSession = CurrentDriveSession;
            _variableSelectionPending = true;
            try
            {
                if (!await ActionAuthorization.RequestAsync(
                        this,
                        ProtectedAction.SelectMonitoringVariables))
                {
                    return;
                }

                if (_closing ||
                    _blockedByApplicationError ||
                    !IsSessionAuthorized ||
                    targetAddress != _selectedSlaveAddress ||
                    !ReferenceEquals(targetSession, CurrentDriveSession) ||
                    (CurrentDriveSession != null && HasOpenCsv(CurrentDriveSession)))
                {
                    return;
                }

                // The selector starts from the active list, and its result is used only when the
                // inline panel returns true.
                var selectorWin = new VariableSelectorWindow(
                    ActiveVariablesToMonitor
                )
                {
                    Owner = this
                };

                bool? result = await ShowInlinePanelAsync(selectorWin, "Monitoring variables");
                if (result != true)
                {
                    return;
                }

                if (_closing ||
                    _blockedByApplicationError ||
                    !IsSessionAuthorized ||
                    targetAddress != _selectedSlaveAddress ||
                    !ReferenceEquals(targetSession, CurrentDriveSession) ||
                    (CurrentDriveSession != null && HasOpenCsv(CurrentDriveSession)))
                {
                    return;
                }

                // The choice is applied first and then saved, so the file holds the normalized,
                // de-duplicated list.
                ApplyMonitoredVariables(selectorWin.SelectedVariables);
                SavePersistedVariableSelection();
            }
            finally
            {
                _variableSelectionPending = false;
            }
        }

        private void ApplyMonitoredVariables(IEnumerable<McuVariable> variables)
        {
            _scopeHoverTracker?.Clear();
            // Entries are filtered by IsValidPersistedVariable and grouped by name plus address,
            // and the last duplicate wins. Two entries for the same name at 0x20000010 become one,
            // with the later entry's settings. Each kept entry is cloned.
            var selectedVariables = (variables ?? Enumerable.Empty<McuVariable>())
                .Where(IsValidPersistedVariable)
                .GroupBy(GetPersistentVariableKey, StringComparer.Ordinal)
                .Select(group => CloneVariable(group.Last()))
                .ToList();

            ActiveVariablesToMonitor = selectedVariables;
            if (CurrentDriveSession != null)
            {
                // The session gets its own clones, separate from ActiveVariablesToMonitor. The
                // revision and generation counters change with Interlocked so the increments stay
                // atomic against other threads.
                CurrentDriveSession.Variables = selectedVariables.Select(CloneVariable).ToArray();
                Interlocked.Increment(ref CurrentDriveSession.VariableRevision);
                // The cursor goes back to 0, so the session's variable cursor starts again at the
                // first entry of the new list.
                CurrentDriveSession.VariableCursor = 0;
            }
            Interlocked.Increment(ref _selectionGeneration);
            _latestVariableValues.Clear();
            _monitoredVariableValues.Clear();
            // Old variable series are taken out of the plot model before the dictionary is
            // cleared. Clearing first would lose the references needed to remove them.
            foreach (var series in _variableSeries.Values)
            {
                _scopeModel.Series.Remove(series);
            }
            _variableSeries.Clear();

            foreach (McuVariable variable in ActiveVariablesToMonitor)
            {
                var startColor = Colors.Cyan;

                if (!string.IsNullOrWhiteSpace(variable.LineColor))
                {
                    try
                    {
                        // A colour string that does not parse falls back to cyan. LineColor is
                        // rewritten to #00E5FF, so the saved selection holds the fallback, and the
                        // error is reported as non-fatal.
                        startColor = (Color)ColorConverter.ConvertFromString(variable.LineColor);
                    }
                    catch (Exception ex) when (!FailurePolicy.IsFatal(ex))
                    {
                        variable.LineColor = "#00E5FF";
                        ApplicationErrors.Report(ex, "The variable color was invalid; the default color was applied", true);
                    }
                }

                var color = OxyColor.FromArgb(startColor.A, startColor.R, startColor.G, startColor.B);
                LineSeries variableSeries = CreateSignalSeries(variable.Name, color);
                string variableKey = GetPersistentVariableKey(variable);
                _variableSeries.Add(variableKey, variableSeries);
                var brush = new SolidColorBrush(startColor);
                // Freezing makes the brush read-only, which allows it to be used from any thread.
                if (brush.CanFreeze)
                {
                    brush.Freeze();
                }

                // Each value row shares its series with the chart and starts with an em dash until
                // the first sample arrives.
                _monitoredVariableValues.Add(new MonitoredVariableValueItem(
                    variableSeries,
                    MonitoredVariableVisibilityChanged)
                {
                    Key = variableKey,
                    Name = variable.Name,
                    LineBrush = brush,
                    ValueText = "—"
                });
                _scopeModel.Series.Add(variableSeries);
            }

            if (_fleetConfiguration != null)
            {
                FleetOverview.StaleAfter = FleetStaleAfter;
            }

            _scopeModel.InvalidatePlot(true);
        }

        private void MonitoredVariableVisibilityChanged()
        {
            _scopeHoverTracker?.Clear();
            _scopeModel.InvalidatePlot(true);
        }

        private void UpdateMonitoredVariableValues(IDictionary<string, float> currentValues)
        {
            // Calls from other threads are queued to the UI thread with BeginInvoke and return
            // without waiting.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(
                    () => UpdateMonitoredVariableValues(currentValues));
                return;
            }

            foreach (MonitoredVariableValueItem item in _monitoredVariableValues)
            {
                if (currentValues != null &&
                    currentValues.TryGetValue(item.Key, out float value) &&
                    !float.IsNaN(value) &&
                    !float.IsInfinity(value))
                {
                    // Whole numbers print without decimals and others with up to three: 12 shows
                    // "12" and 3.14159 shows "3.142". Missing keys, NaN and infinity show an em
                    // dash.
                    item.ValueText = value == MathF.Truncate(value)
                        ? value.ToString("F0", CultureInfo.InvariantCulture)
                        : ((double)value).ToString("0.###", CultureInfo.InvariantCulture);
                }
                else
                {
                    item.ValueText = "—";
                }
            }
        }

        private void SetMonitoredVariableValuesUnavailable()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(SetMonitoredVariableValuesUnavailable);
                return;
            }

            foreach (MonitoredVariableValueItem item in _monitoredVariableValues)
            {
                item.ValueText = "—";
                item.SampleAgeText = string.Empty;
            }
        }

        private void RestorePersistedVariableSelection()
        {
            try
            {
                // The saved selection is used only if the map file it names still exists.
                // Otherwise nothing is restored and the current selection stays.
                string path = VariableSelectionFilePath;
                if (!File.Exists(path))
                {
                    return;
                }

                VariableSelectionState? state;
                var serializer = new XmlSerializer(typeof(VariableSelectionState));
                using (var stream = new FileStream(
                           path,
                           FileMode.Open,
                           FileAccess.Read,
                           FileShare.Read))
                {
                    state = serializer.Deserialize(stream) as VariableSelectionState;
                }
                if (state == null ||
                    string.IsNullOrWhiteSpace(state.MapFilePath) ||
                    !File.Exists(state.MapFilePath))
                {
                    return;
                }

                AppPreferences.Current.LastMapFilePath = state.MapFilePath;
                foreach (DriveVariableSelection drive in state.Drives ?? new List<DriveVariableSelection>())
                {
                    // Drive entries must have a slave address from 1 to 247, the Modbus unicast
                    // range. If an address appears twice, the later entry replaces the earlier
                    // one.
                    if (drive.Address < 1 || drive.Address > 247)
                    {
                        continue;
                    }

                    _restoredDriveVariables[drive.Address] = (drive.Variables ?? new List<McuVariable>())
                        .Where(IsValidPersistedVariable)
                        .Select(CloneVariable)
                        .ToList();
                }
                // Per-drive lists go into _restoredDriveVariables, and the top-level list becomes
                // the active selection.
                ApplyMonitoredVariables(state.Variables);
            }
            catch (Exception ex) when (!FailurePolicy.IsFatal(ex))
            {
                ApplicationErrors.Report(ex, "Restoring selected variables", true);
            }
        }

        private void SavePersistedVariableSelection()
        {
            try
            {
                // Nothing is saved unless the last map file still exists, which matches the check
                // made on restore.
                string mapPath = AppPreferences.Current.LastMapFilePath;
                if (string.IsNullOrWhiteSpace(mapPath) || !File.Exists(mapPath))
                {
                    return;
                }

                string path = VariableSelectionFilePath;
                string? directory = Path.GetDirectoryName(path);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory!);
                }

                // Version 2 stores each session's variables ordered by address, plus the active
                // list. It also stores the full map path and that file's last write time in UTC.
                var state = new VariableSelectionState
                {
                    Version = 2,
                    Drives = _detailSessions.Values
                        .OrderBy(drive => drive.Address)
                        .Select(drive => new DriveVariableSelection
                        {
                            Address = drive.Address,
                            Variables = drive.Variables
                                .Where(IsValidPersistedVariable)
                                .Select(CloneVariable)
                                .ToList()
                        })
                        .ToList(),
                    MapFilePath = Path.GetFullPath(mapPath),
                    MapLastWriteUtc = File.GetLastWriteTimeUtc(mapPath),
                    Variables = ActiveVariablesToMonitor
                        .Where(IsValidPersistedVariable)
                        .Select(CloneVariable)
                        .ToList()
                };

                // Writing to a .tmp file and then moving it over the target means a failed write
                // leaves the previous selection file unchanged.
                string tempPath = path + ".tmp";
                var serializer = new XmlSerializer(typeof(VariableSelectionState));
                using (var stream = new FileStream(
                           tempPath,
                           FileMode.Create,
                           FileAccess.Write,
                           FileShare.None))
                {
                    serializer.Serialize(stream, state);
                    stream.Flush();
                }
                File.Move(tempPath, path, overwrite: true);
            }
            catch (Exception ex) when (!FailurePolicy.IsFatal(ex))
            {
                ApplicationErrors.Report(ex, "Saving selected variables", true);
            }
        }

        /// <summary>
        /// A valid variable has a non-blank name, a positive size and an address from 0x20000000 up
        /// to but not including 0x20020000. ConvertRamAddressToModbus checks the same window.
        /// </summary>
        private static bool IsValidPersistedVariable(McuVariable variable) =>
            variable != null &&
            !string.IsNullOrWhiteSpace(variable.Name) &&
            variable.AddressValue >= 0x2000_0000u &&
            variable.AddressValue < 0x2002_0000u &&
            variable.SizeBytes > 0;

        /// <summary>
        /// The key is the name plus the address as eight upper-case hex digits, for example
        /// "Speed|20000010". The same name at two addresses gives two keys.
        /// </summary>
        private static string GetPersistentVariableKey(McuVariable variable) =>
            FormattableString.Invariant($"{variable.Name}|{variable.AddressValue:X8}");

        private static McuVariable CloneVariable(McuVariable variable)
        {
            // Any scale mode other than Divide, in any letter case, becomes Multiply.
            string scaleMode = string.Equals(variable.ScaleMode, "Divide", StringComparison.OrdinalIgnoreCase)
                ? "Divide"
                : "Multiply";
            double scale = variable.ScaleValue;
            // A NaN or infinite scale, or a zero divisor in Divide mode, is replaced by 1. A zero
            // factor in Multiply mode is kept.
            if (double.IsNaN(scale) || double.IsInfinity(scale) || (scaleMode == "Divide" && scale == 0))
            {
                scale = 1;
            }
            // Clones are always marked selected and get cyan (#00E5FF) when no colour is set.
            return new McuVariable
            {
                IsSelected = true,
                Name = variable.Name,
                AddressHex = variable.AddressHex,
                AddressValue = variable.AddressValue,
                DataType = variable.DataType,
                SizeBytes = variable.SizeBytes,
                LineColor = string.IsNullOrWhiteSpace(variable.LineColor)
                    ? "#00E5FF"
                    : variable.LineColor,
                ScaleMode = scaleMode,
                ScaleValue = scale
            };
        }


        // Convert STM32 SRAM address to Modbus holding register address

        private ushort ConvertRamAddressToModbus(string hexRamAddress)
        {
            // The text is parsed as base 16. Bad hex makes Convert throw before the range check.
            uint addr = Convert.ToUInt32(hexRamAddress, 16);

            // Each holding register covers two bytes of SRAM from 0x4000 upward: 0x20000010 has
            // offset 0x10 and maps to 0x4008. An odd address shares the register of the even
            // address below it.
            if (addr >= 0x20000000 && addr < 0x20020000)
            {
                uint offset = addr - 0x20000000;
                uint registerAddress = 0x4000 + (offset / 2);
                if (registerAddress <= ushort.MaxValue)
                {
                    return (ushort)registerAddress;
                }
            }

            throw new System.ArgumentException("Address is not in STM32 SRAM range.");
        }

        private ushort[] ReadMonitorHoldingRegisters(byte slaveId, ushort startAddress, ushort count)
        {
            return ReadTracedMonitorRegisters(slaveId, startAddress, count);
        }

        public ushort Read16BitVariable(byte slaveId, string hexRamAddress)
        {
            ushort modbusAddress = ConvertRamAddressToModbus(hexRamAddress);
            ushort[] result = ReadMonitorHoldingRegisters(slaveId, modbusAddress, 1);
            // Only the first returned register is used.
            return result[0];
        }

        public int Read32BitVariable(byte slaveId, string hexRamAddress)
        {
            ushort modbusAddress = ConvertRamAddressToModbus(hexRamAddress);

            ushort[] rawRegisters = ReadMonitorHoldingRegisters(slaveId, modbusAddress, 2);

            // Register 0 is the low word and register 1 the high word. On a little-endian host,
            // 0x5678 and 0x1234 give 0x12345678.
            byte[] bytes = new byte[4];
            BitConverter.GetBytes(rawRegisters[0]).CopyTo(bytes, 0);
            BitConverter.GetBytes(rawRegisters[1]).CopyTo(bytes, 2);

            return BitConverter.ToInt32(bytes, 0);
        }

        private float ReadMcuVariable(byte slaveId, McuVariable variable)
        {
            ushort modbusAddress = ConvertRamAddressToModbus(variable.AddressHex);

            // Variables of two bytes or fewer read one register, and larger ones read two.
            if (variable.SizeBytes <= 2)
            {
                ushort[] result = ReadMonitorHoldingRegisters(slaveId, modbusAddress, 1);
                string type = variable.DataType.Trim().ToLowerInvariant();

                // A one-byte variable takes the low byte of the register at an even address and
                // the high byte at an odd address.
                if (variable.SizeBytes == 1)
                {
                    byte single = (byte)((variable.AddressValue & 1) != 0 ? result[0] >> 8 : result[0] & 0xFF);
                    if (type == "int8_t" || type == "int8" || type == "signed char")
                        return (sbyte)single;
                    return single;
                }

                // Signed 16-bit types are sign-extended, so 0xFFFF reads as -1. Every other small
                // type reads as unsigned, from 0 to 65535.
                if (type == "int16_t" || type == "int16" || type == "short")
                    return (short)result[0];

                return result[0];
            }
            else
            {
                ushort[] rawRegisters = ReadMonitorHoldingRegisters(slaveId, modbusAddress, 2);

                // The bytes are laid out explicitly with the low word first and each word low byte
                // first. The BitConverter calls below read that layout as little-endian on a
                // little-endian host.
                byte[] bytes = new byte[4];
                bytes[0] = (byte)(rawRegisters[0] & 0xFF);
                bytes[1] = (byte)((rawRegisters[0] >> 8) & 0xFF);
                bytes[2] = (byte)(rawRegisters[1] & 0xFF);
                bytes[3] = (byte)((rawRegisters[1] >> 8) & 0xFF);

                string type = variable.DataType.Trim().ToLowerInvariant();

                // The type name decides how the four bytes are read: "float" as IEEE single,
                // unsigned 32-bit names as uint, anything else as signed int. The result is
                // returned as float, so integers beyond 16,777,216 are rounded to the nearest
                // value a float can hold.
                if (type == "float")
                    return BitConverter.ToSingle(bytes, 0);

                if (type == "uint32_t" || type == "uint32" || type == "unsigned int")
                    return BitConverter.ToUInt32(bytes, 0);

                return BitConverter.ToInt32(bytes, 0);
            }
        }

    }
}
