/*
 * Wraps service-report rows for display and drives a ranked variable search. Each row wrapper
 * stores the English source text and translates it on every property read, so the current UI
 * language applies whenever the value is read. The evidence card picks its colours and icon by
 * matching the untranslated English status and title. ServicePanelDisplayText does the
 * translating, including rebuilding a fixed-format DC-link evidence sentence from its captured
 * numbers. VariableSearchController keeps a precomputed index of variable names and, after a short
 * typing pause or on demand, refills a bound collection with the entries that match every query
 * term, best score first.
 */
namespace MelriDor;

/// <summary>
/// A read-only evidence card. Presentation colour and icon are decided by the evidence state and group.
/// </summary>
public sealed class ServicePanelEvidenceItem
{
    /// <summary>
    /// Each appearance is an accent, background and border brush triple built once and shared by
    /// every card; Appearance picks one per card.
    /// </summary>
    private static readonly (System.Windows.Media.Brush Accent, System.Windows.Media.Brush Background, System.Windows.Media.Brush Border) ReportedAppearance =
        AppearanceBrushes("#FF8194", "#341E2D", "#754456");
    private static readonly (System.Windows.Media.Brush Accent, System.Windows.Media.Brush Background, System.Windows.Media.Brush Border) ReviewAppearance =
        AppearanceBrushes("#FFD07A", "#312818", "#725A30");
    private static readonly (System.Windows.Media.Brush Accent, System.Windows.Media.Brush Background, System.Windows.Media.Brush Border) ContextAppearance =
        AppearanceBrushes("#6DD7F9", "#133448", "#326279");
    private static readonly (System.Windows.Media.Brush Accent, System.Windows.Media.Brush Background, System.Windows.Media.Brush Border) NeutralAppearance =
        AppearanceBrushes("#A7C2D1", "#162B39", "#294A62");
    /// <summary>
    /// Icon geometries are parsed once, frozen and shared; IconGeometry picks one by the card's
    /// English title.
    /// </summary>
    private static readonly System.Windows.Media.Geometry CurrentIcon = Icon("M0,12 L6,12 10,2 15,22 20,9 23,12 28,12");
    private static readonly System.Windows.Media.Geometry LoadIcon = Icon("M3,5 L25,5 25,22 3,22 Z M8,5 L8,1 20,1 20,5 M8,12 L20,12 M14,8 L14,17 M10,13 L14,17 18,13");
    private static readonly System.Windows.Media.Geometry SupplyIcon = Icon("M6,2 L6,8 M20,2 L20,8 M3,8 L23,8 23,15 18,20 8,20 3,15 Z M13,20 L13,26");
    private static readonly System.Windows.Media.Geometry TemperatureIcon = Icon("M10,2 A3,3 0 0 1 16,2 L16,15 A6,6 0 1 1 10,15 Z M13,5 L13,19 M19,6 L24,6 M19,11 L22,11");
    private static readonly System.Windows.Media.Geometry MotorIcon = Icon("M4,6 L22,6 22,22 4,22 Z M22,12 L28,12 28,17 22,17 M7,22 L7,26 M19,22 L19,26 M9,11 L9,17 M13,11 L13,17 M17,11 L17,17");
    private static readonly System.Windows.Media.Geometry MemoryIcon = Icon("M6,6 L22,6 22,22 6,22 Z M10,10 L18,10 18,18 10,18 Z M10,1 L10,6 M18,1 L18,6 M10,22 L10,27 M18,22 L18,27 M1,10 L6,10 M1,18 L6,18 M22,10 L27,10 M22,18 L27,18");
    private static readonly System.Windows.Media.Geometry ContextIcon = Icon("M8,4 L8,23 M18,4 L18,23 M1,14 L4,14 M22,14 L25,14");
    /// <summary>
    /// The untranslated evidence record; matching on its English strings keeps colour and icon
    /// selection the same in every language.
    /// </summary>
    private readonly Service.ServiceEvidenceItem _source;
    public ServicePanelEvidenceItem(Service.ServiceEvidenceItem source) => _source = source ?? throw new ArgumentNullException(nameof(source));
    public string Title => ServicePanelDisplayText.Translate(_source.Title);
    public string StatusText => ServicePanelDisplayText.Translate(_source.StatusText);
    /// <summary>
    /// Persian text is right-to-left, so the status label aligns right for Persian and left for any
    /// other language.
    /// </summary>
    public System.Windows.HorizontalAlignment StatusAlignment => Localization.UiLocalization.CurrentLanguage == Localization.UiLanguage.Persian
        ? System.Windows.HorizontalAlignment.Right
        : System.Windows.HorizontalAlignment.Left;
    public string Evidence => ServicePanelDisplayText.TranslateEvidence(_source.Evidence);
    public string Recommendation => ServicePanelDisplayText.Translate(_source.Recommendation);
    public int SortOrder => _source.SortOrder;
    public System.Windows.Media.Brush StatusBrush => Appearance.Accent;
    public System.Windows.Media.Brush StatusBackgroundBrush => Appearance.Background;
    public System.Windows.Media.Brush StatusBorderBrush => Appearance.Border;

