/*
 * Hosts a per-drive CSV logging panel: a host fills in the path, interval, state flags and status
 * through dependency properties, and reacts to the Browse, Start, Stop and SettingsChanged events,
 * which the panel raises only in the matching IsRecording/IsStopping state. The host feeds saved
 * rows by calling UpdateLivePreview. That method rebuilds the grid columns when the session object
 * changes, then copies only newly saved rows into a bound collection. The status and the preview
 * caption are localized again whenever the language changes while the panel is loaded. A
 * follow-latest mode scrolls to the newest row until the user scrolls back.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MelriDor.Localization;
using MelriDor.Recording;

namespace MelriDor.Controls;

/// <summary>Per-drive CSV recording controls with a live preview of saved rows.</summary>
public partial class CsvRecordingPanel : System.Windows.Controls.UserControl
{
    public static readonly System.Windows.DependencyProperty FilePathProperty =
        System.Windows.DependencyProperty.Register(nameof(FilePath), typeof(string), typeof(CsvRecordingPanel), new System.Windows.PropertyMetadata(string.Empty));

    /// <summary>
    /// Defaults to "1000" and binds two-way by default; its change callback copies each new value
    /// into IntervalTextBox.
    /// </summary>
    public static readonly System.Windows.DependencyProperty IntervalTextProperty =
        System.Windows.DependencyProperty.Register(
            nameof(IntervalText),
            typeof(string),
            typeof(CsvRecordingPanel),
            new System.Windows.FrameworkPropertyMetadata("1000", System.Windows.FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIntervalTextChanged));

    public static readonly System.Windows.DependencyProperty IsRecordingProperty =
        System.Windows.DependencyProperty.Register(nameof(IsRecording), typeof(bool), typeof(CsvRecordingPanel), new System.Windows.PropertyMetadata(false));

    public static readonly System.Windows.DependencyProperty IsStoppingProperty =
        System.Windows.DependencyProperty.Register(nameof(IsStopping), typeof(bool), typeof(CsvRecordingPanel), new System.Windows.PropertyMetadata(false));

    public static readonly System.Windows.DependencyProperty RowsWrittenProperty =
        System.Windows.DependencyProperty.Register(nameof(RowsWritten), typeof(long), typeof(CsvRecordingPanel), new System.Windows.PropertyMetadata(0L));

    /// <summary>
    /// Every change reruns localization into DisplayStatusText, except while the constructor is
    /// still running.
    /// </summary>
    public static readonly System.Windows.DependencyProperty StatusTextProperty =
        System.Windows.DependencyProperty.Register(
            nameof(StatusText),
            typeof(string),
            typeof(CsvRecordingPanel),
            new System.Windows.PropertyMetadata("Ready to log this drive", OnStatusTextChanged));

    /// <summary>
    /// The key is private, so only this class can write DisplayStatusText; bindings can only read
    /// it.
    /// </summary>
    private static readonly System.Windows.DependencyPropertyKey DisplayStatusTextPropertyKey =
        System.Windows.DependencyProperty.RegisterReadOnly(
            nameof(DisplayStatusText),
            typeof(string),
            typeof(CsvRecordingPanel),
            new System.Windows.PropertyMetadata(string.Empty));

    public static readonly System.Windows.DependencyProperty DisplayStatusTextProperty =
        DisplayStatusTextPropertyKey.DependencyProperty;

    /// <summary>Destination CSV path for this drive.</summary>
    public string FilePath
    {
        get => (string)GetValue(FilePathProperty);
        set => SetValue(FilePathProperty, value);
    }

    /// <summary>Requested saved-record interval as entered by the user.</summary>
    public string IntervalText
    {
        get => (string)GetValue(IntervalTextProperty);
        set => SetValue(IntervalTextProperty, value);
    }

    /// <summary>True while this drive's logger holds the CSV file open.</summary>
    public bool IsRecording
    {
        get => (bool)GetValue(IsRecordingProperty);
        set => SetValue(IsRecordingProperty, value);
    }

    /// <summary>True while CSV rows are being flushed and the file is closed.</summary>
    public bool IsStopping
    {
        get => (bool)GetValue(IsStoppingProperty);
        set => SetValue(IsStoppingProperty, value);
    }

    /// <summary>Number of CSV rows flushed to disk for the current session.</summary>
    public long RowsWritten
    {
        get => (long)GetValue(RowsWrittenProperty);
        set => SetValue(RowsWrittenProperty, value);
    }

    /// <summary>Status text; stopped summaries are localized through their prefix.</summary>
    public string StatusText
    {
        get => (string)GetValue(StatusTextProperty);
        set => SetValue(StatusTextProperty, value);
    }

    /// <summary>Localized status text shown by the panel.</summary>
    public string DisplayStatusText => (string)GetValue(DisplayStatusTextProperty);

    /// <summary>Raised when the user chooses a destination path.</summary>
    public event System.EventHandler? BrowseRequested;

    /// <summary>Raised when recording should begin from the visible path and interval.</summary>
    public event System.EventHandler? StartRequested;

    /// <summary>Raised when recording should stop and flush remaining rows.</summary>
    public event System.EventHandler? StopRequested;

    /// <summary>Raised after the user edits a setting while logging is idle.</summary>
    public event System.EventHandler? SettingsChanged;

    /// <summary>
    /// Stays true until InitializeComponent returns, so property callbacks and text events raised
    /// during XAML loading are ignored.
    /// </summary>
    private bool _initializing = true;
    /// <summary>
    /// Reentrancy guard: pushing the property into the text box raises TextChanged, and pushing the
    /// text box into the property raises the property callback; the flag stops each echo.
    /// </summary>
    private bool _updatingInterval;
    private DriveCsvLogSession? _previewSession;
    private readonly System.Collections.ObjectModel.ObservableCollection<CsvRecordedRow> _liveRows = new();
    /// <summary>
    /// -1 means nothing has been copied, so the first update is never skipped, even when the
    /// session reports 0 rows written.
    /// </summary>
    private long _previewWritten = -1L;
    /// <summary>
    /// Collapses many scroll requests into one queued dispatcher callback.
    /// </summary>
    private bool _scrollScheduled;
    /// <summary>
    /// Loaded can fire more than once, so this flag keeps the static LanguageChanged subscription
    /// to a single handler.
    /// </summary>
    private bool _languageSubscribed;

    /// <summary>Initializes the recording panel.</summary>
    public CsvRecordingPanel()
    {
        InitializeComponent();
        // Cleared only after named elements such as IntervalTextBox exist.
        _initializing = false;
        LiveDataGrid.ItemsSource = _liveRows;
        IsVisibleChanged += (_, _) => ScrollToLatest();
        Loaded += Panel_Loaded;
        Unloaded += Panel_Unloaded;
        // Copies the default "1000" into the text box; the _updatingInterval guard keeps that
        // TextChanged from raising SettingsChanged.
        UpdateIntervalInput();
        RefreshLocalizedDisplay();
    }

    private static void OnStatusTextChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        var panel = (CsvRecordingPanel)sender;
        if (!panel._initializing)
        {
            panel.RefreshLocalizedStatus();
        }
    }

    /// <summary>
    /// The refresh catches any language change that happened while the panel was unloaded and
    /// unsubscribed.
    /// </summary>
    private void Panel_Loaded(object sender, RoutedEventArgs e)
    {
        if (!_languageSubscribed)
        {
            UiLocalization.LanguageChanged += Language_Changed;
            _languageSubscribed = true;
        }
        RefreshLocalizedDisplay();
    }

    /// <summary>
    /// LanguageChanged is static, so it would keep the panel reachable until this handler detaches
    /// it.
    /// </summary>
    private void Panel_Unloaded(object sender, RoutedEventArgs e)
    {
        if (!_languageSubscribed)
        {
            return;
        }
        UiLocalization.LanguageChanged -= Language_Changed;
        _languageSubscribed = false;
    }

    private void Language_Changed(object? sender, System.EventArgs e) => RefreshLocalizedDisplay();

    private void RefreshLocalizedDisplay()
    {
        RefreshLocalizedStatus();
        RefreshPreviewRangeText();
    }

    /// <summary>
    /// Translates a stopped summary through its prefix only. For example, "Recording stopped: 1,234
    /// rows" becomes the localized "Recording stopped: {0}" format with "1,234 rows" as the
    /// argument. Any other status is looked up whole.
    /// </summary>
    private void RefreshLocalizedStatus()
    {
        var status = StatusText ?? string.Empty;
        const string stoppedPrefix = "Recording stopped: ";
        SetValue(DisplayStatusTextPropertyKey, status.StartsWith(stoppedPrefix, System.StringComparison.Ordinal)
            ? UiLocalization.Format("Recording stopped: {0}", status[stoppedPrefix.Length..])
            : UiLocalization.T(status));
    }

    /// <summary>
    /// The caption has three states: no session, a session with no rows copied yet, and a range.
    /// The null check covers calls made before InitializeComponent creates the element.
    /// </summary>
    private void RefreshPreviewRangeText()
    {
        if (PreviewRangeText == null)
        {
            return;
        }

        if (_previewSession == null)
        {
            PreviewRangeText.Text = UiLocalization.T("Saved samples will appear here after logging starts.");
            return;
        }

        if (_liveRows.Count == 0)
        {
            PreviewRangeText.Text = UiLocalization.T("Waiting for the first saved sample…");
            return;
        }

        // Example: with sequences 401–500 in the window and 500 rows written, the caption reads
        // "Rows 401–500 of 500 · 100 latest samples".
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        PreviewRangeText.Text = UiLocalization.Format(
            "Rows {0}–{1} of {2} · {3} latest samples • The file retains all rows",
            _liveRows[0].SequenceNumber.ToString("N0", culture),
            _previewWritten.ToString("N0", culture),
            _previewSession.RowsWritten.ToString("N0", culture),
            _liveRows.Count.ToString("N0", culture));
    }

    /// <summary>Copies only new saved rows from the session's live preview snapshot.</summary>
    public void UpdateLivePreview(DriveCsvLogSession? session)
    {
        // A different session, or null, discards the copied rows, the copy marker and the columns,
        // because headers can differ between sessions.
        if (!ReferenceEquals(_previewSession, session))
        {
            _previewSession = session;
            _previewWritten = -1L;
            _liveRows.Clear();
            LiveDataGrid.Columns.Clear();
            if (session != null)
            {
                string[] priority =
                {
                    "sample_utc", "frequency_hz", "current_a", "target_frequency_hz",
                    "dc_bus_voltage_v", "output_voltage_v", "fault_label"
                };
                // Priority columns lead in their listed order; the rest follow in file order.
                // Positional Cells[index] bindings are order-independent.
                foreach (var columnIndex in System.Linq.Enumerable.Range(0, session.ColumnHeaders.Count)
                             .OrderBy(index =>
                             {
                                 // Example: headers [sample_utc, x, current_a] get ranks 0, 7+1
                                 // and 2, so the column order is sample_utc, current_a, x.
                                 var rank = System.Array.IndexOf(priority, session.ColumnHeaders[index]);
                                 return rank >= 0 ? rank : priority.Length + index;
                             }))
                {
                    var header = session.ColumnHeaders[columnIndex];
                    // Width is chosen by header: any "utc" header gets 270, "ram:" headers 230,
                    // current_a and fault_label 110, other priority names 150, and everything else
                    // 175.
                    LiveDataGrid.Columns.Add(new DataGridTextColumn
                    {
                        Header = header,
                        Binding = new System.Windows.Data.Binding("Cells[" + columnIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) + "]") { Mode = System.Windows.Data.BindingMode.OneWay },
                        Width = header.Contains("utc", System.StringComparison.Ordinal) ? 270
                              : header.StartsWith("ram:", System.StringComparison.Ordinal) ? 230
                              : header == "current_a" || header == "fault_label" ? 110
                              : System.Array.IndexOf(priority, header) >= 0 ? 150
                              : 175,
                        MinWidth = 100,
                        IsReadOnly = true
                    });
                }
            }
        }

        if (session == null)
        {
            RefreshPreviewRangeText();
            return;
        }

        // If the written count equals the last copied position, nothing new has been saved and no
        // snapshot is captured.
        var writtenSnapshot = session.RowsWritten;
        if (writtenSnapshot == _previewWritten)
        {
            return;
        }

        // The code treats the snapshot as ordered oldest to newest: its first row starts the
        // window and its last row marks how far copying has reached.
        var rows = session.CaptureLivePreview();
        if (rows.Count == 0)
        {
            // Recording the count here stops repeated empty captures until RowsWritten changes.
            _previewWritten = writtenSnapshot;
            RefreshPreviewRangeText();
            return;
        }

        // Trim rows that dropped out of the front of the preview window, then append by
        // sequence number. Never clear the whole window on each update.
        var windowStart = rows[0].SequenceNumber;
        // Example: the grid holds 1–100 and the snapshot holds 51–120, so rows 1–50 are removed
        // here and 101–120 are appended below. Rows still shown keep their grid items.
        while (_liveRows.Count > 0 && _liveRows[0].SequenceNumber < windowStart)
        {
            _liveRows.RemoveAt(0);
        }

        // With an empty grid this is 0, so every snapshot row numbered above 0 is appended.
        var lastExisting = _liveRows.Count == 0 ? 0L : _liveRows[^1].SequenceNumber;
        foreach (var row in rows)
        {
            if (row.SequenceNumber > lastExisting)
            {
                _liveRows.Add(row);
            }
        }
        // Stores the last sequence number, which the next call compares against
        // session.RowsWritten.
        _previewWritten = rows[^1].SequenceNumber;
        RefreshPreviewRangeText();
        ScrollToLatest();
    }

    /// <summary>
    /// Returns at once if a scroll is already queued, the panel is hidden, following is off, or
    /// there are no rows.
    /// </summary>
    private void ScrollToLatest()
    {
        if (_scrollScheduled || !IsVisible || FollowLatestCheckBox?.IsChecked != true || _liveRows.Count == 0)
        {
            return;
        }
        _scrollScheduled = true;
        // Background priority runs after pending layout and rendering, so rows just added have
        // containers before ScrollIntoView. The conditions are checked again because they may have
        // changed while the callback was queued.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            _scrollScheduled = false;
            if (IsVisible && FollowLatestCheckBox.IsChecked == true && _liveRows.Count > 0)
            {
                LiveDataGrid.ScrollIntoView(_liveRows[^1]);
            }
        });
    }

    private void FollowLatest_Click(object sender, RoutedEventArgs args)
    {
        ScrollToLatest();
    }

    /// <summary>
    /// A positive delta means the wheel turned toward older rows, so following stops. Scrolling
    /// down never turns following back on; only the checkbox does.
    /// </summary>
    private void Preview_PreviewMouseWheel(object sender, MouseWheelEventArgs args)
    {
        if (args.Delta > 0)
        {
            FollowLatestCheckBox.IsChecked = false;
        }
    }

    /// <summary>
    /// Walks up the visual tree from the clicked element. A vertical scrollbar found before
    /// reaching the grid turns following off; clicks on cells or the horizontal bar do not.
    /// </summary>
    private void Preview_PreviewMouseDown(object sender, MouseButtonEventArgs args)
    {
        if (args.OriginalSource is not System.Windows.DependencyObject dependencyObject)
        {
            return;
        }
        DependencyObject? source = dependencyObject;

        while (source is Visual)
        {
            if (source is System.Windows.Controls.Primitives.ScrollBar bar &&
                bar.Orientation == System.Windows.Controls.Orientation.Vertical)
            {
                FollowLatestCheckBox.IsChecked = false;
                break;
            }
            if (source == LiveDataGrid)
            {
                break;
            }
            source = VisualTreeHelper.GetParent(source);
        }
    }

    /// <summary>
    /// Only keys that move toward older rows stop following.
    /// </summary>
    private void Preview_PreviewKeyDown(object sender, KeyEventArgs args)
    {
        if (args.Key is Key.Up or Key.PageUp or Key.Home)
        {
            FollowLatestCheckBox.IsChecked = false;
        }
    }

    private static void OnIntervalTextChanged(System.Windows.DependencyObject sender, System.Windows.DependencyPropertyChangedEventArgs args)
    {
        ((CsvRecordingPanel)sender).UpdateIntervalInput();
    }

    /// <summary>
    /// Pushes the property value into the text box, for example when the host sets IntervalText
    /// from a binding.
    /// </summary>
    private void UpdateIntervalInput()
    {
        if (_initializing || _updatingInterval || IntervalTextBox == null)
        {
            return;
        }

        _updatingInterval = true;
        try
        {
            IntervalTextBox.Text = IntervalText ?? string.Empty;
        }
        finally
        {
            _updatingInterval = false;
        }
    }

    /// <summary>
    /// While recording or stopping, edits stay in the text box only: IntervalText is left unchanged
    /// and SettingsChanged is not raised.
    /// </summary>
    private void Interval_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs args)
    {
        if (_initializing || _updatingInterval || IsRecording || IsStopping)
        {
            return;
        }

        _updatingInterval = true;
        try
        {
            // SetCurrentValue updates the value without replacing a binding the host set on
            // IntervalText.
            SetCurrentValue(IntervalTextProperty, ((System.Windows.Controls.TextBox)sender).Text);
        }
        finally
        {
            _updatingInterval = false;
        }

        SettingsChanged?.Invoke(this, System.EventArgs.Empty);
    }

    /// <summary>
    /// Browsing is ignored while a session is active or closing.
    /// </summary>
    private void Browse_Click(object sender, System.Windows.RoutedEventArgs args)
    {
        if (!IsRecording && !IsStopping)
        {
            BrowseRequested?.Invoke(this, System.EventArgs.Empty);
        }
    }

    /// <summary>
    /// Ignored while already recording or still stopping.
    /// </summary>
    private void Start_Click(object sender, System.Windows.RoutedEventArgs args)
    {
        if (!IsRecording && !IsStopping)
        {
            StartRequested?.Invoke(this, System.EventArgs.Empty);
        }
    }

    /// <summary>
    /// Raised only during an active recording that is not already stopping, so repeated clicks send
    /// one request.
    /// </summary>
    private void Stop_Click(object sender, System.Windows.RoutedEventArgs args)
    {
        if (IsRecording && !IsStopping)
        {
            StopRequested?.Invoke(this, System.EventArgs.Empty);
        }
    }
}
