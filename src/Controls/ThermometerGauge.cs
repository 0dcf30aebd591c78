/*
 * Draws a vertical thermometer whose column fills from zero toward Maximum in proportion to Value,
 * with seven whole-number labels beside the tube and a fixed degrees-Celsius caption.
 */
using System.Globalization; using System.Windows; using System.Windows.Media;
namespace MelriDor.Controls;
public sealed class ThermometerGauge : FrameworkElement
{
    public static readonly DependencyProperty ValueProperty=DependencyProperty.Register(nameof(Value),typeof(double),typeof(ThermometerGauge),new FrameworkPropertyMetadata(0.0,FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty MaximumProperty=DependencyProperty.Register(nameof(Maximum),typeof(double),typeof(ThermometerGauge),new FrameworkPropertyMetadata(120.0,FrameworkPropertyMetadataOptions.AffectsRender));
    public double Value{get=>(double)GetValue(ValueProperty);set=>SetValue(ValueProperty,value);}public double Maximum{get=>(double)GetValue(MaximumProperty);set=>SetValue(MaximumProperty,value);}
    protected override void OnRender(DrawingContext dc){
        base.OnRender(dc);
        // The design space is 112 by 220. It is scaled uniformly by the tighter side and centered.
        double scale=Math.Min(ActualWidth/112,ActualHeight/220);
        if(scale<=0)return;
        dc.PushTransform(new TranslateTransform((ActualWidth-112*scale)/2,(ActualHeight-220*scale)/2));
        dc.PushTransform(new ScaleTransform(scale,scale));
        double dpi=VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // The scale always starts at zero; only the top is configurable.
        double fraction=GaugeDrawing.Fraction(Value,0,Maximum);
        var mercury=GaugeDrawing.Danger;
        dc.DrawRoundedRectangle(GaugeDrawing.Surface,new Pen(GaugeDrawing.Track,2),new Rect(21,12,28,174),14,14);
        dc.DrawEllipse(GaugeDrawing.Surface,new Pen(GaugeDrawing.Track,2),new Point(35,186),22,22);
        dc.DrawRoundedRectangle(GaugeDrawing.Track,null,new Rect(29,22,12,169),6,6);
        // The column rises up to 155 units above y=180 and reaches 11 below it into the bulb
        // centered at y=186. Fraction 0.5 puts its top at 102.5, and fraction 1 puts it at 25.
        if(fraction>0)dc.DrawRoundedRectangle(mercury,null,new Rect(29,180-155*fraction,12,155*fraction+11),6,6);
        dc.DrawEllipse(mercury,null,new Point(35,186),15,15);
        dc.DrawEllipse(GaugeDrawing.Highlight,null,new Point(30,181),3.5,3.5);
        // Seven ticks from y=180 up to y=25 are labeled Maximum*i/6, so Maximum 120 gives 0, 20,
        // 40 and so on up to 120.
        for(int i=0;i<=6;i++){double y=180-i*155d/6;dc.DrawLine(new Pen(GaugeDrawing.Muted,1),new Point(55,y),new Point(63,y));GaugeDrawing.Label(dc,(Maximum*i/6).ToString("0",CultureInfo.InvariantCulture),new Point(82,y),11,GaugeDrawing.Muted,dpi,false);}
        GaugeDrawing.Label(dc,"°C",new Point(82,204),11,GaugeDrawing.Muted,dpi);
        dc.Pop();dc.Pop();
    }
}
