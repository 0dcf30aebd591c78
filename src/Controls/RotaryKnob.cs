/*
 * Draws a 270-degree dial for a RangeBase value, 0 to 100 by default, and sets it by dragging, the
 * mouse wheel or the keyboard. Every input path goes through SetValueClamped. Each change of Value
 * or focus invalidates the visual so OnRender redraws. Drawing uses a fixed 100-unit square,
 * scaled to the smaller actual side and centered. Pointer input is measured from the center of the
 * actual bounds, so input and drawing line up.
 */
using System.Globalization; using System.Windows; using System.Windows.Controls.Primitives; using System.Windows.Media;
namespace MelriDor.Controls;
public sealed class RotaryKnob : RangeBase
{
    /// <summary>
    /// The pointer math treats angles as degrees clockwise from the positive X axis on screen. The
    /// dial therefore runs from lower left (135) to lower right (405, which is 45).
    /// </summary>
    const double StartAngle=135, Sweep=270;
    public RotaryKnob(){Minimum=0;Maximum=100;SmallChange=1;LargeChange=10;Focusable=true;Cursor=System.Windows.Input.Cursors.Hand;IsTabStop=true;}
    /// <summary>
    /// Asks for at most 100 per side and uses 100 when a side is unbounded. For example, 60 by
    /// infinity yields 60 by 100.
    /// </summary>
    protected override Size MeasureOverride(Size constraint)=>new(double.IsInfinity(constraint.Width)?100:Math.Min(100,constraint.Width),double.IsInfinity(constraint.Height)?100:Math.Min(100,constraint.Height));
    protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer()=>new RotaryKnobAutomationPeer(this);
    protected override void OnValueChanged(double oldValue,double newValue){base.OnValueChanged(oldValue,newValue);InvalidateVisual();}
    protected override void OnMinimumChanged(double oldMinimum,double newMinimum){base.OnMinimumChanged(oldMinimum,newMinimum);InvalidateVisual();}
    protected override void OnMaximumChanged(double oldMaximum,double newMaximum){base.OnMaximumChanged(oldMaximum,newMaximum);InvalidateVisual();}
    protected override void OnGotKeyboardFocus(System.Windows.Input.KeyboardFocusChangedEventArgs e){base.OnGotKeyboardFocus(e);InvalidateVisual();}
    protected override void OnLostKeyboardFocus(System.Windows.Input.KeyboardFocusChangedEventArgs e){base.OnLostKeyboardFocus(e);InvalidateVisual();}
    protected override void OnRender(DrawingContext dc){
        base.OnRender(dc);
        double scale=Math.Min(ActualWidth,ActualHeight)/100;
        if(scale<=0)return;
        // The transparent fill makes the corners hit-testable, so clicks and wheel events outside
        // the drawn circle still reach the knob.
        dc.DrawRectangle(Brushes.Transparent,null,new Rect(0,0,ActualWidth,ActualHeight));
        dc.PushTransform(new TranslateTransform((ActualWidth-100*scale)/2,(ActualHeight-100*scale)/2));
        dc.PushTransform(new ScaleTransform(scale,scale));
        var c=new Point(50,50);
        double fraction=GaugeDrawing.Fraction(Value,Minimum,Maximum);
        double dpi=VisualTreeHelper.GetDpi(this).PixelsPerDip;
        GaugeDrawing.Arc(dc,c,43,StartAngle,Sweep,GaugeDrawing.Track,3);
        GaugeDrawing.Arc(dc,c,43,StartAngle,Sweep*fraction,GaugeDrawing.Amber,3);
        for(int i=0;i<=20;i++){double angle=StartAngle+i*Sweep/20;dc.DrawLine(new Pen(GaugeDrawing.Muted,1),GaugeDrawing.Polar(c,47,angle),GaugeDrawing.Polar(c,49,angle));}
        var body=new LinearGradientBrush(Color.FromRgb(39,63,81),Color.FromRgb(10,23,35),90);
        // The ring turns cyan while the knob has keyboard focus, which is why the focus handlers
        // invalidate the visual.
        dc.DrawEllipse(body,new Pen(IsKeyboardFocused?GaugeDrawing.Cyan:GaugeDrawing.Track,2),c,34,34);
        dc.DrawLine(new Pen(GaugeDrawing.Amber,3){StartLineCap=PenLineCap.Round,EndLineCap=PenLineCap.Round},GaugeDrawing.Polar(c,23,StartAngle+fraction*Sweep),GaugeDrawing.Polar(c,29,StartAngle+fraction*Sweep));
        GaugeDrawing.Label(dc,Value.ToString("0",CultureInfo.InvariantCulture)+"%",c,15,GaugeDrawing.Text,dpi);
        dc.Pop();dc.Pop();
    }
    protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e){base.OnMouseLeftButtonDown(e);Focus();CaptureMouse();UpdateFromPointer(e.GetPosition(this));e.Handled=true;}
    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e){base.OnMouseMove(e);if(IsMouseCaptured&&e.LeftButton==System.Windows.Input.MouseButtonState.Pressed)UpdateFromPointer(e.GetPosition(this));}
    protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e){base.OnMouseLeftButtonUp(e);if(IsMouseCaptured)ReleaseMouseCapture();e.Handled=true;}
    /// <summary>
    /// Each wheel event moves one SmallChange in the wheel's direction, however large Delta is.
    /// </summary>
    protected override void OnMouseWheel(System.Windows.Input.MouseWheelEventArgs e){base.OnMouseWheel(e);SetValueClamped(Value+Math.Sign(e.Delta)*SmallChange);e.Handled=true;}
    protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e){
        base.OnKeyDown(e);
        switch(e.Key){case System.Windows.Input.Key.Left:case System.Windows.Input.Key.Down:SetValueClamped(Value-SmallChange);break;
            case System.Windows.Input.Key.Right:case System.Windows.Input.Key.Up:SetValueClamped(Value+SmallChange);break;
            case System.Windows.Input.Key.PageDown:SetValueClamped(Value-LargeChange);break;case System.Windows.Input.Key.PageUp:SetValueClamped(Value+LargeChange);break;
            case System.Windows.Input.Key.Home:SetValueClamped(Minimum);break;case System.Windows.Input.Key.End:SetValueClamped(Maximum);break;
            // Other keys return unhandled so they keep routing, for example for Tab navigation.
            default:return;}
        e.Handled=true;
    }
    /// <summary>
    /// SetCurrentValue changes the value without replacing a binding on Value.
    /// </summary>
    void SetValueClamped(double value)=>SetCurrentValue(ValueProperty,Math.Clamp(value,Minimum,Maximum));
    void UpdateFromPointer(Point point){
        double dx=point.X-ActualWidth/2,dy=point.Y-ActualHeight/2;
        // Points within 4 units of the center are ignored, because there the angle swings widely
        // with tiny movements.
        if(dx*dx+dy*dy<16)return;
        // Gives the degrees past StartAngle. For example, straight above the center Atan2 is -90,
        // and (-90-135+360)%360 = 135, which is half the sweep, so a 0-100 knob gets 50.
        double angle=((Math.Atan2(dy,dx)*180/Math.PI-StartAngle+360)%360);
        // The gap below the dial is split straight down, at 315. Angles from 270 up to 315 snap to
        // the end, and 315 or more snap to the start.
        if(angle>Sweep)angle=angle<315?Sweep:0;
        SetValueClamped(Minimum+angle/Sweep*(Maximum-Minimum));
    }
    /// <summary>
    /// Exposes the knob to UI Automation as a slider, with range support from the RangeBase peer.
    /// </summary>
    sealed class RotaryKnobAutomationPeer(RotaryKnob owner):System.Windows.Automation.Peers.RangeBaseAutomationPeer(owner){
        protected override string GetClassNameCore()=>nameof(RotaryKnob);
        protected override System.Windows.Automation.Peers.AutomationControlType GetAutomationControlTypeCore()=>System.Windows.Automation.Peers.AutomationControlType.Slider;
    }
}
