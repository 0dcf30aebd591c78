/*
 * Five link states: offline, connecting, connected, disconnecting and faulted, and the connection
 * tab's monitor control that shows the link state and the live TX/RX terminal.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MelriDor.Diagnostics;
using MelriDor.Localization;

namespace MelriDor.Controls;

internal enum ConnectionLinkState { Offline, Connecting, Connected, Disconnecting, Faulted }

/// <summary>
/// Connection tab monitor: a link-state line with port and drive counts, and a live TX/RX terminal
/// fed from the trace snapshot through ConnectionTerminalModel. Pause stops ingesting, Clear drops
/// the shown rows, the filter narrows the visible rows, and Export hands the visible rows out as CSV.
/// </summary>
internal partial class ConnectionIndicatorControl : UserControl
{
    private readonly ConnectionTerminalModel _terminal = new();
    private readonly System.Windows.Threading.DispatcherTimer _refresh = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private Func<IEnumerable<CommunicationTraceEntry>>? _snapshot;

    public event EventHandler? ExportRequested;
    public event EventHandler? ModbusToolsRequested;

    public ConnectionIndicatorControl()
    {
        InitializeComponent();
        _refresh.Tick += (_, _) => RefreshTerminal();
        Loaded += (_, _) => _refresh.Start();
        Unloaded += (_, _) => _refresh.Stop();
    }

    public void Configure(Func<IEnumerable<CommunicationTraceEntry>> snapshot)
    {
        _snapshot = snapshot;
        RefreshTerminal();
    }

    public void SetConnectionState(ConnectionLinkState state, string port, int baud, string frame,
        int expectedDrives, int onlineDrives, string summary)
    {
        StateText.Text = UiLocalization.T(state.ToString());
        StateLed.Fill = state switch
        {
            ConnectionLinkState.Connected => Brushes.LimeGreen,
            ConnectionLinkState.Faulted => Brushes.Red,
            ConnectionLinkState.Offline => Brushes.Gray,
            _ => Brushes.Orange
        };
        PortText.Text = $"{port} · {baud.ToString(CultureInfo.InvariantCulture)} · {frame} · {onlineDrives}/{expectedDrives}";
        SummaryText.Text = UiLocalization.T(summary);
    }

    public void SetExportBusy(bool busy) => ExportButton.IsEnabled = !busy;

    public string ExportVisibleCsv() => ConnectionTerminalModel.ToCsv(VisibleRows());

    private List<ConnectionTerminalRow> VisibleRows()
        => _terminal.Rows.Where(row => row.Matches(FilterBox.Text)).ToList();

    private void RefreshTerminal()
    {
        if (_snapshot == null || PauseToggle.IsChecked == true)
            return;
        if (_terminal.Ingest(_snapshot()) > 0)
            TerminalRows.ItemsSource = VisibleRows();
    }

    private void Filter_TextChanged(object sender, TextChangedEventArgs e) => TerminalRows.ItemsSource = VisibleRows();

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        if (_snapshot != null)
            _terminal.ClearView(_snapshot());
        TerminalRows.ItemsSource = VisibleRows();
    }

    private void Export_Click(object sender, RoutedEventArgs e) => ExportRequested?.Invoke(this, EventArgs.Empty);

    private void ModbusTools_Click(object sender, RoutedEventArgs e) => ModbusToolsRequested?.Invoke(this, EventArgs.Empty);
}
