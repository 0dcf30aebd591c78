/*
 * Draws a round dial reading for Value between Minimum and Maximum, with a unit, an accent brush
 * and a number format. A change to any of these triggers a redraw. Values that are outside the
 * range or not finite switch the arc, the lit ticks and the number to the danger brush and add an
 * out-of-range caption. The gauge also redraws on the localization language-changed event,
 * subscribing while loaded and unsubscribing when unloaded.
 */
using System.Globalization; using System.Windows; using System.Windows.Media;
namespace MelriDor.Controls;
public sealed class TelemetryGauge : FrameworkElement
{
    public static readonly DependencyProperty ValueProperty=DependencyProperty.Register(nameof(Value),typeof(double),typeof(TelemetryGauge),new FrameworkPropertyMetadata(0.0,FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty MinimumProperty=DependencyProperty.Register(nameof(Minimum),typeof(double),typeof(TelemetryGauge),new FrameworkPropertyMetadata(0.0,FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty MaximumProperty=DependencyProperty.Register(nameof(Maximum),typeof(double),typeof(TelemetryGauge),new FrameworkPropertyMetadata(100.0,FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty UnitProperty=DependencyProperty.Register(nameof(Unit),typeof(string),typeof(TelemetryGauge),new FrameworkPropertyMetadata(string.Empty,FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty AccentProperty=DependencyProperty.Register(nameof(Accent),typeof(Brush),typeof(TelemetryGauge),new FrameworkPropertyMetadata(GaugeDrawing.Cyan,FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty ValueFormatProperty=DependencyProperty.Register(nameof(ValueFormat),typeof(string),typeof(TelemetryGauge),new FrameworkPropertyMetadata("0.#",FrameworkPropertyMetadataOptions.AffectsRender));
    public double Value{get=>(double)GetValue(ValueProperty);set=>SetValue(ValueProperty,value);}
    public double Minimum{get=>(double)GetValue(MinimumProperty);set=>SetValue(MinimumProperty,value);}
    public double Maximum{get=>(double)GetValue(MaximumProperty);set=>SetValue(MaximumProperty,value);}
    public string Unit{get=>(string)GetValue(UnitProperty);set=>SetValue(UnitProperty,value);}
    public Brush Accent{get=>(Brush)GetValue(AccentProperty);set=>SetValue(AccentProperty,value);}
    public string ValueFormat{get=>(string)GetValue(ValueFormatProperty);set=>SetValue(ValueFormatProperty,value);}
    public TelemetryGauge(){
        // Removing the handler before adding it keeps a repeated Loaded from registering it twice.
        // The removal on Unloaded stops the static event from holding the gauge alive.
        Loaded += (_,_) => {MelriDor.Localization.UiLocalization.LanguageChanged-=LanguageChanged;MelriDor.Localization.UiLocalization.LanguageChanged+=LanguageChanged;InvalidateVisual();};
        Unloaded += (_,_) => MelriDor.Localization.UiLocalization.LanguageChanged-=LanguageChanged;
    }
    void LanguageChanged(object? sender,EventArgs e)=>InvalidateVisual();
    protected override void OnRender(DrawingContext dc){
        base.OnRender(dc);
        // The design space is 240 by 220. For example, a 480 by 220 element gets scale 1 and a
        // left offset of 120.
        double scale=Math.Min(ActualWidth/240,ActualHeight/220);
        if(scale<=0)return;
        dc.PushTransform(new TranslateTransform((ActualWidth-240*scale)/2,(ActualHeight-220*scale)/2));
        dc.PushTransform(new ScaleTransform(scale,scale));
        var center=new Point(120,111);
        double dpi=VisualTreeHelper.GetDpi(this).PixelsPerDip;
        double fraction=GaugeDrawing.Fraction(Value,Minimum,Maximum);
        // NaN and infinities count as out of range, along with values past either limit.
        bool outsideRange=!double.IsFinite(Value)||Value<Minimum||Value>Maximum;
        var active=outsideRange?GaugeDrawing.Danger:Accent;
        dc.DrawEllipse(GaugeDrawing.Surface,new Pen(GaugeDrawing.Track,1),center,78,78);
        GaugeDrawing.Arc(dc,center,87,135,270,GaugeDrawing.Track,8);
        GaugeDrawing.Arc(dc,center,87,135,fraction*270,active,8);
        // 41 ticks sit 6.75 degrees apart, and every fifth one is longer and thicker. A tick is
        // lit when i/40 is at or below fraction, so fraction 0.5 lights ticks 0 through 20.
        for(int i=0;i<=40;i++){bool major=i%5==0;double angle=135+i*270d/40;double threshold=i/40d;var pen=new Pen(threshold<=fraction?active:GaugeDrawing.Track,major?2:1);
            dc.DrawLine(pen,GaugeDrawing.Polar(center,major?99:102,angle),GaugeDrawing.Polar(center,107,angle));}
        // The marker dot at the end of the arc is drawn only once fraction is above zero.
        if(fraction>0)dc.DrawEllipse(GaugeDrawing.Text,null,GaugeDrawing.Polar(center,87,135+fraction*270),3.2,3.2);
        // Non-finite values show a dash instead of formatted text.
        string value=double.IsFinite(Value)?Value.ToString(ValueFormat,CultureInfo.InvariantCulture):"—";
        // Text longer than six characters shrinks from size 35 to 27 so it fits inside the dial.
        GaugeDrawing.Label(dc,value,new Point(120,105),value.Length>6?27:35,active,dpi);
        GaugeDrawing.UnitLabel(dc,Unit,new Point(120,138),12,GaugeDrawing.Muted,dpi);
        // The limits are labeled below the two ends of the arc, with at most one decimal.
        GaugeDrawing.Label(dc,Minimum.ToString("0.#",CultureInfo.InvariantCulture),new Point(43,203),11,GaugeDrawing.Muted,dpi,false);
        GaugeDrawing.Label(dc,Maximum.ToString("0.#",CultureInfo.InvariantCulture),new Point(197,203),11,GaugeDrawing.Muted,dpi,false);
        if(outsideRange)
        {
            const string LimitLabel="OUT OF RANGE";
            GaugeDrawing.Label(dc,LimitLabel,new Point(120,194),9,GaugeDrawing.Danger,dpi);
        }
        dc.Pop();dc.Pop();
    }
}
