/*
 * Row model for one plotted variable that wraps an OxyPlot LineSeries and notifies bindings when
 * its visibility, value text or sample age changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using OxyPlot.Series;

namespace MelriDor;

public sealed class MonitoredVariableValueItem : INotifyPropertyChanged
{
    private readonly LineSeries _series;
    private readonly System.Action? _visibilityChanged;
    private string? _valueText;
    private string _sampleAgeText = string.Empty;

    public MonitoredVariableValueItem(LineSeries series, System.Action? visibilityChanged)
    {
        _series = series ?? throw new System.ArgumentNullException(nameof(series));
        _visibilityChanged = visibilityChanged;
    }

    public bool IsTraceVisible
    {
        // Visibility is stored on the series itself; after a real change, the setter notifies
        // bindings and then calls the creator's callback so the owner can react to the changed
        // trace.
        get => _series.IsVisible;
        set
        {
            if (_series.IsVisible == value) return;
            _series.IsVisible = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsTraceVisible)));
            _visibilityChanged?.Invoke();
        }
    }

    public string SampleAgeText
    {
        get => _sampleAgeText;
        set
        {
            if (_sampleAgeText == value) return;
            _sampleAgeText = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SampleAgeText)));
        }
    }

    /// <summary>
    /// These three properties raise no change notification, so later changes will not reach bound
    /// views.
    /// </summary>
    public string? Key { get; set; }
    public string? Name { get; set; }
    public Brush? LineBrush { get; set; }

    public string? ValueText
    {
        get => _valueText;
        set
        {
            // Ordinal comparison skips the notification when the text is unchanged.
            if (string.Equals(_valueText, value, System.StringComparison.Ordinal)) return;
            _valueText = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ValueText)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