    /// <summary>
    /// Matched against the English status, not the translated StatusText. "REPORTED AT READ" gets
    /// the reported colours unless the title is "Command / stopped-drive context", which falls to
    /// the next arm and gets the context colours. Any status not listed, such as "NO RETAINED
    /// CONTEXT", gets the neutral colours.
    /// </summary>
    private (System.Windows.Media.Brush Accent, System.Windows.Media.Brush Background, System.Windows.Media.Brush Border) Appearance =>
        _source.StatusText switch
        {
            "REPORTED AT READ" when _source.Title != "Command / stopped-drive context" => ReportedAppearance,
            "REPORTED AT READ" => ContextAppearance,
            "HISTORY RECORDED" or "COUNTER CONTEXT UNKNOWN" or "COUNTERS UNAVAILABLE" => ReviewAppearance,
            "EXPOSURE RECORDED" or "CONTEXT RECORDED" => ContextAppearance,
            _ => NeutralAppearance
        };

    /// <summary>
    /// The English explanation is chosen from the raw status and only then translated, so the
    /// lookup does not depend on the current language. Any unlisted status gets the final sentence.
    /// </summary>
    public string StatusMeaning => ServicePanelDisplayText.Translate(_source.StatusText switch
    {
        "REPORTED AT READ" => "The drive reported this group when the archive was read.",
        "HISTORY RECORDED" => "The archive contains counters or retained events for this group.",
        "EXPOSURE RECORDED" => "Exposure duration is recorded; a fault is not established.",
        "COUNTERS UNAVAILABLE" => "Fault counters are missing; zero placeholders are not evidence.",
        "COUNTER CONTEXT UNKNOWN" => "The counter does not distinguish RUN from STOP.",
        "CONTEXT RECORDED" => "Command or STOP-state events remain visible in history.",
        "NO RETAINED CONTEXT" => "No command or STOP-state event is retained in the limited ring.",
        _ => "No flagged evidence in the available data; this is not a health guarantee."
    });

    /// <summary>
    /// Titles not listed here, including the command-context card, get ContextIcon.
    /// </summary>
    public System.Windows.Media.Geometry IconGeometry => _source.Title switch
    {
        "Current protection" => CurrentIcon,
        "Load and stall protection" => LoadIcon,
        "DC link and supply" => SupplyIcon,
        "Temperature and sensor" => TemperatureIcon,
        "Motor, sensing and setup" => MotorIcon,
        "Control and memory" => MemoryIcon,
        _ => ContextIcon
    };

    private static (System.Windows.Media.Brush Accent, System.Windows.Media.Brush Background, System.Windows.Media.Brush Border) AppearanceBrushes(string accent, string background, string border)
        => (FrozenBrush(accent), FrozenBrush(background), FrozenBrush(border));

    private static System.Windows.Media.Brush FrozenBrush(string color)
    {
        System.Windows.Media.SolidColorBrush brush = new((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color));
        // Frozen brushes cannot be modified, which lets one instance be shared by every card and
        // used from any thread.
        brush.Freeze();
        return brush;
    }

    private static System.Windows.Media.Geometry Icon(string data)
    {
        System.Windows.Media.Geometry geometry = System.Windows.Media.Geometry.Parse(data);
        // Frozen for the same reason as the brushes: one shared, unmodifiable instance per icon.
        geometry.Freeze();
        return geometry;
    }
}

