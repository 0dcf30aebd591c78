/*
 * Holds the state of one dashboard slot: its optional drive definition, the latest telemetry
 * frame, availability and recovery flags, the keypad display mode and the software direction.
 * Every bound text, brush, size and lamp value is derived from that state. The poller drives the
 * state through Update, MarkUnavailable and MarkRecovering, and each of these ends by raising
 * PropertyChanged with an empty name so bindings re-read everything. RefreshAge runs repeatedly
 * for the age caption and raises only a few targeted notifications. Direction is kept as a
 * selected value and an acknowledged value; the acknowledgement is dropped when the link is lost
 * or when newer telemetry shows non-remote control, a stop or a fault.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace MelriDor.Fleet;

/// <summary>
/// Observable status of one configured or empty fleet slot.
/// </summary>
public sealed class DriveTileViewModel : INotifyPropertyChanged
{
    private DriveTelemetry? _telemetry;
    private readonly int _displayCount;
    private DateTimeOffset? _lastSuccess;
    private bool _available;
    private bool _recovering;
    /// <summary>
    /// -1 means nothing is acknowledged; otherwise 0 is FWD and 1 is REV, the same encoding as
    /// _selectedDirection.
    /// </summary>
    private int _acknowledgedDirection = -1;
    private bool _selected;
    private KeypadDisplayMode _displayMode;
    private int _selectedDirection;
    /// <summary>
    /// Left at default when nothing is acknowledged, so every frame's SampledAt passes the
    /// comparison in Update.
    /// </summary>
    private DateTimeOffset _directionAcknowledgedAt;
    private string _unavailableReason = "Waiting for connection";
    private string _ageText = "Not read yet";
    /// <summary>
    /// Written by AgeTextFor as a side effect and then read by AgeText.
    /// </summary>
    private string _lastReadAge = string.Empty;
    private string? _retryReason;

    public DriveTileViewModel(int slotNumber, DriveDefinition? definition, int displayCount = 30)
    {
        SlotNumber = slotNumber;
        Definition = definition;
        _displayCount = displayCount;
    }

    /// <summary>
    /// Tile geometry is selected by the configured display count. Up to two drives use large
    /// wide tiles; denser layouts use smaller tiles.
    /// </summary>
    public bool IsWideTile => _displayCount <= 2;
    /// <summary>
    /// Example sizes: display count 2 gives 680x700, 6 gives 360x590, and 12 gives 336x540.
    /// </summary>
    public double TileWidth => IsWideTile ? 680d : _displayCount <= 6 ? 360d : 336d;
    public double TileHeight => IsWideTile ? 700d : _displayCount <= 6 ? 590d : 540d;

    /// <summary>
    /// Text belonging to one tile must keep a controlled size; denser layouts reduce typography.
    /// </summary>
    public double NameFontSize => _displayCount <= 6 ? 20d : _displayCount <= 12 ? 16d : 12d;
    public double StatusFontSize => _displayCount <= 6 ? 14d : 12d;
    public double MetricFontSize => _displayCount <= 6 ? 19d : 14d;
    public double CaptionFontSize => _displayCount <= 6 ? 13d : 11d;
    public double SecondaryMetricFontSize => MetricFontSize;
    public double AgeFontSize => _displayCount <= 6 ? 12d : 11d;
    public double FaultFontSize => StatusFontSize;
    public double NameRowHeight => _displayCount <= 6 ? 32d : _displayCount <= 12 ? 27d : 21d;
    public double StatusRowHeight => _displayCount <= 6 ? 25d : _displayCount <= 12 ? 21d : 17d;
    public double SecondaryMetricRowHeight => _displayCount <= 6 ? 35d : _displayCount <= 12 ? 27d : 20d;
    public double FooterRowHeight => _displayCount <= 6 ? 24d : _displayCount <= 12 ? 21d : 18d;

    public int SlotNumber { get; }
    public DriveDefinition? Definition { get; }
    public DriveModel Model => Definition?.Model ?? DriveModel.Induction;
    public bool IsPmsm => DriveModelCatalog.IsPmsm(Model);
    public string ModelName => Localization.TextCatalog.T(DriveModelCatalog.Get(Model).DisplayName);
    public DriveTelemetry? Telemetry => _telemetry;
    public event PropertyChangedEventHandler? PropertyChanged;

    public byte Address => Definition?.Address ?? 0;
    public bool IsConfigured => Definition != null;
    public bool IsEnabled => Definition?.Enabled == true;
    public bool IsOnline => IsEnabled && _available;
    /// <summary>
    /// Recovery only counts when an earlier frame exists, so there is a last value to show.
    /// </summary>
    public bool IsRecovering => IsEnabled && _recovering && _telemetry != null;
    /// <summary>
    /// Gates all numeric texts: values appear while online, or stale while recovering.
    /// </summary>
    private bool HasDisplayValue => IsOnline || IsRecovering;
    /// <summary>
    /// Requires a live link, so a stale fault frame during recovery leaves this false even though
    /// FaultText still names the fault.
    /// </summary>
    public bool HasFault => IsOnline && _telemetry?.HasFault == true;
    public bool IsSelected => _selected;
    public DateTimeOffset? LastSuccessfulRead => _lastSuccess;
    public string Name => Definition?.Name ?? Localization.TextCatalog.T("Available Slot");
    public string AddressText => IsConfigured
        ? "ID " + Address.ToString("000", CultureInfo.InvariantCulture)
        : Localization.TextCatalog.Format("SLOT {0}", SlotNumber.ToString("00", CultureInfo.InvariantCulture));

    public string StatusText
    {
        get
        {
            if (!IsConfigured) return Localization.TextCatalog.T("Not configured");
            if (!IsEnabled) return Localization.TextCatalog.T("Disabled");
            if (!IsOnline) return UnavailableDisplayText;
            // When ReportedRunning is null (fault code 0), the text falls back to the frequency;
            // for example, 0.05 gives "Zero frequency".
            return Localization.TextCatalog.T(HasFault ? "Drive fault" :
                _telemetry!.ReportedRunning == true ? "Running" :
                _telemetry.ReportedRunning == false ? "Stopped" :
                _telemetry.Frequency > 0.1 ? "Output frequency active" : "Zero frequency");
        }
    }
    /// <summary>
    /// Checks run in order: an unconfigured or disabled slot is gray, offline or recovering is
    /// goldenrod, a healthy drive is green and a faulted drive is salmon.
    /// </summary>
    public System.Windows.Media.Brush StatusBrush => !IsEnabled ? System.Windows.Media.Brushes.SlateGray :
        !IsOnline ? System.Windows.Media.Brushes.Goldenrod : !HasFault ? System.Windows.Media.Brushes.MediumSpringGreen : System.Windows.Media.Brushes.Salmon;
    public double TileOpacity => IsEnabled ? 1.0 : 0.56;
    public string FrequencyText => Value(_telemetry?.Frequency, "0.0");
    public string CurrentText => Value(_telemetry?.Current, "0.0");
    public string OutputVoltageText => Value(_telemetry?.OutputVoltage, "0.0");
    public string DcBusText => Value(_telemetry?.DcBusVoltage, "0.0");
    public string TemperatureText => Value(_telemetry?.Temperature, "0.0");
    public string FaultText => HasDisplayValue && _telemetry != null ? (_telemetry.HasFault ? DriveFaultCatalog.GetName(_telemetry.FaultCode) : Localization.TextCatalog.T("No Fault")) : "—";
    /// <summary>
    /// Keeps the compact three-character keypad lamp readable in tooltips and automation while
    /// still using one bilingual fault catalog for every interface language.
    /// </summary>
    public string FaultDescriptionText => HasDisplayValue && _telemetry?.HasFault == true
        ? DriveFaultCatalog.GetName(_telemetry.FaultCode) + " — " + Localization.TextCatalog.T(DriveFaultCatalog.GetDescription(_telemetry.FaultCode)) + " (0x" + _telemetry.FaultCode.ToString("X4", CultureInfo.InvariantCulture) + ")"
        : string.Empty;
    public string AgeText => !IsConfigured || _lastSuccess == null
        ? Localization.TextCatalog.T(_ageText)
        : Localization.TextCatalog.Format("Last read: {0} ago", _lastReadAge);
    public string LastReadClockText => _lastSuccess is { } last ? last.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture) : "--:--:--";

    public string DetailHint => IsConfigured
        ? IsEnabled
            ? IsOnline
                ? Localization.TextCatalog.T("Select the keypad to view drive details")
                : UnavailableDisplayText
            : Localization.TextCatalog.T("Monitoring is disabled for this drive")
        : Localization.TextCatalog.T("Add a drive in network settings");

    /// <summary>
    /// While recovering, the text is rebuilt from separately localized pieces instead of from
    /// _unavailableReason.
    /// </summary>
    private string UnavailableDisplayText => _recovering
        ? Localization.TextCatalog.T("Retrying · Last value") + (string.IsNullOrWhiteSpace(_retryReason) ? string.Empty : " · " + Localization.TextCatalog.T(_retryReason!))
        : Localization.TextCatalog.T(_unavailableReason);

    public string KeypadStatusToolTip
    {
        get
        {
            var directionText = DirectionSourceText;
            var recoveryText = IsRecovering
                ? Environment.NewLine + Localization.TextCatalog.T("Last received value; waiting for a new response. ") + AgeText
                : string.Empty;
            var faultText = HasDisplayValue && _telemetry?.HasFault == true ? Environment.NewLine + FaultDescriptionText : string.Empty;
            return directionText + recoveryText + faultText;
        }
    }

    public string KeypadToolTip => DetailHint + Environment.NewLine + KeypadStatusToolTip;
    public KeypadDisplayMode DisplayMode => _displayMode;
    /// <summary>
    /// Only CommandSource value 3 lights the remote lamp and lets an unacknowledged software
    /// direction show.
    /// </summary>
    public bool KeypadIsRemote => IsOnline && _telemetry?.CommandSource == 3;
    /// <summary>
    /// Software direction is not the motor's live vector direction; it is the FWD/REV
    /// selection made in this application for the next command.
    /// </summary>
    public int SelectedDirection => _selectedDirection;
    public bool IsDirectionAcknowledged => IsOnline && _acknowledgedDirection >= 0;
    /// <summary>
    /// An acknowledged direction wins over the selected one. Example: online, CommandSource 3,
    /// nothing acknowledged and REV selected gives 1; a non-remote source without an
    /// acknowledgement gives -1.
    /// </summary>
    public int KeypadDirection => IsOnline && (KeypadIsRemote || IsDirectionAcknowledged)
        ? (IsDirectionAcknowledged ? _acknowledgedDirection : _selectedDirection)
        : -1;
    public string DirectionSourceText => IsOnline
        ? KeypadDirection < 0 ? Localization.TextCatalog.T("External control; actual motor direction is unavailable in the current data.")
        : Localization.TextCatalog.T(IsDirectionAcknowledged ? "Acknowledged software direction: " : "Software direction selected for the next command: ")
          + (KeypadDirection == 0 ? "FWD" : "REV") + Localization.TextCatalog.T("; this lamp does not report the motor's actual direction.")
        : Localization.TextCatalog.T("Connection unavailable; direction lamps are off.");
    /// <summary>
    /// Returns -1 when offline or when the fault code is 0, 1 for 0xA000, and 0 otherwise.
    /// </summary>
    public int KeypadRunState => IsOnline && _telemetry?.ReportedRunning != null
        ? (_telemetry.ReportedRunning == true ? 1 : 0)
        : -1;

    /// <summary>
    /// The enum's default value shows Hz and Current shows A; every other mode shows V. The unit is
    /// blank when a fault replaces the number.
    /// </summary>
    public string DisplayUnit => HasDisplayValue && _telemetry?.HasFault != true
        ? _displayMode == default ? "Hz" : _displayMode == KeypadDisplayMode.Current ? "A" : "V"
        : string.Empty;

    public string PrimaryDisplayText
    {
        get
        {
            if (!HasDisplayValue || _telemetry is null) return "----";
            // While a fault is active, the keypad shows the fault's keypad text instead of a
            // reading.
            if (_telemetry.HasFault) return DriveFaultCatalog.GetKeypadText(_telemetry.FaultCode);
            var value = _displayMode switch
            {
                KeypadDisplayMode.Current => _telemetry.Current,
                KeypadDisplayMode.OutputVoltage => _telemetry.OutputVoltage,
                KeypadDisplayMode.DcBusVoltage => _telemetry.DcBusVoltage,
                _ => _telemetry.Frequency
            };
            // Below 999.95 one decimal is kept, because "0.0" would round such values up to
            // 1000.0. Example: 999.94 gives "999.9" and 1234.4 gives "1234".
            return value.ToString(value < 999.95 ? "0.0" : "0", CultureInfo.InvariantCulture);
        }
    }

    private string Value(double? value, string format) => HasDisplayValue && value != null
        ? value.Value.ToString(format, CultureInfo.InvariantCulture) : "—";

    public void RefreshLocalizedText() => NotifyAll();

    /// <summary>
    /// Selects one non-persistent keypad display mode.
    /// </summary>
    public void SetDisplayMode(KeypadDisplayMode mode)
    {
        // Rejects integers cast to the enum that match no declared member.
        if (!Enum.IsDefined(typeof(KeypadDisplayMode), mode)) throw new ArgumentOutOfRangeException(nameof(mode));
        if (_displayMode == mode) return;
        _displayMode = mode;
        NotifyAll();
    }

    public void SetSelected(bool selected)
    {
        if (_selected == selected) return;
        _selected = selected;
        // Selection affects only IsSelected, so a single targeted notification is enough.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
    }

    public void SetSelectedDirection(bool forward)
    {
        // Forward is stored as 0 and reverse as 1. A new selection drops any acknowledgement, so
        // the lamp cannot pair the old acknowledgement with the new choice.
        var value = forward ? 0 : 1;
        if (_selectedDirection == value) return;
        _selectedDirection = value;
        _acknowledgedDirection = -1;
        _directionAcknowledgedAt = default;
        NotifyAll();
    }

    public void AcknowledgeDirectionCommand(ushort command, DateTimeOffset acknowledgedAt)
    {
        // Command 1 clears the acknowledgement, 2 acknowledges forward (0) and 4 acknowledges
        // reverse (1).
        if (command is not (1 or 2 or 4))
            throw new ArgumentOutOfRangeException(nameof(command));
        if (command == 1)
        {
            ClearAcknowledgedDirection();
            return;
        }
        // Ignored while offline, because IsDirectionAcknowledged requires a live link anyway.
        if (!IsOnline) return;
        _acknowledgedDirection = command == 2 ? 0 : 1;
        _selectedDirection = _acknowledgedDirection;
        _directionAcknowledgedAt = acknowledgedAt;
        NotifyAll();
    }

    public void ClearAcknowledgedDirection()
    {
        if (_acknowledgedDirection < 0) return;
        _acknowledgedDirection = -1;
        _directionAcknowledgedAt = default;
        NotifyAll();
    }

    public void Update(DriveTelemetry telemetry, DateTimeOffset timestamp)
    {
        if (telemetry is null) throw new ArgumentNullException(nameof(telemetry));
        if (telemetry.Address != Address) throw new ArgumentException("The snapshot must belong to this drive.", nameof(telemetry));
        // Only frames sampled at or after the acknowledgement can clear it. Example: with an
        // acknowledgement at t=5 s, a frame sampled at t=4 s that shows a non-remote source leaves
        // it in place.
        if (telemetry.SampledAt >= _directionAcknowledgedAt
            && (telemetry.CommandSource != 3
                || telemetry.ReportedRunning == false
                || telemetry.HasFault))
            ClearAcknowledgedDirection();
        _telemetry = telemetry;
        _lastSuccess = timestamp;
        _available = true;
        _recovering = false;
        // notify is false because the NotifyAll below raises every property anyway.
        RefreshAge(DateTimeOffset.UtcNow, notify: false);
        NotifyAll();
    }

    public void MarkUnavailable(string reason)
    {
        ClearAcknowledgedDirection();
        _available = false;
        _recovering = false;
        // A blank reason is stored as "No response". The stored text is a catalog key and is
        // localized only when displayed.
        _unavailableReason = string.IsNullOrWhiteSpace(reason) ? "No response" : reason;
        RefreshAge(DateTimeOffset.UtcNow, notify: false);
        NotifyAll();
    }

    public void MarkRecovering(string reason)
    {
        // With no earlier frame there is nothing to keep on screen, so recovery degrades to plain
        // unavailability.
        if (_telemetry is null) { MarkUnavailable(reason); return; }
        ClearAcknowledgedDirection();
        _available = false; _recovering = true; _retryReason = reason;
        _unavailableReason = "Retrying · Last value" + (string.IsNullOrWhiteSpace(reason) ? string.Empty : " · " + reason!);
        RefreshAge(DateTimeOffset.UtcNow, notify: false);
        NotifyAll();
    }

    /// <summary>
    /// Updates only the age caption used by the polling loop. It reports the elapsed time
    /// since the latest successful frame.
    /// </summary>
    public void RefreshAge(DateTimeOffset now, bool notify = true)
    {
        var text = AgeTextFor(now);
        // The per-tick refresh raises nothing until the rounded age text actually changes.
        if (_ageText == text) return;
        _ageText = text;
        if (notify)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AgeText)));
            if (IsRecovering) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(KeypadStatusToolTip))); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(KeypadToolTip))); }
        }
    }

    private string AgeTextFor(DateTimeOffset now)
    {
        if (!IsConfigured) return "Available network capacity";
        if (_lastSuccess == null) return IsEnabled ? "Not read yet" : "Monitoring disabled";
        // Clamps a negative age to 0, which occurs when now is earlier than the last success.
        var age = Math.Max(0, (now - _lastSuccess.Value).TotalSeconds);
        // Example: 59.9 s gives "59 s", 125 s gives "2 min", and 7300 s gives "2 h".
        var age1 = age switch
        {
            < 60 => Math.Floor(age).ToString("0", CultureInfo.InvariantCulture) + " s",
            < 3600 => Math.Floor(age / 60).ToString("0", CultureInfo.InvariantCulture) + " min",
            _ => Math.Floor(age / 3600).ToString("0", CultureInfo.InvariantCulture) + " h"
        };
        _lastReadAge = age1;
        return "Last read: " + age1 + " ago";
    }

    /// <summary>
    /// An empty property name tells WPF bindings that every property may have changed.
    /// </summary>
    private void NotifyAll() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
}
