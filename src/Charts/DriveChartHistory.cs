/*
 * Records drive telemetry as chart points and drives the overlays that inspect them.
 * DriveChartHistory writes each sample into eight fixed LineSeries and any named variable series
 * at a shared X index, dropping points that fall out of a sliding window of capacity indices.
 * ScopeFollowController keeps the sample axis zoomed to a caller-supplied live range until the
 * user pans or zooms, and it resumes following after an axis reset. ScopeHoverTracker is a Canvas
 * over a PlotView that redraws, on every frame while the mouse is over the plot area, a cursor on
 * the nearest sample and a card of each visible series' value there.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MelriDor.Fleet;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MelriDor.Charts;

/// <summary>
/// Bounded, global sample-indexed history for exactly eight drive signals.
/// Gaps use NaN.
/// </summary>
public sealed class DriveChartHistory
{
    /// <summary>
    /// Width of the retained window in X indices, not a point count; a series with holes holds
    /// fewer points.
    /// </summary>
    private readonly int _capacity;
    /// <summary>
    /// Set by MarkGap and cleared by Append and Clear, so consecutive MarkGap calls write only one
    /// NaN point.
    /// </summary>
    private bool _gapAdded;

    public DriveChartHistory(IReadOnlyList<LineSeries> signals, int capacity = 20_000)
    {
        if (signals == null) throw new ArgumentNullException(nameof(signals));
        if (signals.Count != 8) throw new ArgumentException("Exactly eight drive signal series are required.", nameof(signals));
        if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity));
        // Copying detaches Signals from later changes to the caller's list; the LineSeries objects
        // themselves are shared and filled in place.
        var copy = new LineSeries[signals.Count];
        for (var i = 0; i < signals.Count; i++)
            copy[i] = signals[i] ?? throw new ArgumentException("A signal series cannot be null.", nameof(signals));
        Signals = Array.AsReadOnly(copy);
        _capacity = capacity;
    }

    public IReadOnlyList<LineSeries> Signals { get; }
    /// <summary>
    /// Callers register extra series here by name, with ordinal key matching; Append fills them
    /// from its variables dictionary, and MarkGap and Clear treat them like the fixed signals.
    /// </summary>
    public Dictionary<string, LineSeries> VariableSeries { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// X value given to the next point; all series share this one index scale.
    /// </summary>
    public long NextIndex { get; private set; }
    public bool IsPaused { get; set; }

    /// <summary>
    /// The fixed mapping runs from Signals[0] for Vq to Signals[7] for Frequency, so the caller's
    /// series list must follow that order.
    /// </summary>
    public void Append(DriveTelemetry? sample, IReadOnlyDictionary<string, float>? variables)
    {
        if (sample == null) throw new ArgumentNullException(nameof(sample));
        // Null is rejected even while paused, and a paused history drops the sample without
        // advancing NextIndex, so no gap appears in X.
        if (IsPaused) return;
        Add(Signals[0], sample.Vq);
        Add(Signals[1], sample.Vd);
        Add(Signals[2], sample.Iq);
        Add(Signals[3], sample.Id);
        Add(Signals[4], sample.OutputVoltage);
        Add(Signals[5], sample.Current);
        Add(Signals[6], sample.DcBusVoltage);
        Add(Signals[7], sample.Frequency);
        // A variable absent from variables, or a null variables dictionary, adds no point at this
        // index but still trims that series, so its old points leave the window in step with the
        // others.
        foreach (var pair in VariableSeries)
        {
            if (variables != null && variables.TryGetValue(pair.Key, out var value)) Add(pair.Value, value);
            else Prune(pair.Value);
        }
        // Incremented only after every series is written, so all points of one sample share one X.
        NextIndex++;
        _gapAdded = false;
    }

    public void MarkGap()
    {
        // MarkGap ignores IsPaused, and repeated calls before the next Append collapse to one gap
        // point.
        if (_gapAdded) return;
        foreach (var series in Signals) Add(series, double.NaN);
        foreach (var series in VariableSeries.Values) Add(series, double.NaN);
        NextIndex++;
        _gapAdded = true;
    }

    public void Clear()
    {
        // VariableSeries entries stay registered with their points emptied, and the X scale
        // restarts at 0.
        foreach (var series in Signals) series.Points.Clear();
        foreach (var series in VariableSeries.Values) series.Points.Clear();
        NextIndex = 0;
        _gapAdded = false;
    }

    private void Add(LineSeries series, double value)
    {
        // Pruning against the X about to be written keeps at most capacity indices per series, the
        // new point included.
        Prune(series);
        // Infinities and NaN are all stored as NaN, the same marker MarkGap writes.
        series.Points.Add(new DataPoint(NextIndex, double.IsFinite(value) ? value : double.NaN));
    }

    private void Prune(LineSeries series)
    {
        // Example: capacity 20000 and NextIndex 25000 give minimum 5001, so X values 5001 to 25000
        // remain after the add, which is 20000 indices; while NextIndex is below capacity the
        // minimum is 0 and nothing is removed.
        var minimum = Math.Max(0, NextIndex - _capacity + 1);
        var points = series.Points;
        // The early return skips the search in the usual case where nothing has aged out.
        if (points.Count == 0 || points[0].X >= minimum) return;
        // Sample X values are strictly increasing, so a binary search finds the first retained point.
        var low = 0;
        var high = points.Count;
        // On exit, low is the count of points with X below minimum; X values 4999, 5000, 5001 with
        // minimum 5001 give low 2.
        while (low < high)
        {
            var middle = low + (high - low) / 2;
            if (points[middle].X < minimum) low = middle + 1;
            else high = middle;
        }
        points.RemoveRange(0, low);
    }
}

/// <summary>
/// Synchronizes automatic live-data following with the real plot-axis state.
/// Any pan or zoom of the sample axis disables following; an axis reset resumes it.
/// </summary>
internal sealed class ScopeFollowController : IDisposable
{
    private readonly ScopeLinearAxis _sampleAxis;
    private readonly Action? _stateChanged;
    /// <summary>
    /// Set around programmatic zooms so the NavigationChanged handler does not treat them as user
    /// navigation.
    /// </summary>
    private bool _updatingLiveRange;

    public bool IsFollowingLatest { get; private set; } = true;

    public ScopeFollowController(ScopeLinearAxis sampleAxis, Action? stateChanged = null)
    {
        _sampleAxis = sampleAxis ?? throw new ArgumentNullException(nameof(sampleAxis));
        _stateChanged = stateChanged;
        _sampleAxis.NavigationChanged += OnSampleAxisChanged;
    }

    public void Resume() => SetFollowing(true);

    /// <summary>
    /// Ignored while the user has taken control of the axis.
    /// </summary>
    public void UpdateRange(double minimum, double maximum)
    {
        if (!IsFollowingLatest) return;
        _updatingLiveRange = true;
        try { _sampleAxis.Zoom(minimum, maximum); }
        finally { _updatingLiveRange = false; }
    }

    /// <summary>
    /// The range is applied even when following is false, and the flag is set afterwards, so
    /// stateChanged fires only once the axis already shows the restored range.
    /// </summary>
    public void Restore(bool following, double minimum, double maximum)
    {
        _updatingLiveRange = true;
        try { _sampleAxis.Zoom(minimum, maximum); }
        finally { _updatingLiveRange = false; }
        SetFollowing(following);
    }

    /// <summary>
    /// Without this, the axis keeps the controller reachable and its handler running.
    /// </summary>
    public void Dispose() => _sampleAxis.NavigationChanged -= OnSampleAxisChanged;

    private void OnSampleAxisChanged(object? sender, AxisChangedEventArgs args)
    {
        if (_updatingLiveRange) return;
        // A reset counts as a request to follow again, whatever the deltas are.
        if (args.ChangeType == AxisChangeTypes.Reset)
        {
            Resume();
            return;
        }

        // Only a finite, non-zero shift of either end counts as navigation; DeltaMinimum NaN with
        // DeltaMaximum 0 leaves following unchanged.
        var changed = (double.IsFinite(args.DeltaMinimum) && args.DeltaMinimum != 0)
            || (double.IsFinite(args.DeltaMaximum) && args.DeltaMaximum != 0);
        if (changed) SetFollowing(false);
    }

    private void SetFollowing(bool following)
    {
        // The callback runs only on a real transition, not on repeated calls with the same value.
        if (IsFollowingLatest == following) return;
        IsFollowingLatest = following;
        _stateChanged?.Invoke();
    }
}

/// <summary>
/// Hover readout: a dashed cursor snaps to the visible sample nearest the mouse and
/// a card lists each visible series' value there, refreshed every frame while the
/// mouse is over the plot. Input stays transparent to the plot controller so mouse
/// interactions keep priority.
/// </summary>
internal sealed class ScopeHoverTracker : Canvas
{
    private readonly OxyPlot.Wpf.PlotView _view;
    private readonly PlotModel _model;
    private readonly Axis _sampleAxis;
    private readonly Line _cursor;
    private readonly Border _card;
    private readonly TextBlock _sampleText;
    private readonly TextBlock _scrollHint;
    private readonly StackPanel _rows;
    private readonly ScrollViewer _scroll;
    /// <summary>
    /// True while OnRendering is attached to CompositionTarget.Rendering; it keeps the handler from
    /// being attached twice.
    /// </summary>
    private bool _isRendering;

    /// <summary>
    /// Pairs a series with the TextBlock showing its value, so Refresh updates text without
    /// rebuilding the grid.
    /// </summary>
    private sealed class Row
    {
        public LineSeries Series { get; set; } = null!;
        public TextBlock Value { get; set; } = null!;
    }
    private readonly List<Row> _rowItems = new();

    public ScopeHoverTracker(OxyPlot.Wpf.PlotView view, PlotModel model, Axis sampleAxis)
    {
        _view = view;
        _model = model;
        _sampleAxis = sampleAxis;
        IsHitTestVisible = false;
        ClipToBounds = true;
        _cursor = new Line
        {
            Stroke = Brush(153, 219, 245),
            StrokeThickness = 1,
            StrokeDashArray = new DoubleCollection { 4, 3 },
            Visibility = Visibility.Collapsed
        };
        _sampleText = new TextBlock
        {
            Foreground = Brush(142, 226, 239),
            FontSize = 12,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 7)
        };
        _scrollHint = new TextBlock
        {
            Text = "SHIFT + WHEEL  ·  scroll values",
            FontSize = 10,
            Foreground = Brush(153, 178, 200),
            Margin = new Thickness(0, 7, 0, 0),
            Visibility = Visibility.Collapsed
        };
        _rows = new StackPanel();
        _scroll = new ScrollViewer
        {
            Content = _rows,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            CanContentScroll = false
        };
        var stack = new StackPanel();
        stack.Children.Add(_sampleText);
        stack.Children.Add(_scroll);
        stack.Children.Add(_scrollHint);
        _card = new Border
        {
            Background = Brush(12, 28, 43),
            BorderBrush = Brush(64, 133, 158),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10, 12, 10),
            Child = stack,
            Visibility = Visibility.Collapsed
        };
        Children.Add(_cursor);
        Children.Add(_card);
        _view.MouseEnter += OnMouseEnter;
        // Preview events let the tracker see presses, moves and wheel turns before the plot
        // control handles them.
        _view.PreviewMouseDown += OnMouseDown;
        _view.PreviewMouseMove += OnMouseMove;
        _view.MouseLeave += OnMouseLeave;
        _view.PreviewMouseWheel += OnMouseWheel;
        _view.Unloaded += OnUnloaded;
        // Runtime event handlers outlive the active tab unless detached.
        // Re-attach on every load so shared application-level events never leak.
        Loaded += (_, _) =>
        {
            Localization.UiLocalization.LanguageChanged -= LanguageChanged;
            Localization.UiLocalization.LanguageChanged += LanguageChanged;
            RefreshLocalizedLabels();
        };
        Unloaded += (_, _) => Localization.UiLocalization.LanguageChanged -= LanguageChanged;
    }

    private void LanguageChanged(object? sender, EventArgs args) => RefreshLocalizedLabels();

    private void RefreshLocalizedLabels()
    {
        _scrollHint.Text = Localization.UiLocalization.T("SHIFT + WHEEL  ·  scroll values");
        _scrollHint.FontFamily = Localization.UiLocalization.FontFamilyForText(_scrollHint.Text);
        _card.FlowDirection = Localization.UiLocalization.CurrentLanguage == Localization.UiLanguage.Persian
            ? FlowDirection.RightToLeft
            : FlowDirection.LeftToRight;
        // Dropping the rows makes EnsureRows rebuild them with names in the new language on the
        // next refresh.
        _rows.Children.Clear();
        _rowItems.Clear();
        Clear();
    }

    public void Clear()
    {
        _cursor.Visibility = Visibility.Collapsed;
        _card.Visibility = Visibility.Collapsed;
        _scroll.ScrollToTop();
    }

    private void OnMouseEnter(object sender, System.Windows.Input.MouseEventArgs args)
    {
        if (!_isRendering)
        {
            // Refreshing every frame keeps the readout current while live data moves under a still
            // mouse.
            CompositionTarget.Rendering += OnRendering;
            _isRendering = true;
        }
        Refresh();
    }
    /// <summary>
    /// Restarts the frame hook if it was stopped, for example by an unload, while the mouse is
    /// still over the view.
    /// </summary>
    private void OnMouseMove(object sender, System.Windows.Input.MouseEventArgs args) { if (!_isRendering) OnMouseEnter(sender, args); Refresh(); }
    /// <summary>
    /// Hides the readout as soon as a button goes down; Refresh keeps it hidden while any button is
    /// held.
    /// </summary>
    private void OnMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs args) => Clear();
    private void OnMouseLeave(object sender, System.Windows.Input.MouseEventArgs args) => StopRendering();
    private void OnUnloaded(object sender, RoutedEventArgs args) => StopRendering();
    private void StopRendering()
    {
        if (_isRendering)
        {
            CompositionTarget.Rendering -= OnRendering;
            _isRendering = false;
        }
        Clear();
    }

    private void OnRendering(object? sender, EventArgs args) => Refresh();

    private void OnMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs args)
    {
        if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) != 0
            && _card.Visibility == Visibility.Visible
            && _scroll.ScrollableHeight > 0)
        {
            // Each wheel notch scrolls 54 pixels against the wheel direction, so Delta +120
            // scrolls up by 54; marking the event handled stops the plot from also zooming.
            // Without Shift, or with nothing to scroll, the wheel reaches the plot.
            _scroll.ScrollToVerticalOffset(_scroll.VerticalOffset - Math.Sign(args.Delta) * 54);
            args.Handled = true;
        }
    }

    private void Refresh()
    {
        // A held button hides the readout so it does not sit over a pan or zoom drag.
        if (!_view.IsLoaded || !_view.IsMouseOver || !_view.IsVisible
            || System.Windows.Input.Mouse.LeftButton == System.Windows.Input.MouseButtonState.Pressed
            || System.Windows.Input.Mouse.RightButton == System.Windows.Input.MouseButtonState.Pressed
            || System.Windows.Input.Mouse.MiddleButton == System.Windows.Input.MouseButtonState.Pressed)
        { Clear(); return; }
        var area = _model.PlotArea;
        var position = System.Windows.Input.Mouse.GetPosition(_view);
        if (area.Width <= 0 || area.Height <= 0 || position.X < area.Left || position.X > area.Right
            || position.Y < area.Top || position.Y > area.Bottom)
        { Clear(); return; }
        var targetSample = _sampleAxis.InverseTransform(position.X);
        if (!ScopeSampleLookup.IsFinite(targetSample)) { Clear(); return; }

        // Snap to the sample nearest the mouse across all visible series.
        var visibleSeries = _model.Series.OfType<LineSeries>().Where(series => series.IsVisible).ToList();
        var nearestSample = double.NaN;
        var nearestDistance = double.PositiveInfinity;
        foreach (var series in visibleSeries)
        {
            // The search is limited to the axis's visible range; a series with no sample there is
            // skipped.
            if (!ScopeSampleLookup.TryFindNearestSample(
                    series.Points, targetSample, _sampleAxis.ActualMinimum, _sampleAxis.ActualMaximum,
                    out var sourceX))
                continue;
            var distance = Math.Abs(sourceX - targetSample);
            // Ties go to the smaller X: target 10.5 with candidates 10 and 11 picks 10.
            if (distance < nearestDistance || (distance == nearestDistance && sourceX < nearestSample))
            {
                nearestSample = sourceX;
                nearestDistance = distance;
            }
        }
        if (!ScopeSampleLookup.IsFinite(nearestSample)) { Clear(); return; }
        var screenX = _sampleAxis.Transform(nearestSample);
        // The snapped sample can map outside the plot area; the readout is then hidden rather than
        // drawn off the plot.
        if (!ScopeSampleLookup.IsFinite(screenX) || screenX < area.Left || screenX > area.Right)
        {
            Clear();
            return;
        }

        EnsureRows(visibleSeries);
        foreach (var row in _rowItems)
        {
            // A series with no value found at the snapped sample shows a dash.
            row.Value.Text = ScopeSampleLookup.TryGetValueAtSample(
                row.Series.Points, nearestSample, out var closestValue)
                ? FormatValue(closestValue)
                : "—";
        }
        _sampleText.Text = Localization.UiLocalization.Format("SAMPLE {0} · {1} signals", nearestSample.ToString("0", CultureInfo.InvariantCulture), visibleSeries.Count);
        _sampleText.FontFamily = Localization.UiLocalization.FontFamilyForText(_sampleText.Text);

        _cursor.X1 = _cursor.X2 = screenX;
        _cursor.Y1 = area.Top;
        _cursor.Y2 = area.Bottom;
        _cursor.Visibility = Visibility.Visible;
        // Card width is the area width minus 16, held between 140 and 346: 300 gives 284, 100
        // gives 140, 600 gives 346.
        _card.Width = Math.Min(346, Math.Max(140, area.Width - 16));
        // The rows' viewport is the plot height minus 94, never below 35; a 300-pixel area gives
        // 206.
        _scroll.MaxHeight = Math.Max(35, area.Height - 94);
        _card.Visibility = Visibility.Visible;
        // The first measure sizes the rows for comparison with the viewport; the hint's visibility
        // then changes the card's size, so the card is measured again before DesiredSize is used
        // for placement.
        _card.Measure(new Size(_card.Width, double.PositiveInfinity));
        _scrollHint.Visibility = _rows.DesiredSize.Height > _scroll.MaxHeight ? Visibility.Visible : Visibility.Collapsed;
        _card.Measure(new Size(_card.Width, double.PositiveInfinity));
        // Default: to the right of the dashed line; flip to the left near the
        // right edge so the card never leaves the plot.
        const double gap = 14;
        var left = screenX + gap;
        // Example: screenX 500, area.Right 600 and a card 200 wide give 514 + 200 > 594, so left
        // becomes 500 − 200 − 14 = 286; the Math.Max below keeps the card at least 6 pixels inside
        // the left edge.
        if (left + _card.DesiredSize.Width > area.Right - 6) left = screenX - _card.DesiredSize.Width - gap;
        Canvas.SetLeft(_card, Math.Max(area.Left + 6, left));
        Canvas.SetTop(_card, area.Top + 8);
    }

    private void EnsureRows(IReadOnlyList<LineSeries> series)
    {
        // Compares by reference and order, so the same series in a new order still forces a
        // rebuild.
        if (_rowItems.Count == series.Count && _rowItems.Select(row => row.Series).SequenceEqual(series))
            return;
        _rows.Children.Clear();
        _rowItems.Clear();
        _scroll.ScrollToTop();
        foreach (var s in series)
        {
            var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var swatch = new Border { Width = 7, Height = 7, CornerRadius = new CornerRadius(2), Background = Brush(s.ActualColor.R, s.ActualColor.G, s.ActualColor.B), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            var name = new TextBlock { Text = string.IsNullOrWhiteSpace(s.Title) ? Localization.UiLocalization.T("Signal") : s.Title, FontFamily = Localization.UiLocalization.FontFamilyForText(string.IsNullOrWhiteSpace(s.Title) ? Localization.UiLocalization.T("Signal") : s.Title), FontSize = 12, Foreground = Brush(215, 231, 243), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 14, 0) };
            if (!string.IsNullOrWhiteSpace(s.Title)) Localization.UiLocalization.SetPreserveText(name, true);
            // The value column is fixed left-to-right so numbers keep their digit order inside a
            // right-to-left card.
            var value = new TextBlock { FontFamily = new FontFamily("Consolas"), FontSize = 12, Foreground = Brush(246, 251, 255), FontWeight = System.Windows.FontWeights.SemiBold, TextAlignment = TextAlignment.Right, FlowDirection = FlowDirection.LeftToRight, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            Grid.SetColumn(name, 1); Grid.SetColumn(value, 2);
            row.Children.Add(swatch); row.Children.Add(name); row.Children.Add(value);
            _rows.Children.Add(row);
            _rowItems.Add(new Row { Series = s, Value = value });
        }
    }

    private static string FormatValue(double value)
    {
        var magnitude = Math.Abs(value);
        // Very large or very small non-zero magnitudes use G6, and the rest use up to three
        // decimals: 12345678 gives 1.23457E+07, 1.23456 gives 1.235, and 0 gives 0.
        var format = magnitude >= 10_000_000 || (magnitude > 0 && magnitude < .001) ? "G6" : "0.###";
        return value.ToString(format, CultureInfo.InvariantCulture);
    }

    private static SolidColorBrush Brush(byte red, byte green, byte blue)
    {
        var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(red, green, blue));
        // A frozen brush is immutable, so WPF tracks no changes on it.
        brush.Freeze();
        return brush;
    }
}