/// <summary>
/// Both values are stored in English and translated on each get, so a language change shows on the
/// next read without resetting the item.
/// </summary>
public sealed class ServicePanelStressItem
{
    private string _name;
    private string _value;
    public string Name { get => ServicePanelDisplayText.Translate(_name); set => _name = value; }
    public string Value { get => ServicePanelDisplayText.Translate(_value); set => _value = value; }
}
public sealed class ServicePanelFaultItem
{
    private string _faultName;
    private string _temperature;
    public ServiceFaultRecord Record { get; set; }
    public string Sequence { get; set; }
    public string FaultName
    {
        get
        {
            // The " • context" suffix is cut off and translated on its own, so a fault name that
            // has no catalogue entry still gets a localized suffix. For example, "X • context"
            // becomes "X" plus the translated suffix.
            string value = _faultName != null && _faultName.EndsWith(" • context", StringComparison.Ordinal)
                ? _faultName.Substring(0, _faultName.Length - " • context".Length) + Localization.UiLocalization.T(" • context")
                : _faultName;
            // Persian output gets one more display-preparation step after the suffix is joined
            // back on.
            return Localization.UiLocalization.CurrentLanguage == Localization.UiLanguage.Persian
                ? Localization.TextCatalog.PreparePersianDisplay(value)
                : value;
        }
        set => _faultName = value;
    }
    public string RunAge { get; set; }
    public string DcBus { get; set; }
    public string Current { get; set; }
    /// <summary>
    /// Only the temperature text goes through the catalogue; the numeric columns are shown as they
    /// were set.
    /// </summary>
    public string Temperature { get => Localization.UiLocalization.T(_temperature); set => _temperature = value; }
}
/// <summary>
/// Holds one snapshot row as preformatted strings; as in the fault row, only Temperature is
/// translated on read.
/// </summary>
public sealed class ServicePanelSnapshotItem
{
    private string _temperature;
    public string Time { get; set; }
    public string DcMean { get; set; }
    public string DcMin { get; set; }
    public string DcMax { get; set; }
    public string DcRipple { get; set; }
    public string CurrentMean { get; set; }
    public string CurrentMax { get; set; }
    public string Temperature { get => Localization.UiLocalization.T(_temperature); set => _temperature = value; }
    public string Frequency { get; set; }
}

/// <summary>
/// Translates English report text for display, leaving it as is in English mode.
/// </summary>
internal static class ServicePanelDisplayText
{
    /// <summary>
    /// Compared ordinally as an exact leading string. The rest of the text is translated separately
    /// and the translated prefix is put back in front.
    /// </summary>
    private const string MissingCounterPrefix = "Fault counters unavailable; zero counter placeholders below must not be interpreted as no events. ";
    private const string DcEvidenceFormat = "OVt/PVt counters={0}; LVt counter={1} ({2}); retained RUN-state LVt={3}; sag/ripple/regeneration={4}/{5}/{6}s.";
    /// <summary>
    /// The \A and \z anchors require the whole text to match, so any extra text sends the sentence
    /// to Translate. The 50 ms timeout bounds how long one match may run.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex DcEvidence = new(
        "\\AOVt/PVt counters=(?<over>[0-9]+); LVt counter=(?<low>[0-9]+) \\((?<policy>filtered firmware policy|RUN/STOP context unavailable in counter)\\); retained RUN-state LVt=(?<retained>[0-9]+); sag/ripple/regeneration=(?<sag>[0-9]+)/(?<ripple>[0-9]+)/(?<regen>[0-9]+)s\\.\\z",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));

    /// <summary>
    /// Null or English-mode text is returned unchanged. Otherwise the optional missing-counter
    /// prefix is split off, and the remainder is either rebuilt from the DC template or passed to
    /// Translate.
    /// </summary>
    internal static string TranslateEvidence(string english)
    {
        if (english is null || Localization.UiLocalization.CurrentLanguage == Localization.UiLanguage.English) return english;
        bool missing = english.StartsWith(MissingCounterPrefix, StringComparison.Ordinal);
        string evidenceText = missing ? english.Substring(MissingCounterPrefix.Length) : english;
        // For example, "OVt/PVt counters=2; LVt counter=5 (filtered firmware policy); retained
        // RUN-state LVt=1; sag/ripple/regeneration=3/0/12s." gives over=2, low=5, retained=1,
        // sag=3, ripple=0, regen=12. These are passed with the template to UiLocalization.Format,
        // and the policy phrase is translated on its own.
        string localized = DcEvidence.Match(evidenceText) is { Success: true } match
            ? Localization.UiLocalization.Format(
                DcEvidenceFormat,
                match.Groups["over"].Value, match.Groups["low"].Value,
                Localization.UiLocalization.T(match.Groups["policy"].Value),
                match.Groups["retained"].Value, match.Groups["sag"].Value,
                match.Groups["ripple"].Value, match.Groups["regen"].Value)
            : Translate(evidenceText);
        // The prefix is translated and re-attached only when it was present; otherwise an empty
        // string is put in front.
        return (missing ? Localization.UiLocalization.T(MissingCounterPrefix) : string.Empty) + localized;
    }

    /// <summary>
    /// Returns null for null input. It tries three steps in order: a whole-text catalogue entry,
    /// then each line on its own, then a set of known fragments replaced inside longer lines.
    /// </summary>
    internal static string Translate(string english)
    {
        if (english == null) return null;
        string exact = Localization.UiLocalization.T(english);
        // A result that differs from the input is taken as an exact entry and returned as is.
        if (!string.Equals(exact, english, StringComparison.Ordinal)) return exact;
        // Splitting on '\n' lets each line of a multi-line value be found on its own. The Replace
        // calls then cover the three fragments when they sit inside a line that has no entry of
        // its own.
        string translated = string.Join("\n", english.Split('\n').Select(Localization.UiLocalization.T))
            .Replace("Requires newer firmware", Localization.UiLocalization.T("Requires newer firmware"))
            .Replace("Not recorded", Localization.UiLocalization.T("Not recorded"))
            .Replace(" (ratio unavailable: no valid time basis)",
                Localization.UiLocalization.T(" (ratio unavailable: no valid time basis)"));
        // Persian results get the display-preparation step; for any other language the joined text
        // is returned as is.
        return Localization.UiLocalization.CurrentLanguage == Localization.UiLanguage.Persian
            ? Localization.TextCatalog.PreparePersianDisplay(translated)
            : translated;
    }
}

