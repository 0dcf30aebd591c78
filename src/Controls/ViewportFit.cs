/*
 * Hosts one page in a scroll viewer and measures it at the larger of the viewport and a minimum
 * size. The page fills a large viewport but scrolls once the viewport is smaller than the minimum.
 * MeasureOverride estimates the viewport from the constraint minus any visible scroll bars, and
 * ArrangeOverride replaces that estimate with the real viewport. Both hand the size to the private
 * host, which measures the child with it. For example, minimums of 1000 by 600 and a viewport of
 * 800 by 700 measure the page at 1000 by 700, scrolling horizontally.
 */
using System.Windows; using System.Windows.Controls; using System.Windows.Media; using System.Windows.Data;
namespace MelriDor.Controls;
/// <summary>
/// Content written in XAML goes to Child, inside the host, instead of replacing the host as
/// Content.
/// </summary>
[System.Windows.Markup.ContentProperty(nameof(Child))]
public sealed class ViewportFit : ScrollViewer
{
    readonly NaturalPageHost _pageHost;
    /// <summary>
    /// Validation rejects zero, negative, NaN and infinite minimums.
    /// </summary>
    public static readonly DependencyProperty MinimumContentWidthProperty=DependencyProperty.Register(nameof(MinimumContentWidth),typeof(double),typeof(ViewportFit),new FrameworkPropertyMetadata(1000.0,FrameworkPropertyMetadataOptions.AffectsMeasure,MinimumChanged),value=>IsPositiveFinite(value));
    public static readonly DependencyProperty MinimumContentHeightProperty=DependencyProperty.Register(nameof(MinimumContentHeight),typeof(double),typeof(ViewportFit),new FrameworkPropertyMetadata(600.0,FrameworkPropertyMetadataOptions.AffectsMeasure,MinimumChanged),value=>IsPositiveFinite(value));
    public double MinimumContentWidth{get=>(double)GetValue(MinimumContentWidthProperty);set=>SetValue(MinimumContentWidthProperty,value);}
    public double MinimumContentHeight{get=>(double)GetValue(MinimumContentHeightProperty);set=>SetValue(MinimumContentHeightProperty,value);}
    public UIElement? Child{get=>_pageHost.Child;set{_pageHost.Child=value;InvalidateMeasure();}}
    /// <summary>
    /// Starts empty so that the first measure always computes an estimate.
    /// </summary>
    Size _measureConstraint=Size.Empty;

    public ViewportFit(){
        _pageHost=new NaturalPageHost(this);
        Content=_pageHost;
        // Physical scrolling makes the viewer scroll the host by offset rather than handing
        // scrolling to the content.
        CanContentScroll=false;
        HorizontalScrollBarVisibility=ScrollBarVisibility.Auto;
        VerticalScrollBarVisibility=ScrollBarVisibility.Auto;
        HorizontalContentAlignment=HorizontalAlignment.Stretch;
        VerticalContentAlignment=VerticalAlignment.Stretch;
        Focusable=false;
    }
    static bool IsPositiveFinite(object value){double number=(double)value;return double.IsFinite(number)&&number>0;}
    /// <summary>
    /// The host's measure reads the minimums, but AffectsMeasure invalidates only the viewer. The
    /// host is therefore invalidated directly so it measures again with the new values.
    /// </summary>
    static void MinimumChanged(DependencyObject sender,DependencyPropertyChangedEventArgs args)=>((ViewportFit)sender)._pageHost?.InvalidateMeasure();
    protected override Size MeasureOverride(Size constraint){
        if(constraint!=_measureConstraint){
            _measureConstraint=constraint;
            // An unbounded side falls back to its minimum.
            double scrollableWidth=double.IsFinite(constraint.Width)?constraint.Width:MinimumContentWidth;
            double scrollableHeight=double.IsFinite(constraint.Height)?constraint.Height:MinimumContentHeight;
            if(ComputedVerticalScrollBarVisibility==Visibility.Visible)
                scrollableWidth=Math.Max(0,scrollableWidth-SystemParameters.VerticalScrollBarWidth);
            if(ComputedHorizontalScrollBarVisibility==Visibility.Visible)
                scrollableHeight=Math.Max(0,scrollableHeight-SystemParameters.HorizontalScrollBarHeight);
            _pageHost.SetViewport(new Size(scrollableWidth,scrollableHeight));
        }
        return base.MeasureOverride(constraint);
    }
    protected override Size ArrangeOverride(Size arrangeSize){
        Size result=base.ArrangeOverride(arrangeSize);
        // The arranged viewport is the accurate size. It is used only once it is finite and
        // positive.
        if(double.IsFinite(ViewportWidth)&&double.IsFinite(ViewportHeight)&&ViewportWidth>0&&ViewportHeight>0)
            _pageHost.SetViewport(new Size(ViewportWidth,ViewportHeight));
        return result;
    }
    sealed class NaturalPageHost(ViewportFit owner): Decorator
    {
        readonly ViewportFit _owner=owner;
        Size _viewport;
        internal void SetViewport(Size viewport){
            // Changes under half a unit are ignored, so small differences between the measured
            // estimate and the arranged viewport do not keep invalidating layout.
            if(Math.Abs(viewport.Width-_viewport.Width)<0.5&&Math.Abs(viewport.Height-_viewport.Height)<0.5)return;
            _viewport=viewport;InvalidateMeasure();
        }
        protected override Size MeasureOverride(Size constraint){
            var available=new Size(Math.Max(_owner.MinimumContentWidth,_viewport.Width),Math.Max(_owner.MinimumContentHeight,_viewport.Height));
            Child?.Measure(available);
            var desired=Child?.DesiredSize??available;
            // If a consumer ignores the viewport, its natural dimensions remain the scrollable extent.
            return new Size(Math.Max(available.Width,desired.Width),Math.Max(available.Height,desired.Height));
        }
        protected override Size ArrangeOverride(Size arrangeSize){
            // The child fills the whole arranged area from the origin.
            Child?.Arrange(new Rect(0,0,arrangeSize.Width,arrangeSize.Height));
            return arrangeSize;
        }
    }
}
