/*
 * Linear axis that raises NavigationChanged after the base handling of every axis change.
 */
using System;
using OxyPlot.Axes;

namespace MelriDor.Charts;

internal sealed class ScopeLinearAxis : LinearAxis
{
    public event EventHandler<AxisChangedEventArgs>? NavigationChanged;

    protected override void OnAxisChanged(AxisChangedEventArgs args)
    {
        base.OnAxisChanged(args);
        NavigationChanged?.Invoke(this, args);
    }
}
