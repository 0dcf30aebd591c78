/*
 * Turns fault codes read from the drive into stop actions, history entries and a warning window,
 * and fits the scope chart's value axis to the visible data. UpdateFaultContent maps a code to a
 * title and explanation. A no-fault code clears the fault state and closes the warning. Any other
 * code calls ApplyFaultStoppedState, logs the code once per change and shows a single reused
 * Warning window. The window is skipped if the user already dismissed that same code for the
 * selected slave. The Warning's Closed handler writes dismissals into _dismissedDriveFaults, keyed
 * by slave address, and later calls read them back. BtnAutoFitY_Click collects visible series
 * points inside the sample axis's current range and zooms the value axis to their padded extent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using MelriDor.Charts;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using Application = System.Windows.Application;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace MelriDor;

public partial class MainWindow : Window
{
    // =================================

    private void ApplyFaultStoppedState()
    {
        // The button visual is redrawn only when the start flag actually changes, not on every
        // fault poll.
        if (StartMotor)
        {
            StartMotor = false;
            UpdateStartButtonVisual();
        }

        // Disable the three command buttons while the drive reports a fault.
        if (Sendbtn_Freq != null)
        {
            // Each button is null-checked on its own, so a missing button does not stop the others
            // from being disabled.
            Sendbtn_Freq.IsEnabled = false;
            Sendbtn_Freq.Opacity = 0.7;
        }

        if (Sendbtn_ACC != null)
        {
            Sendbtn_ACC.IsEnabled = false;
            Sendbtn_ACC.Opacity = 0.7;
        }

        if (Sendbtn_DEC != null)
        {
            Sendbtn_DEC.IsEnabled = false;
            Sendbtn_DEC.Opacity = 0.7;
        }
    }

    // =================================

    private void UpdateFaultContent(int errorCode)
    {
        // Every switch branch overwrites both strings, including the default branch.
        string title = string.Empty;
        string message = string.Empty;

        switch (errorCode)
        {
            // Codes 0, 0xA000 and 0xA001 all produce the title "No error", so all three take the
            // no-fault path below.
            case 0:
            case 0xA000:
                title = "No error";
                message = "The motor is running and no drive fault is active.";
                break;
            case 0xA001:
                title = "No error";
                message = "The motor is stopped and no drive fault is active.";
                break;
            case 0xA002:
                title = "Hardware Over Current (OCt, 0xA002)";
                message = "The hardware break input tripped. Check the motor and output wiring, gate driver and power module for a short circuit. This limit is set by the power-stage hardware, not by the firmware RMS-current percentage.";
                break;
            case 0xA003:
                title = "Over Load (0xA003)";
                message = "The motor or drive remained above the allowed load level. Reduce the load and verify that the motor and drive ratings are suitable.";
                break;
            case 0xA004:
                title = "Low Voltage (0xA004)";
                message = "The DC bus or input voltage is below the safe operating range. Check the supply voltage, wiring and input connections.";
                break;
            case 0xA005:
                title = "High Temperature (0xA005)";
                message = "The drive temperature is above the permitted limit. Check the fan, air flow, heat sink and ambient temperature.";
                break;
            case 0xA006:
                title = "Hardware Fault (0xA006)";
                message = "A processor or gate-driver hardware fault was detected. Power down the drive and inspect the control board, driver supply and power stage.";
                break;
            case 0xA007:
                title = "High Voltage (0xA007)";
                message = "The DC bus or input voltage exceeded the safe limit. Check the supply voltage, deceleration time and regenerative energy.";
                break;
            case 0xA008:
                title = "Output Phase Loss (0xA008)";
                message = "A motor output phase is missing or unbalanced. Check the U, V and W cables, terminals and motor windings.";
                break;
            case 0xA009:
                title = "Emergency Stop (0xA009)";
                message = "The emergency-stop input is active. Release the emergency-stop circuit and reset the drive after confirming that operation is safe.";
                break;
            case 0xA00A:
                title = "Software Over Current (OC2, 0xA00A)";
                // The invariant culture keeps the percentage digits the same whatever the user's
                // locale.
                message = string.Format(
                    CultureInfo.InvariantCulture,
                    "The filtered RMS motor current reached the {0}% software over-current threshold. Check for an output short circuit, load impact, incorrect rated-current selection or current-feedback error.",
                    180);
                break;
            case 0xA00B:
                title = "Inverse-Time Overload (IOL, 0xA00B)";
                message = string.Format(
                    CultureInfo.InvariantCulture,
                    "The RMS current remained on the IOL curve long enough to trip: {0}% allows {1} seconds and the delay falls to {2} seconds at {3}% or above. Reduce the sustained load and verify the rated-current parameters.",
                    107, 60, 10, 170);
                break;
            case 0xA00C:
                title = "NTC Sensor Fault (0xA00C)";
                message = "The temperature sensor signal is invalid or outside its expected range. Check the NTC sensor, connector and wiring.";
                break;
            case 0xA00D:
                title = "Current Sensor Error (0xA00D)";
                message = "A current-sensor offset is outside the permitted range. Check the current sensors, analogue supply, ADC inputs and power-stage leakage.";
                break;
            case 0xA00E:
                title = "EEPROM Error (0xA00E)";
                message = "The drive could not reliably read or write its saved parameters. Reset the drive and check the non-volatile memory and stored parameter data.";
                break;
            case 0xA00F:
                title = "PVt Fault (0xA00F)";
                message = "The firmware reported the PVt voltage-protection fault. Check the input and DC-bus voltage measurement circuits and the related protection thresholds.";
                break;
            case 0xA010:
                title = "Open-loop Synchronization Fault (0xA010)";
                message = "During open-loop operation, the commanded electrical angle and the PLL estimated angle remained too far apart. Check motor parameters, phase sequence, load and observer tuning.";
                break;
            case 0xA011:
                title = "Closed-loop Stall Fault (0xA011)";
                message = "The PLL angle stopped changing for longer than the allowed time in closed-loop operation. Check for a locked rotor, excessive load, insufficient current or estimator instability.";
                break;
            case 0xA012:
                title = "Motor Parameter Fault (0xA012)";
                message = "The selected motor type or its parameter set is invalid or could not be loaded. Check the motor selection and parameter table.";
                break;
            case 0xA013:
                title = "Stall Prevention Timeout (StL, 0xA013)";
                message = "Acceleration stall prevention remained continuously active for 10 seconds, so the drive disconnected its output. Check for a mechanical jam or excessive load, then verify the motor current setting, stall threshold, acceleration time and supply voltage before resetting the drive.";
                break;
            default:
                // X4 gives four uppercase hex digits, so an unlisted code 0xA014 becomes "Unknown
                // Fault (0xA014)".
                title = $"Unknown Fault (0x{errorCode:X4})";
                message = "The drive returned a fault code that is not defined in the current software fault table.";
                break;
        }

        // The no-fault decision compares title text, so editing a "No error" title above would
        // send that code through fault handling.
        bool isErrorCode = title == "No error";
        if (isErrorCode)
        {
            // Resetting the last logged code means the same fault is logged again if it comes back
            // after a clear period.
            _lastLoggedFaultCode = null;

            if (_warningWindow != null)
            {
                _warningWindow.CloseForShutdown();
                _warningWindow = null;
            }

            // Forgetting the dismissal lets a later recurrence of the fault on this slave show the
            // window again.
            _dismissedDriveFaults.Remove(_selectedSlaveAddress);
            Variable.WarningWindow_Show = false;
            return;
        }

        // The stop is applied on every fault call, before the dismissal check. A dismissed fault
        // still keeps the motor stopped and the buttons disabled.
        ApplyFaultStoppedState();

        // Only a change of code is logged. For example, calls with 0xA004, 0xA004, 0xA005 add two
        // history entries.
        if (_lastLoggedFaultCode != errorCode)
        {
            AddHistoryEntry("DRIVE", $"0x{errorCode:X4}", title, message);
            _lastLoggedFaultCode = errorCode;
        }

        // A dismissal suppresses only the exact code stored for this slave address. A different
        // code falls through, and the stale dismissal is removed below.
        if (_dismissedDriveFaults.TryGetValue(_selectedSlaveAddress, out int dismissedCode) &&
            dismissedCode == errorCode)
        {
            _warningWindow?.CloseForShutdown();
            return;
        }

        _dismissedDriveFaults.Remove(_selectedSlaveAddress);

        // One window is reused across calls, and the Closed handler is attached only when the
        // window is created.
        if (_warningWindow == null)
        {
            Warning warning = new() { Owner = this };

            _warningWindow = warning;

            warning.Closed += (_, _) =>
            {
                // Tag is read when the window closes, so it holds the slave and code from the most
                // recent call, not those from when the window was created.
                if (warning.WasDismissedByUser &&
                    warning.Tag is Tuple<byte, int> dismissed)
                {
                    _dismissedDriveFaults[dismissed.Item1] = dismissed.Item2;
                }

                // The field is cleared only if it still refers to this window, so a newer window
                // stored there is not lost.
                if (ReferenceEquals(_warningWindow, warning))
                {
                    _warningWindow = null;
                }

                Variable.WarningWindow_Show = false;
            };
        }

        // The Tag is refreshed on every call so a later dismissal records the fault currently
        // shown.
        _warningWindow.Tag = Tuple.Create(_selectedSlaveAddress, errorCode);
        _warningWindow.SetFaultContent(_selectedSlaveAddress, title, message);

        // Show is called only for a hidden window, so an open warning just has its content
        // replaced.
        if (!_warningWindow.IsVisible)
        {
            _warningWindow.Show();
        }

        Variable.WarningWindow_Show = true;
    }

    // =================================

    private void BtnAutoFitY_Click(object sender, RoutedEventArgs e)
    {
        // Starting at opposite infinities lets the first qualifying point set both bounds.
        double minimum = double.PositiveInfinity;
        double maximum = double.NegativeInfinity;

        foreach (LineSeries series in _signalSeries.Concat(_variableSeries.Values))
        {
            if (!series.IsVisible)
                continue;

            foreach (DataPoint point in series.Points)
            {
                // Only points inside the sample axis's current visible range count toward the fit.
                if (point.X < _sampleAxis.ActualMinimum || point.X > _sampleAxis.ActualMaximum)
                    continue;

                // Non-finite samples are skipped so they cannot turn the bounds into NaN or
                // infinity.
                if (double.IsNaN(point.Y) || double.IsInfinity(point.Y))
                    continue;

                minimum = Math.Min(minimum, point.Y);
                maximum = Math.Max(maximum, point.Y);
            }
        }

        // If minimum is still infinite, no point qualified, and the axis is left as it was.
        if (double.IsInfinity(minimum))
            return;

        // For data from 10 to 20, the span term gives 0.8 and the magnitude term gives 0.4, so the
        // axis zooms to 9.2–20.8. A flat signal at 0 still gets a pad of 0.1, giving -0.1 to 0.1
        // instead of a zero-height range.
        double pad = Math.Max(
            (maximum - minimum) * 0.08,
            Math.Max(Math.Abs(maximum) * 0.02, 0.1));

        _valueAxis.Zoom(minimum - pad, maximum + pad);
        // Passing false redraws the plot without asking OxyPlot to update the series data.
        _scopeModel.InvalidatePlot(false);
    }
}