/// <summary>
/// Connects a search box, data grid, count label and clear button. Typing restarts a one-shot
/// debounce timer, and its tick calls ApplySearchImmediately. ApplySearchImmediately scores every
/// SearchEntry and refills _visibleVariables, which stays bound to the grid. Closing the owner
/// window disposes the controller, and after that every public method throws.
/// </summary>
public sealed class VariableSearchController : IDisposable
{
    private readonly Infrastructure.InlinePanel _ownerWindow;
    private readonly System.Windows.Controls.TextBox _searchTextBox;
    private readonly System.Windows.Controls.DataGrid _variablesDataGrid;
    private readonly System.Windows.Controls.TextBlock _resultCountTextBlock;
    private readonly System.Windows.Controls.Button _clearSearchButton;
    private readonly System.Windows.Threading.DispatcherTimer _debounceTimer;
    /// <summary>
    /// The grid's ItemsSource for the controller's whole lifetime; it is cleared and refilled in
    /// place, so the grid is never rebound.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<McuVariable> _visibleVariables;
    /// <summary>
    /// One precomputed entry per non-null variable given to SetItems, kept in input order.
    /// </summary>
    private readonly List<SearchEntry> _searchIndex;
    /// <summary>
    /// Set at the start of Dispose. Event handlers check it and return, while public methods throw.
    /// </summary>
    private bool _disposed;

    public int VisibleResultCount => _visibleVariables.Count;

    public int TotalVariableCount => _searchIndex.Count;

    /// <summary>
    /// Trimmed box text, or an empty string when the text is null.
    /// </summary>
    public string CurrentQuery => _searchTextBox.Text == null ? string.Empty : _searchTextBox.Text.Trim();

    public VariableSearchController(
        Infrastructure.InlinePanel ownerWindow,
        System.Windows.Controls.TextBox searchTextBox,
        System.Windows.Controls.DataGrid variablesDataGrid,
        System.Windows.Controls.TextBlock resultCountTextBlock,
        System.Windows.Controls.Button clearSearchButton,
        int debounceMilliseconds = 180)
    {
        if (ownerWindow == null) throw new ArgumentNullException(nameof(ownerWindow));
        if (searchTextBox == null) throw new ArgumentNullException(nameof(searchTextBox));
        if (variablesDataGrid == null) throw new ArgumentNullException(nameof(variablesDataGrid));
        if (resultCountTextBlock == null) throw new ArgumentNullException(nameof(resultCountTextBlock));
        if (clearSearchButton == null) throw new ArgumentNullException(nameof(clearSearchButton));
        // A negative delay is clamped to 0, because a negative interval is rejected when set on
        // the DispatcherTimer.
        if (debounceMilliseconds < 0) debounceMilliseconds = 0;

        _ownerWindow = ownerWindow;
        _searchTextBox = searchTextBox;
        _variablesDataGrid = variablesDataGrid;
        _resultCountTextBlock = resultCountTextBlock;
        _clearSearchButton = clearSearchButton;
        _visibleVariables = new System.Collections.ObjectModel.ObservableCollection<McuVariable>();
        _searchIndex = new List<SearchEntry>();

        _debounceTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(debounceMilliseconds)
        };

