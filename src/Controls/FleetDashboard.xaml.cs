/*
 * Hosts a grid of drive cards and a sidebar summary, and serves as the binding source for both.
 * The owner loads drive definitions through SetDrives, then pushes telemetry, unavailability and
 * direction state by bus address. Each push reaches the matching DriveTileViewModel and raises
 * summary notifications, so the counts and selection texts recompute. While the control is loaded,
 * a one-second timer marks online or recovering drives unavailable once their last successful read
 * is older than StaleAfter. Viewport resizes feed the computed tile layout properties, and
 * operator clicks are raised as events for the owner to act on.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MelriDor.Fleet;
using MelriDor.Localization;

namespace MelriDor.Controls;

public partial class FleetDashboard : UserControl, System.ComponentModel.INotifyPropertyChanged
{
    private readonly DispatcherTimer _ageTimer;
    /// <summary>
    /// Selection only matches a configured tile at this address, so an address that no configured
    /// tile has leaves every tile unselected.
    /// </summary>
    private byte _selectedAddress;
    private int _displayModeIndex;
    /// <summary>
    /// Both strings hold untranslated keys, and their getters translate on every read, so a
    /// language change only needs a property notification.
    /// </summary>
    private string _busStatus = "Network disconnected";
    private string _connectionActionText = "Configure and Connect";
    private bool _isSelectionEnabled = true;
    private bool _isConfigurationEnabled = true;
    private bool _isModelSelectionEnabled = true;
    private bool _isConnectionActionEnabled = true;
    /// <summary>
    /// These defaults give the layout properties usable values before the ScrollViewer's first
    /// SizeChanged arrives.
    /// </summary>
    private double _cardsViewportWidth = 1000d;
    private double _cardsViewportHeight = 600d;

    public ObservableCollection<DriveTileViewModel> Drives { get; } = [];

    public TimeSpan StaleAfter { get; set; } = TimeSpan.FromSeconds(10);

    public FleetDashboard()
    {
        InitializeComponent();
        // Binds the inner grid rather than the control, so a DataContext inherited from a parent
        // is left alone; item templates reach the tile sizes through RelativeSource to the
        // UserControl.
        DashboardRoot.DataContext = this;
        SetDrives([]);

        _ageTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _ageTimer.Tick += (_, _) => RefreshFreshness(DateTimeOffset.UtcNow);

        Loaded += (_, _) =>
        {
            // Removing before adding stops a repeated Loaded from subscribing twice, and Unloaded
            // removes the handler so the static event stops calling this control.
            UiLocalization.LanguageChanged -= LanguageChanged;
            UiLocalization.LanguageChanged += LanguageChanged;
            // The language may have changed while the control was unloaded, so the texts are
            // refreshed on every load.
            RefreshLocalizedText();
            _ageTimer.Start();
        };
        Unloaded += (_, _) =>
        {
            _ageTimer.Stop();
            UiLocalization.LanguageChanged -= LanguageChanged;
        };
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    public event Action<byte>? DriveSelected;
    public event EventHandler? ConnectRequested;
    public event EventHandler? ConfigureRequested;
    public event EventHandler? ModelSelectionRequested;

    /// <summary>
    /// Columns are floor(width / 350), clamped between 1 and the drive count; for example, a width
    /// of 1000 gives 2 columns for five drives but 1 column for a single drive, and zero drives
    /// still give 1.
    /// </summary>
    public int TileColumns => Math.Max(1, Math.Min(Math.Max(1, Drives.Count),
        (int)Math.Floor(CardsContentWidth / 350d)));

    /// <summary>
    /// For example, five drives in 2 columns give ceil(2.5) = 3 rows.
    /// </summary>
    public int TileRows => Math.Max(1, (int)Math.Ceiling(Drives.Count / (double)TileColumns));

    public double CardsContentWidth => Math.Max(350d, Math.Floor(_cardsViewportWidth));

    /// <summary>
    /// Subtracts 14 for the button's margin of 7 on each side; for example, 1000 / 2 = 500 gives
    /// 486, and the result never drops below 336.
    /// </summary>
    public double TileWidth => Math.Max(336d, Math.Floor(CardsContentWidth / TileColumns) - 14d);

    /// <summary>
    /// For example, one drive in a 1400-wide viewport gets a single column with tiles 1386 wide, so
    /// it uses wide cards.
    /// </summary>
    public bool UseWideCards => Drives.Count <= 2 && TileWidth >= 680d;

    /// <summary>
    /// Each row gets its share of the viewport height less the margin, but never less than 480 or
    /// 540; for example, a height of 600 over 3 rows gives 186, so 540 is used and the view
    /// scrolls.
    /// </summary>
    public double TileHeight => Math.Max(UseWideCards ? 480d : 540d,
        Math.Floor(_cardsViewportHeight / TileRows) - 14d);

    public string FleetSubtitle => UiLocalization.Format("{0} active drives · Live monitoring and model selection · Up to 30 drives", Drives.Count);

    public int DisplayModeIndex
    {
        get => _displayModeIndex;
        set
        {
            // Only modes 0 to 3 are accepted; an out-of-range value or the current value is
            // ignored without a notification.
            if (value is < 0 or > 3 || value == _displayModeIndex) return;
            _displayModeIndex = value;
            foreach (var drive in Drives)
                drive.SetDisplayMode((KeypadDisplayMode)value);
            Notify(nameof(DisplayModeIndex));
        }
    }

    public string ConfiguredCount => Drives.Count.ToString();
    public string OnlineCount => Drives.Count(x => x.IsOnline).ToString();
    public string FaultCount => Drives.Count(x => x.HasFault).ToString();
    public string UnavailableCount => Drives.Count(x => x.IsEnabled && !x.IsOnline).ToString();
    public string SelectedDriveText => Drives.FirstOrDefault(x => x.Address == _selectedAddress && x.IsConfigured)?.Name ?? UiLocalization.T("No drive selected");
    public string SelectedModelText
    {
        get
        {
            var drive = Drives.FirstOrDefault(x => x.Address == _selectedAddress && x.IsConfigured);
            // Shows the model name only when a configured drive at the selected address exists and
            // its Definition has ModelChosen set.
            return drive is { Definition.ModelChosen: true } ? drive.ModelName : UiLocalization.T("Select Drive Type");
        }
    }

    public bool CanSelectModel => IsModelSelectionEnabled && IsSelectionEnabled &&
        Drives.Any(x => x.Address == _selectedAddress && x.IsConfigured);

    public string BusStatus
    {
        get => UiLocalization.T(_busStatus);
        set
        {
            _busStatus = value;
            Notify(nameof(BusStatus));
        }
    }

    public string ConnectionActionText
    {
        get => UiLocalization.T(_connectionActionText);
        set
        {
            _connectionActionText = value;
            Notify(nameof(ConnectionActionText));
        }
    }

    public bool IsSelectionEnabled
    {
        get => _isSelectionEnabled;
        set
        {
            _isSelectionEnabled = value;
            Notify(nameof(IsSelectionEnabled));
            Notify(nameof(CanSelectModel));
        }
    }

    public bool IsModelSelectionEnabled
    {
        get => _isModelSelectionEnabled;
        set
        {
            _isModelSelectionEnabled = value;
            Notify(nameof(IsModelSelectionEnabled));
            Notify(nameof(CanSelectModel));
        }
    }

    public bool IsConfigurationEnabled
    {
        get => _isConfigurationEnabled;
        set
        {
            _isConfigurationEnabled = value;
            Notify(nameof(IsConfigurationEnabled));
        }
    }

    public bool IsConnectionActionEnabled
    {
        get => _isConnectionActionEnabled;
        set
        {
            _isConnectionActionEnabled = value;
            Notify(nameof(IsConnectionActionEnabled));
        }
    }

    public void SetDrives(IEnumerable<DriveDefinition> definitions)
    {
        // Drops null and disabled definitions and keeps the first 30 in input order; each tile
        // gets its 1-based position and the total count.
        var normalised = definitions.Where(drive => drive is { Enabled: true }).Take(30).ToList();
        // Tiles are rebuilt from scratch, so state held by the old tiles is not carried over.
        Drives.Clear();
        for (var index = 0; index < normalised.Count; index++)
        {
            var viewModel = new DriveTileViewModel(index + 1, normalised[index], normalised.Count);
            // Each new tile is given the control's current display mode, selection and age, so a
            // rebuild stays consistent with them.
            viewModel.SetDisplayMode((KeypadDisplayMode)_displayModeIndex);
            viewModel.SetSelected(viewModel.IsConfigured && viewModel.Address == _selectedAddress);
            viewModel.RefreshAge(DateTimeOffset.UtcNow, notify: true);
            Drives.Add(viewModel);
        }
        NotifyCardLayout();
        Notify(nameof(FleetSubtitle));
        NotifySummary();
    }

    public void UpdateTelemetry(byte address, DriveTelemetry snapshot, DateTimeOffset timestamp)
    {
        // An address with no configured tile is ignored, but the summary notifications are still
        // raised.
        Drives.FirstOrDefault(x => x.IsConfigured && x.Address == address)?.Update(snapshot, timestamp);
        NotifySummary();
    }

    public void MarkUnavailable(byte address, string reason)
    {
        Drives.FirstOrDefault(x => x.IsConfigured && x.Address == address)?.MarkUnavailable(reason);
        NotifySummary();
    }

    public void MarkRecovering(byte address, string reason)
    {
        Drives.FirstOrDefault(x => x.IsConfigured && x.Address == address)?.MarkRecovering(reason);
        NotifySummary();
    }

    public void AcknowledgeDirectionCommand(byte address, ushort command, DateTimeOffset acknowledgedAt)
    {
        // The direction methods match by address whether or not the tile is configured, and they
        // raise no summary notification.
        Drives.FirstOrDefault(x => x.Address == address)?.AcknowledgeDirectionCommand(command, acknowledgedAt);
    }

    public void SetSelectedDirection(byte address, bool forward)
    {
        Drives.FirstOrDefault(x => x.Address == address)?.SetSelectedDirection(forward);
    }

    public void ClearAcknowledgedDirection(byte address)
    {
        Drives.FirstOrDefault(x => x.Address == address)?.ClearAcknowledgedDirection();
    }

    public void ClearAcknowledgedDirections()
    {
        foreach (var drive in Drives)
            drive.ClearAcknowledgedDirection();
    }

    public void SetConnected(bool connected)
    {
        ConnectionActionText = connected ? "Disconnect" : "Configure and Connect";
        // Disconnecting marks every tile unavailable and refreshes the counts.
        if (!connected)
            MarkAllDisconnected();
    }

    public void RefreshFreshness(DateTimeOffset now)
    {
        var staleChanged = false;
        foreach (var drive in Drives)
        {
            // Only online or recovering tiles that have a last successful read can go stale; with
            // StaleAfter at 10 s, a read 12 s old marks the tile "Data is stale".
            if ((drive.IsOnline || drive.IsRecovering) && drive.LastSuccessfulRead is { } lastSuccess
                && now - lastSuccess > StaleAfter)
            {
                drive.MarkUnavailable("Data is stale");
                staleChanged = true;
            }

            // Ages are refreshed on every tick, whether or not the tile's state changed.
            drive.RefreshAge(now, notify: true);
        }

        // The seven summary notifications fire only when some tile went stale, not on every tick.
        if (staleChanged)
            NotifySummary();
    }

    public void MarkAllDisconnected()
    {
        foreach (var drive in Drives)
            drive.MarkUnavailable("Disconnected");
        NotifySummary();
    }

    public void SetSelectedAddress(byte address)
    {
        // The address is stored even when no tile matches, so a later SetDrives selects the
        // matching tile.
        _selectedAddress = address;
        foreach (var drive in Drives)
            drive.SetSelected(drive.IsConfigured && drive.Address == address);
        Notify(nameof(SelectedDriveText));
        Notify(nameof(SelectedModelText));
        Notify(nameof(CanSelectModel));
    }

    private void DriveCard_Click(object sender, RoutedEventArgs e)
    {
        // The control does not change the selection itself; the owner is expected to answer
        // DriveSelected by calling SetSelectedAddress.
        if (IsSelectionEnabled && sender is Button { DataContext: DriveTileViewModel { IsEnabled: true } drive })
            DriveSelected?.Invoke(drive.Address);
    }

    private void Connect_Click(object sender, RoutedEventArgs e) => ConnectRequested?.Invoke(this, EventArgs.Empty);
    private void Configure_Click(object sender, RoutedEventArgs e) => ConfigureRequested?.Invoke(this, EventArgs.Empty);
    private void SelectModel_Click(object sender, RoutedEventArgs e)
    {
        if (CanSelectModel) ModelSelectionRequested?.Invoke(this, EventArgs.Empty);
    }

    private void FleetCardsViewport_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Non-finite sizes are ignored, so NaN or infinity never reaches the layout math.
        if (!double.IsFinite(e.NewSize.Width) || !double.IsFinite(e.NewSize.Height))
            return;

        // Reserves room for the vertical scrollbar, which can appear at any time because its
        // visibility is Auto; the 350 floor matches one column.
        var width = Math.Max(350d, e.NewSize.Width - SystemParameters.VerticalScrollBarWidth);
        var height = Math.Max(0d, e.NewSize.Height);
        // Changes under half a pixel are ignored, so sub-pixel jitter does not re-raise the layout
        // notifications.
        if (Math.Abs(width - _cardsViewportWidth) < 0.5 && Math.Abs(height - _cardsViewportHeight) < 0.5)
            return;

        _cardsViewportWidth = width;
        _cardsViewportHeight = height;
        NotifyCardLayout();
    }

    private void NotifyCardLayout()
    {
        // CardsContentWidth feeds TileColumns, which in turn feeds TileRows, TileWidth,
        // UseWideCards and TileHeight.
        Notify(nameof(CardsContentWidth));
        Notify(nameof(TileColumns));
        Notify(nameof(TileRows));
        Notify(nameof(TileWidth));
        Notify(nameof(UseWideCards));
        Notify(nameof(TileHeight));
    }

    private void Notify(string property) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(property));

    private void LanguageChanged(object? sender, EventArgs args)
    {
        RefreshLocalizedText();
    }

    private void RefreshLocalizedText()
    {
        // The tiles refresh their own texts first, then the control re-raises its translated
        // properties and the summary.
        foreach (var drive in Drives)
            drive.RefreshLocalizedText();

        Notify(nameof(FleetSubtitle));
        Notify(nameof(BusStatus));
        Notify(nameof(ConnectionActionText));
        NotifySummary();
    }

    private void NotifySummary()
    {
        Notify(nameof(ConfiguredCount));
        Notify(nameof(OnlineCount));
        Notify(nameof(FaultCount));
        Notify(nameof(UnavailableCount));
        Notify(nameof(SelectedDriveText));
        Notify(nameof(SelectedModelText));
        Notify(nameof(CanSelectModel));
    }
}
