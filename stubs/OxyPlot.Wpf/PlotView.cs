/*
 * Stand-in for OxyPlot.Wpf.PlotView (OxyPlot.Wpf is not served by the registry): a plain WPF
 * control that holds the OxyPlot.Core PlotModel and controller MelriDor hands it. It draws
 * nothing; there is no renderer.
 */
using System.Windows.Controls;

namespace OxyPlot.Wpf;

public class PlotView : Control
{
    public PlotModel? Model { get; set; }

    public IPlotController? Controller { get; set; }
}