        // The grid is bound before the first refresh, and UpdateResultInformation then shows "0 /
        // 0" until SetItems runs.
        _variablesDataGrid.ItemsSource = _visibleVariables;
        AttachEvents();
        UpdateResultInformation();
    }

    /// <summary>
    /// Replaces the whole index and refreshes at once, without waiting for the debounce timer. A
    /// null sequence leaves the index empty.
    /// </summary>
    public void SetItems(IEnumerable<McuVariable> variables)
    {
        ThrowIfDisposed();

        _searchIndex.Clear();

        if (variables != null)
        {
            var originalIndex = 0;

            foreach (McuVariable variable in variables)
            {
                // Null variables are skipped without using up an index number, so OriginalIndex
                // stays continuous: 0, 1, 2 across the kept items.
                if (variable == null) continue;

                _searchIndex.Add(new SearchEntry(variable, originalIndex));
                originalIndex++;
            }
        }

        // Re-applies whatever query is already in the box to the new items.
        ApplySearchImmediately();
    }

    public void Refresh()
    {
        ThrowIfDisposed();
        ApplySearchImmediately();
    }

    public void ClearSearch()
    {
        ThrowIfDisposed();

        // Stopped first, so a tick still pending from earlier typing cannot run a second,
        // redundant search.
        _debounceTimer.Stop();

        _searchTextBox.Clear();
        ApplySearchImmediately();

        // Focus goes back to the box so the user can type a new query straight away.
        _searchTextBox.Focus();
    }

    public void FocusSearch()
    {
        ThrowIfDisposed();

        _searchTextBox.Focus();
        _searchTextBox.SelectAll();
    }

    /// <summary>
    /// Runs the search synchronously and stops the timer, so a pending debounce tick does not
    /// repeat it. The grid is cleared and refilled and the count label is updated.
    /// </summary>
    public void ApplySearchImmediately()
    {
        ThrowIfDisposed();

        _debounceTimer.Stop();

        var query = new SearchQuery(_searchTextBox.Text);

        IEnumerable<SearchEntry> matches;

        // A query with no letters or digits, such as "__", yields no terms, so every variable is
        // shown in its original order.
        if (query.IsEmpty)
        {
            matches = _searchIndex.OrderBy(entry => entry.OriginalIndex);
        }
        else
        {
            var scoredMatches = new List<SearchResult>();

            foreach (SearchEntry entry in _searchIndex)
            {
                int score = CalculateSearchScore(entry, query);

                if (score < 0) continue;

                scoredMatches.Add(new SearchResult(entry, score));
            }

            // Ties on score are broken first by shorter lowercase name, then by name
            // alphabetically, ignoring case.
            matches = scoredMatches
                .OrderByDescending(result => result.Score)
                .ThenBy(result => result.Entry.RawName.Length)
                .ThenBy(result => result.Entry.Variable.Name, StringComparer.OrdinalIgnoreCase)
                .Select(result => result.Entry);
        }

        // The collection is cleared and refilled in place, so the grid, which is bound to this
        // collection, shows the new result list.
        _visibleVariables.Clear();

        foreach (SearchEntry entry in matches)
        {
            _visibleVariables.Add(entry.Variable);
        }

        UpdateResultInformation();
    }

    private void AttachEvents()
    {
        _searchTextBox.TextChanged += SearchTextBox_TextChanged;
        _clearSearchButton.Click += ClearSearchButton_Click;
        _debounceTimer.Tick += DebounceTimer_Tick;

        // PreviewKeyDown is the tunnelling event, so the shortcuts run before the focused control
        // gets the key.
        _ownerWindow.PreviewKeyDown += OwnerWindow_PreviewKeyDown;
        _ownerWindow.Closed += OwnerWindow_Closed;
    }

    private void DetachEvents()
    {
        _searchTextBox.TextChanged -= SearchTextBox_TextChanged;
        _clearSearchButton.Click -= ClearSearchButton_Click;
        _debounceTimer.Tick -= DebounceTimer_Tick;

        _ownerWindow.PreviewKeyDown -= OwnerWindow_PreviewKeyDown;
        _ownerWindow.Closed -= OwnerWindow_Closed;
    }

    private void SearchTextBox_TextChanged(
        object sender,
        System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_disposed) return;

        // Stop followed by Start restarts the full interval, so the search runs only once typing
        // pauses for the debounce delay.
        _debounceTimer.Stop();
        _debounceTimer.Start();
    }

    private void ClearSearchButton_Click(
        object sender,
        System.Windows.RoutedEventArgs e)
    {
        ClearSearch();
    }

    private void DebounceTimer_Tick(object sender, EventArgs e)
    {
        // Stopped first so the timer acts as a one-shot that fires once per pause.
        _debounceTimer.Stop();

        // No search runs after disposal or once the dispatcher has begun shutting down.
        if (_disposed || _ownerWindow.Dispatcher.HasShutdownStarted) return;

        // A failure while searching is handed to ApplicationErrors.Report instead of escaping the
        // timer callback; exceptions that FailurePolicy marks as fatal are not caught.
        try
        {
            ApplySearchImmediately();
        }
        catch (Exception exception) when (!Diagnostics.FailurePolicy.IsFatal(exception))
        {
            Infrastructure.ApplicationErrors.Report(exception, "Variable selection: searching variables", true);
        }
    }

    private void OwnerWindow_PreviewKeyDown(
        object sender,
        System.Windows.Input.KeyEventArgs e)
    {
        if (_disposed) return;

        // Modifiers must be exactly Control, so Ctrl+Shift+F does not trigger this.
        if (System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control &&
            e.Key == System.Windows.Input.Key.F)
        {
            FocusSearch();
            e.Handled = true;
            return;
        }

        // Escape is handled only when there is text to clear; otherwise it goes on to other
        // handlers.
        if (e.Key == System.Windows.Input.Key.Escape &&
            !string.IsNullOrWhiteSpace(_searchTextBox.Text))
        {
            ClearSearch();
            e.Handled = true;
            return;
        }

        // Enter skips the debounce delay, but only while keyboard focus is inside the search box.
        if (e.Key == System.Windows.Input.Key.Enter &&
            _searchTextBox.IsKeyboardFocusWithin)
        {
            ApplySearchImmediately();
            e.Handled = true;
        }
    }

    /// <summary>
    /// The controller disposes itself when the owner window closes, which also unhooks the handlers
    /// it attached.
    /// </summary>
    private void OwnerWindow_Closed(object sender, EventArgs e)
    {
        Dispose();
    }

    /// <summary>
    /// Shows the visible and total counts with thousands separators, for example "1,204 / 3,500",
    /// and hides the clear button while the box holds only whitespace.
    /// </summary>
    private void UpdateResultInformation()
    {
        if (_resultCountTextBlock != null)
        {
            _resultCountTextBlock.Text = string.Format(
                "{0:N0} / {1:N0}",
                _visibleVariables.Count,
                _searchIndex.Count);
        }

        if (_clearSearchButton != null)
        {
            _clearSearchButton.Visibility = string.IsNullOrWhiteSpace(_searchTextBox.Text)
                ? System.Windows.Visibility.Collapsed
                : System.Windows.Visibility.Visible;
        }
    }

    /// <summary>
    /// Returns -1 (excluded) unless every term scores at least 0, so terms combine as AND. The
    /// whole compact query then adds a bonus of 5000 for an exact match, 2200 for a prefix, a
    /// contains match, or a subsequence match, and the name length is subtracted.
    /// </summary>
    private static int CalculateSearchScore(SearchEntry entry, SearchQuery query)
    {
        if (entry == null || entry.Variable == null || query == null || query.IsEmpty) return -1;

        int totalScore = 0;

        foreach (string term in query.Terms)
        {
            int termScore = ScoreSearchTerm(term, entry);

            if (termScore < 0)
            {
                return -1;
            }

            totalScore += termScore;
        }

        // For example, "motor speed" against the variable motorSpeed: each term equals a name part
        // and scores 2500, the compact query "motorspeed" equals the compact name for +5000, and
        // subtracting the name length of 10 gives 9990.
        if (string.Equals(entry.CompactName, query.CompactQuery, StringComparison.OrdinalIgnoreCase))
        {
            totalScore += 5000;
        }
        else if (entry.CompactName.StartsWith(query.CompactQuery, StringComparison.OrdinalIgnoreCase))
        {
            totalScore += 2200;
        }
        else
        {
            int raw = entry.CompactName.IndexOf(query.CompactQuery, StringComparison.OrdinalIgnoreCase);

            if (raw >= 0)
            {
                // A contains match loses 15 points per leading character, capped at 500, so a
                // match at offset 4 adds 1440.
                totalScore += 1500 - Math.Min(raw * 15, 500);
            }
            else
            {
                // A failed subsequence adds nothing rather than excluding the entry, because every
                // term has already matched.
                int subsequence = CalculateSubsequenceScore(query.CompactQuery, entry.CompactName);
                if (subsequence >= 0) totalScore += subsequence;
            }
        }

        // Shorter names rank above longer names with the same score.
        totalScore -= Math.Min(entry.Variable.Name.Length, 150);

        return totalScore;
    }

    /// <summary>
    /// Returns the best of several match kinds: an exact compact name, a raw-name contains match, a
    /// per-part exact, prefix, contains or typo-tolerant match, and a subsequence match. It returns
    /// -1 when none applies.
    /// </summary>
    private static int ScoreSearchTerm(string term, SearchEntry entry)
    {
        if (string.IsNullOrWhiteSpace(term)) return -1;

        int best = -1;

        if (string.Equals(entry.CompactName, term, StringComparison.OrdinalIgnoreCase))
        {
            best = Math.Max(best, 3000);
        }

        // RawName keeps its separators, so this catches terms that sit inside the full lowercase
        // name, with 12 points lost per leading character, down to at least 1200.
        int rawIndex = entry.RawName.IndexOf(term, StringComparison.OrdinalIgnoreCase);

        if (rawIndex >= 0)
        {
            best = Math.Max(best, 1800 - Math.Min(rawIndex * 12, 600));
        }

        // Per-part checks run from strongest to weakest, and continue skips the weaker checks for
        // a part once one matches. For example, "spe" against the part "speed" scores 1700 - 2 =
        // 1698.
        foreach (string part in entry.NameParts)
        {
            if (string.Equals(part, term, StringComparison.OrdinalIgnoreCase))
            {
                best = Math.Max(best, 2500);
                continue;
            }

            if (part.StartsWith(term, StringComparison.OrdinalIgnoreCase))
            {
                best = Math.Max(best, 1700 - Math.Min(part.Length - term.Length, 300));
                continue;
            }

            int partIndex = part.IndexOf(term, StringComparison.OrdinalIgnoreCase);

            if (partIndex >= 0)
            {
                // A part that contains the term scores lower than one that starts with it; at
                // offset 2 the score is 1200 - 60 = 1140.
                best = Math.Max(best, 1200 - Math.Min(partIndex * 30, 500));
                continue;
            }

            // Terms under four characters get no typo tolerance. Parts whose length differs from
            // the term by more than the allowed distance are skipped before the distance is
            // computed.
            int maximumTypingDistance = GetMaximumTypingDistance(term.Length);

            if (maximumTypingDistance > 0 &&
                Math.Abs(part.Length - term.Length) <= maximumTypingDistance)
            {
                int distance = CalculateLevenshteinDistance(term, part);

                if (distance <= maximumTypingDistance)
                {
                    // For example, "sped" against the part "speed" has distance 1 and scores 630.
                    // The subsequence check below gives the same term 642 against "motorspeed",
                    // and that higher score wins.
                    best = Math.Max(best, 850 - (distance * 220));
                }
            }
        }

        // Single-character terms skip the subsequence check, so they match only by contains,
        // equality or prefix.
        if (term.Length >= 2)
        {
            int subsequence = CalculateSubsequenceScore(term, entry.CompactName);
            if (subsequence >= 0) best = Math.Max(best, subsequence);
        }

        return best;
    }

    /// <summary>
    /// Maps term length to the allowed edit distance: 2 for five or more characters, 1 for four,
    /// and 0 for shorter terms.
    /// </summary>
    private static int GetMaximumTypingDistance(int termLength)
    {
        if (termLength >= 8) return 2;
        if (termLength >= 5) return 2;
        if (termLength >= 4) return 1;
        return 0;
    }

    /// <summary>
    /// Produces space-separated lowercase words. For example, "DcBus_Voltage2" becomes "dc bus
    /// voltage2".
    /// </summary>
    private static string NormalizeIdentifier(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;

        // Only a lowercase letter or digit followed by an uppercase letter gets a space, so a run
        // of capitals such as "ABCDef" stays unsplit.
        string normalized = System.Text.RegularExpressions.Regex.Replace(
            text,
            "([a-z0-9])([A-Z])",
            "$1 $2");

        normalized = System.Text.RegularExpressions.Regex.Replace(
            normalized,
            "[^a-zA-Z0-9]+",
            " ");

        normalized = System.Text.RegularExpressions.Regex.Replace(
            normalized,
            "\\s+",
            " ");

        return normalized.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Removes every non-alphanumeric character and lowercases the rest. For example,
    /// "DcBus_Voltage2" becomes "dcbusvoltage2".
    /// </summary>
    private static string CompactIdentifier(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;

        return System.Text.RegularExpressions.Regex.Replace(
                text,
                "[^a-zA-Z0-9]+",
                string.Empty)
            .ToLowerInvariant();
    }

    /// <summary>
    /// Greedily matches the pattern characters in order, ignoring case. The score starts at 700,
    /// loses 18 per skipped character between matches and 8 per character before the first match,
    /// and is never below 100. It returns -1 if the pattern is not fully found.
    /// </summary>
    private static int CalculateSubsequenceScore(string pattern, string text)
    {
        if (string.IsNullOrEmpty(pattern) ||
            string.IsNullOrEmpty(text) ||
            pattern.Length > text.Length)
        {
            return -1;
        }

        int patternIndex = 0;
        int firstMatchIndex = -1;
        int previousMatchIndex = -1;
        int gapPenalty = 0;

        // Example: "mtr" in "motorspeed" matches at positions 0, 2 and 4, giving a gap penalty of
        // 2 and a first match at 0, so the score is 700 - 36 = 664.
        for (int textIndex = 0; textIndex < text.Length && patternIndex < pattern.Length; textIndex++)
        {
            if (char.ToLowerInvariant(text[textIndex]) !=
                char.ToLowerInvariant(pattern[patternIndex]))
            {
                continue;
            }

            if (firstMatchIndex < 0) firstMatchIndex = textIndex;

            if (previousMatchIndex >= 0)
            {
                gapPenalty += textIndex - previousMatchIndex - 1;
            }

            previousMatchIndex = textIndex;
            patternIndex++;
        }

        // Stopping before every pattern character is found means no subsequence exists.
        if (patternIndex != pattern.Length) return -1;

        // A subsequence match scores lower than exact, prefix, or contains matches.
        return Math.Max(700 - (gapPenalty * 18) - (firstMatchIndex * 8), 100);
    }

    /// <summary>
    /// Case-insensitive edit distance in which insert, delete and substitute each cost 1. An empty
    /// source gives the target's length, and an empty target gives the source's length.
    /// </summary>
    private static int CalculateLevenshteinDistance(string source, string target)
    {
        if (string.IsNullOrEmpty(source)) return target == null ? 0 : target.Length;
        if (string.IsNullOrEmpty(target)) return source.Length;

        // Only two rows of the table are kept, so memory grows with the target length alone.
        int[] previousRow = new int[target.Length + 1];
        int[] currentRow = new int[target.Length + 1];

        for (int column = 0; column <= target.Length; column++)
        {
            previousRow[column] = column;
        }

        for (int row = 1; row <= source.Length; row++)
        {
            currentRow[0] = row;

            for (int column = 1; column <= target.Length; column++)
            {
                int cost =
                    char.ToLowerInvariant(source[row - 1]) ==
                    char.ToLowerInvariant(target[column - 1])
                        ? 0
                        : 1;

                int deleteCost = previousRow[column] + 1;
                int insertCost = currentRow[column - 1] + 1;
                int substituteCost = previousRow[column - 1] + cost;

                currentRow[column] = Math.Min(
                    Math.Min(deleteCost, insertCost),
                    substituteCost);
            }

            // After the swap, previousRow holds the row just finished, which is why the result is
            // read from previousRow after the loop.
            int[] temporary = previousRow;
            previousRow = currentRow;
            currentRow = temporary;
        }

        return previousRow[target.Length];
    }

    private void ThrowIfDisposed()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(VariableSearchController));
    }

    /// <summary>
    /// Safe to call more than once: later calls return at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;

        _disposed = true;

        _debounceTimer.Stop();
        // Unhooking the handlers stops the window and controls from calling into a disposed
        // controller.
        DetachEvents();

        // The grid is detached from the collection before it is emptied, so the grid is no longer
        // bound to it.
        _variablesDataGrid.ItemsSource = null;
        _visibleVariables.Clear();
        _searchIndex.Clear();
    }

    /// <summary>
    /// Holds name forms computed once per SetItems, so the regex work is not repeated for every
    /// entry on every search.
    /// </summary>
    private sealed class SearchEntry
    {
        public McuVariable Variable { get; private set; }
        public string RawName { get; private set; }
        public string CompactName { get; private set; }
        public string[] NameParts { get; private set; }
        public int OriginalIndex { get; private set; }

        public SearchEntry(McuVariable variable, int originalIndex)
        {
            Variable = variable;
            OriginalIndex = originalIndex;

            string sourceName = variable != null && variable.Name != null
                ? variable.Name
                : string.Empty;

            // Lowercased copy of the name with its separators kept, used by the raw contains
            // check.
            RawName = sourceName.ToLowerInvariant();

            string normalizedName = NormalizeIdentifier(sourceName);

            CompactName = CompactIdentifier(sourceName);

            // Splitting the normalized name on spaces gives the words that the per-part checks
            // use; a null or empty name yields none.
            NameParts = normalizedName.Split(
                new[] { ' ' },
                StringSplitOptions.RemoveEmptyEntries);
        }
    }

    /// <summary>
    /// Parses the box text into the compact form used for whole-query bonuses and the normalized
    /// terms that must each match.
    /// </summary>
    private sealed class SearchQuery
    {
        public string RawQuery { get; private set; }
        public string CompactQuery { get; private set; }
        public string[] Terms { get; private set; }

        /// <summary>
        /// True when normalization leaves no words, which includes text made only of punctuation or
        /// whitespace.
        /// </summary>
        public bool IsEmpty
        {
            get { return Terms == null || Terms.Length == 0; }
        }

        public SearchQuery(string query)
        {
            RawQuery = query == null ? string.Empty : query.Trim();

            string normalized = NormalizeIdentifier(RawQuery);

            CompactQuery = CompactIdentifier(RawQuery);

            Terms = normalized.Split(
                new[] { ' ' },
                StringSplitOptions.RemoveEmptyEntries);
        }
    }

    private sealed class SearchResult
    {
        public SearchEntry Entry { get; private set; }
        public int Score { get; private set; }

        public SearchResult(SearchEntry entry, int score)
        {
            Entry = entry;
            Score = score;
        }
    }
}

/// <summary>
/// Only Name is read by the search. The defaults give a new variable a line colour and a
/// multiply-by-1.0 scale.
/// </summary>
public class McuVariable
{
    public bool IsSelected {get;set;}
    public string Name {get;set;}
    public string LineColor {get;set;} = "#00E5FF";
    public string AddressHex {get;set;}
    public uint AddressValue {get;set;}
    public string DataType {get;set;}
    public int SizeBytes {get;set;}
    public string ScaleMode {get;set;} = "Multiply";
    public double ScaleValue {get;set;} = 1.0;
}
